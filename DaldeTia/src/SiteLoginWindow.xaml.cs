/*
 * Lets the user sign in to a chosen website inside an embedded WebView2 browser, then passes that
 * site's cookies to SiteLoginCookies to be saved. The browser profile lives in the app's local
 * data folder. The Loaded handler creates the browser environment first. Only after that succeeds
 * is the save button enabled and the first site selected, and that selection makes the selection
 * handler navigate. Each combo item's Tag string is the login URL used for both navigation and
 * saving. SignOut deletes both the saved cookie file and the browser profile folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using DaldeTia.Core.Services;
using Microsoft.Web.WebView2.Core;

namespace DaldeTia;

/// <summary>
/// Đăng nhập website trong trình duyệt nhúng (WebView2, dữ liệu riêng trong thư mục
/// của app) và lưu cookie của website đó qua <see cref="SiteLoginCookies"/>.
/// </summary>
public partial class SiteLoginWindow : Window
{
    private readonly AppPaths appPaths;

    public SiteLoginWindow(AppPaths appPaths)
    {
        InitializeComponent();
        this.appPaths = appPaths;
        SourceInitialized += (_, _) => ShellHelper.UseLightCaption(this);
        Loaded += SiteLoginWindow_Loaded;
    }

    /// <summary>Xóa cookie đã lưu và toàn bộ dữ liệu trình duyệt nhúng.</summary>
    public static void SignOut(AppPaths paths)
    {
        File.Delete(SiteLoginCookies.FilePath(paths));
        // The folder is checked first because Directory.Delete throws when the folder does not
        // exist.
        if (Directory.Exists(WebViewDirectory(paths)))
        {
            Directory.Delete(WebViewDirectory(paths), recursive: true);
        }
    }

    private static string WebViewDirectory(AppPaths paths) => Path.Combine(paths.LocalDataDirectory, "WebView2");

    private async void SiteLoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ShellHelper.FitToWorkArea(this);
        try
        {
            // A null browser folder selects the installed runtime. The user-data folder is the
            // same WebView2 directory that SignOut deletes, so a sign-out also drops the browser's
            // own session.
            var environment = await CoreWebView2Environment.CreateAsync(null, WebViewDirectory(appPaths));
            await Browser.EnsureCoreWebView2Async(environment);
            SaveButton.IsEnabled = true;
            // Setting the index raises SelectionChanged, and its handler can navigate now that
            // CoreWebView2 exists. Any selection made before this point was ignored because
            // CoreWebView2 was still null.
            SiteCombo.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Không mở được trình duyệt nhúng (cần Microsoft Edge WebView2 Runtime): " + ex.Message;
        }
    }

    private void Site_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Browser.CoreWebView2 != null && SelectedLoginUrl() is { } url)
        {
            Browser.CoreWebView2.Navigate(url.AbsoluteUri);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Browser.CoreWebView2 == null || SelectedLoginUrl() is not { } url)
        {
            return;
        }

        // The site name keeps the last two host labels, so "accounts.example.com" becomes
        // "example.com". That name is what the save and the status messages use.
        var site = string.Join('.', url.Host.Split('.').TakeLast(2));
        // Only the cookies visible to an https request on the login URL's own host are read.
        var cookies = await Browser.CoreWebView2.CookieManager.GetCookiesAsync("https://" + url.Host);
        if (cookies.Count == 0)
        {
            StatusText.Text = "Chưa có cookie của " + site + ". Hãy đăng nhập trước rồi bấm lưu.";
            return;
        }

        try
        {
            SiteLoginCookies.SaveSite(SiteLoginCookies.FilePath(appPaths), site,
                cookies.Select(c => (c.Domain, c.Path, c.IsSecure, c.IsSession ? 0L : ((DateTimeOffset)c.Expires).ToUnixTimeSeconds(), c.Name, c.Value)));
            StatusText.Text = "Đã lưu đăng nhập " + site + ". Bạn có thể đóng cửa sổ này.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            StatusText.Text = "Không lưu được đăng nhập: " + ex.Message;
        }
    }

    private Uri? SelectedLoginUrl() =>
        (SiteCombo.SelectedItem as ComboBoxItem)?.Tag is string url ? new Uri(url) : null;
}

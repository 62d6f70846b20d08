using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;
using Microsoft.Win32;

namespace DaldeTia;

/// <summary>
/// First-run offer to install FFmpeg. The download and unpack can take
/// minutes, so the UI stays responsive and can be cancelled at any point.
/// </summary>
public partial class FfmpegSetupWindow : Window
{
    private readonly FfmpegInstaller installer;
    /// <summary>
    /// The client lives as long as the window and is disposed in Closed, after lifetime is
    /// cancelled.
    /// </summary>
    private readonly HttpClient http = FfmpegInstaller.CreateHttpClient();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Exists only while an install runs and is linked to lifetime, so Cancel stops the install
    /// without closing the window.
    /// </summary>
    private CancellationTokenSource? download;
    private static readonly CultureInfo Vietnamese = CultureInfo.GetCultureInfo("vi-VN");
    private FfmpegRelease? release;
    private Task? releaseLookup;
    private bool downloading;
    private bool closeAfterCancel;

    public FfmpegSetupWindow()
    {
        InitializeComponent();
        this.installer = new FfmpegInstaller(http, FfmpegInstaller.DefaultInstallDirectory());
        TargetText.Text = installer.InstallDirectory;
        SourceInitialized += (_, _) => ShellHelper.UseLightCaption(this);
        Loaded += (_, _) =>
        {
            ShellHelper.FitToWorkArea(this);
            // Starts the lookup as soon as the window shows; Download_Click awaits this task
            // instead of starting a second one.
            releaseLookup = LookUpReleaseAsync();
        };
        Closing += FfmpegSetupWindow_Closing;
        Closed += (_, _) =>
        {
            // Cancel first so a pending lookup or install stops before the client it uses is
            // disposed.
            lifetime.Cancel();
            http.Dispose();
        };
    }

    /// <summary>What the user chose; set before DialogResult closes the window.</summary>
    public FfmpegSetupChoice Choice { get; private set; }

    /// <summary>FFmpeg directory ready to use after a successful install or pick.</summary>
    public string? FfmpegDirectory { get; private set; }

    /// <summary>Exact ffmpeg.exe path picked by the user, if any.</summary>
    public string? CustomFfmpegPath { get; private set; }

    /// <summary>
    /// Applies the choice to the settings and the engine paths, as the settings
    /// window and the first-run offer both do. Null when nothing was chosen.
    /// </summary>
    public AppSettings? ApplyChoice(AppSettings settings, EnginePaths enginePaths)
    {
        // The suggested install drops a custom path; a picked FFmpeg keeps its path.
        var updated = Choice switch
        {
            FfmpegSetupChoice.Installed => settings with { FfmpegDeclined = false, CustomFfmpegPath = null },
            FfmpegSetupChoice.CustomSelected => settings with { FfmpegDeclined = false, CustomFfmpegPath = CustomFfmpegPath },
            FfmpegSetupChoice.Declined => settings with { FfmpegDeclined = true },
            _ => null
        };
        // A decline sets no directory, so only an install or a pick changes the engine paths.
        if (updated != null && FfmpegDirectory != null)
        {
            enginePaths.FfmpegDirectory = FfmpegDirectory;
        }

        return updated;
    }

    private async Task LookUpReleaseAsync()
    {
        try
        {
            release = await installer.GetLatestReleaseAsync(lifetime.Token);
            VersionText.Text = "FFmpeg " + release.Version + " (bản essentials)";
            // Without a reported size, an estimate of 115,000,000 bytes is shown and marked as
            // approximate.
            long size = release.SizeBytes ?? 115_000_000L;
            SizeText.Text = (release.SizeBytes is null ? "Khoảng " : string.Empty)
                + FormatMegabytes(size) + " tải về, khoảng 210 MB sau khi giải nén";
        }
        catch (OperationCanceledException)
        {
            // The window closed before the lookup finished; nothing to report.
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException)
        {
            // release stays null here, which makes Download_Click try the lookup once more.
            VersionText.Text = "Chưa kiểm tra được (cần kết nối Internet). Bấm “Tải FFmpeg” để thử lại.";
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while an install is running.
        if (downloading) return;
        SetDownloading(true);
        StatusText.Visibility = Visibility.Collapsed;
        ProgressText.Text = "Đang kết nối gyan.dev…";
        DownloadProgress.IsIndeterminate = true;
        // Linked to lifetime, so closing the window also cancels the install.
        download = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            // Reuse the in-flight lookup instead of querying the API twice.
            if (releaseLookup is not null) await releaseLookup;
            // A failed earlier lookup gets one fresh attempt; a second null ends with a status
            // message.
            if (release is null)
            {
                releaseLookup = LookUpReleaseAsync();
                await releaseLookup;
            }
            if (release is null)
            {
                ShowStatus("Không đọc được thông tin phiên bản FFmpeg. Hãy kiểm tra kết nối Internet rồi thử lại.");
                return;
            }
            // Created on the UI thread, so the callback updates controls there although the
            // install runs on the thread pool.
            var progress = new Progress<FfmpegDownloadProgress>(p =>
            {
                DownloadProgress.IsIndeterminate = p.TotalBytes is null or <= 0;
                // Percent of the total: 57,500,000 of 115,000,000 bytes gives 50. Without a
                // positive total the bar stays indeterminate.
                if (p.TotalBytes is > 0) DownloadProgress.Value = p.ReceivedBytes * 100d / p.TotalBytes.Value;
                ProgressText.Text = p.TotalBytes is > 0
                    ? "Đã tải " + FormatMegabytes(p.ReceivedBytes) + " / " + FormatMegabytes(p.TotalBytes.Value)
                    : "Đã tải " + FormatMegabytes(p.ReceivedBytes);
            });
            // Copied to locals so the thread-pool lambda does not read fields that the UI thread
            // sets or clears.
            CancellationToken token = download.Token;
            FfmpegRelease current = release;
            // The install happens on a ThreadPool thread while this window
            // stays interactive (Cancel).
            FfmpegInstallResult result = await Task.Run(
                () => installer.InstallAsync(current, progress, token));
            if (!result.Success)
            {
                ShowStatus(result.Message);
                return;
            }
            FfmpegDirectory = result.Directory;
            Choice = FfmpegSetupChoice.Installed;
            // Cleared before DialogResult closes the window; otherwise Closing would cancel the
            // close and treat it as a cancel request.
            downloading = false;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            ShowStatus("Đã hủy tải FFmpeg. Chưa có gì được cài.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowStatus("Không tải được FFmpeg: " + ex.Message);
        }
        finally
        {
            // Runs on every exit path. Controls are reset only while the window is still loaded,
            // and a close deferred by Closing is carried out now.
            download?.Dispose();
            download = null;
            if (IsLoaded) SetDownloading(false);
            if (closeAfterCancel) Close();
        }
    }

    /// <summary>
    /// With no install running, download is null and the click does nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => download?.Cancel();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Chọn ffmpeg.exe", Filter = "ffmpeg.exe|ffmpeg.exe", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // Validate the picked file before accepting its directory.
        string? directory = FfmpegInstaller.ValidateExisting(dialog.FileName, out string? problem);
        if (directory is null)
        {
            // Falls back to a general message when the validator gives no reason.
            ShowStatus(problem ?? "Tệp đã chọn không dùng được.");
            return;
        }
        // The exact file path goes to settings; the engine paths use only its folder.
        CustomFfmpegPath = dialog.FileName;
        FfmpegDirectory = directory;
        Choice = FfmpegSetupChoice.CustomSelected;
        DialogResult = true;
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        Choice = FfmpegSetupChoice.Declined;
        // Closes with false but still sets Choice, which ApplyChoice turns into FfmpegDeclined.
        DialogResult = false;
    }

    private void FfmpegSetupWindow_Closing(object? sender, CancelEventArgs e)
    {
        // While downloading, stop the download first and close the window
        // once the install has wound down.
        if (!downloading) return;
        // The close is retried from Download_Click's finally once the install has ended.
        e.Cancel = true;
        closeAfterCancel = true;
        download?.Cancel();
    }

    private void SetDownloading(bool value)
    {
        downloading = value;
        ProgressPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        // Every choice is locked during an install, leaving Cancel as the only action.
        DownloadButton.IsEnabled = BrowseButton.IsEnabled = DeclineButton.IsEnabled = !value;
        CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (!value)
        {
            DownloadProgress.Value = 0;
            DownloadProgress.IsIndeterminate = false;
        }
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Only HTTPS links, opened in the system browser; never navigate the
        // window itself.
        if (e.Uri.Scheme == Uri.UriSchemeHttps)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // No default browser registered; the link is not worth an error.
            }
        }
        // Handled in every case so the window never navigates, even for a non-HTTPS link.
        e.Handled = true;
    }

    /// <summary>
    /// Decimal megabytes in Vietnamese format: 115,000,000 bytes gives "115 MB", 1,200,000 gives
    /// "1,2 MB".
    /// </summary>
    private static string FormatMegabytes(long bytes) => (bytes / 1_000_000d).ToString("0.#", Vietnamese) + " MB";
}

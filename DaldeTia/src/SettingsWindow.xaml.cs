/*
 * Loads the saved AppSettings into this dialog's combo boxes and checkboxes, and writes a new copy
 * back through the settings store only when Save is pressed. Resetting the destination and the
 * FFmpeg setup or forget actions save at once through SaveImmediatelyAsync. The engine auto-update
 * flag lives in a separate EngineUpdateState store: it is read asynchronously when the window
 * loads and written on Save only if the checkbox differs from it. DNS flush, apply and restore and
 * the yt-dlp update run asynchronously under SetBusy, and the Closing handler refuses to close
 * while busy is set. SavedSettings and SettingsChanged expose the outcome once the dialog has
 * closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;

namespace DaldeTia;

/// <summary>
/// Popup cài đặt gộp trong 1 cửa sổ.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Current snapshot of the settings. It is only replaced, through record `with` copies, after a
    /// save succeeds, so a failed save leaves it as it was.
    /// </summary>
    private AppSettings settings;
    private readonly AppSettingsStore settingsStore;
    private readonly AppPaths appPaths;
    private readonly EnginePaths enginePaths;
    private readonly ExternalProcessRunner runner;
    private readonly EngineUpdateStateStore engineStateStore;
    /// <summary>
    /// Queried before the yt-dlp update and before FFmpeg removal; while it returns true, both
    /// actions stop with a message.
    /// </summary>
    private readonly Func<bool> downloadsBusy;
    private readonly WindowsDnsService dns;
    /// <summary>
    /// Default state used until LoadAsync succeeds. If loading fails it stays in place, but Save
    /// will not write it, because engineStateLoaded stays false.
    /// </summary>
    private EngineUpdateState engineState = new(true, null);
    private bool busy;
    /// <summary>
    /// Guards Save so that a failed load cannot overwrite the stored engine state with the
    /// in-memory default.
    /// </summary>
    private bool engineStateLoaded;
    // Trạng thái thao tác đang chạy (DNS/engine...) để thanh tiêu đề báo người dùng.
    private TextBlock? busyStatus;

    /// <summary>
    /// Bật/tắt trạng thái bận: khóa các tiện ích tác động DNS/engine trong lúc
    /// chạy và hiện trạng thái trên thanh tiêu đề để người dùng không thấy "đóng băng".
    /// </summary>
    private void SetBusy(bool value, TextBlock? status = null)
    {
        busy = value;
        // Records which status block the Closing handler should write to. It is cleared when value
        // is false, so the handler then falls back to EngineStatusText.
        busyStatus = value ? status : null;
        SaveButton.IsEnabled = CancelButton.IsEnabled = !value;
        // Only the DNS, engine and FFmpeg buttons are disabled here. The other handlers test the
        // busy field themselves instead.
        UpdateEngineButton.IsEnabled = ApplyDnsButton.IsEnabled = RestoreDnsButton.IsEnabled =
            FlushDnsButton.IsEnabled = !value;
        FfmpegSetupButton.IsEnabled = FfmpegForgetButton.IsEnabled = !value;
    }

    public SettingsWindow(
        AppSettings settings,
        AppSettingsStore settingsStore,
        AppPaths appPaths,
        EnginePaths enginePaths,
        ExternalProcessRunner runner,
        EngineUpdateStateStore engineStateStore,
        Func<bool> downloadsBusy)
    {
        InitializeComponent();
        this.settings = settings;
        this.settingsStore = settingsStore;
        this.appPaths = appPaths;
        this.enginePaths = enginePaths;
        this.runner = runner;
        this.engineStateStore = engineStateStore;
        this.downloadsBusy = downloadsBusy;
        dns = new WindowsDnsService(appPaths);
        // Caption styling is attached to SourceInitialized because a WPF window's native handle
        // exists only from that event onward.
        SourceInitialized += (_, _) => ShellHelper.UseLightCaption(this);
        Loaded += SettingsWindow_Loaded;
        Closing += SettingsWindow_Closing;
    }

    private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Trên màn hình thiếu chiều cao (laptop 12-14"), cửa sổ kích thước cố
        // định sẽ bị nút OK/Hủy cắt mất; co lại/chuyển chế độ chụm khi cần.
        ShellHelper.FitToWorkArea(this);

        // A null BrowserSession is shown as the "None" item. If a stored value matches no item
        // tag, SelectTag falls back to the first item.
        SelectTag(BrowserSessionCombo, settings.BrowserSession?.ToString() ?? "None");
        SelectTag(Mp3BitrateCombo, settings.Mp3BitrateKbps.ToString());
        SelectTag(CompressionCombo, settings.CompressionMode.ToString());
        Auto403Check.IsChecked = settings.AutoRecoverHttp403;
        CookieFallbackCheck.IsChecked = settings.AllowBrowserCookieFallback;
        PlaylistCheck.IsChecked = settings.AllowPlaylist;
        AutoGoogleCheck.IsChecked = settings.AutoGoogleHelp;
        try
        {
            // Legacy login data is migrated before the status refresh below, so the status
            // reflects the migrated file. A migration failure is ignored so the dialog still
            // opens.
            SiteLoginCookies.MigrateLegacy(appPaths);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Bỏ qua: không chuyển được phiên cũ thì vẫn mở hộp thoại cài đặt.
        }
        RefreshSiteLoginStatus();

        // Chờ đọc cấu hình xong mới bật checkbox: nếu không, người dùng có thể
        // đổi ô tích trước khi trạng thái đã lưu được nạp vào.
        AutoUpdateEngineCheck.IsEnabled = false;
        try
        {
            // If this throws an IO or access error, the checkbox stays disabled and
            // engineStateLoaded stays false, so Save leaves the stored state untouched.
            engineState = await engineStateStore.LoadAsync();
            engineStateLoaded = true;
            AutoUpdateEngineCheck.IsChecked = engineState.AutoUpdateEnabled;
            AutoUpdateEngineCheck.IsEnabled = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Bỏ qua: để nguyên mặc định, không phá hộp thoại cài đặt.
        }
        // Engine versions are refreshed even when loading the engine state failed.
        await RefreshEngineStatusAsync();
    }

    /// <summary>
    /// Đang thay đổi DNS/cập nhật engine thì không cho đóng hộp thoại cài đặt —
    /// nếu đóng giữa chừng có thể báo sai trạng thái rồi tự đổi lại sau đó.
    /// </summary>
    private void SettingsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Outside a DNS or engine operation, the window closes normally.
        if (!busy)
        {
            return;
        }
        // The close is cancelled, and the reason is shown in the status block of the running
        // operation, or in EngineStatusText if none was recorded.
        e.Cancel = true;
        (busyStatus ?? EngineStatusText).Text = "Đang thực hiện thao tác, vui lòng đợi…";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var browserSession = GetBrowserSession();
            // Choosing a browser session clears CustomCookiesFile; the stored file is kept only
            // while no session is selected. A combo box with no parsable tag falls back to
            // CompressionMode.None or 192 kbps.
            var updated = settings with
            {
                BrowserSession = browserSession,
                CustomCookiesFile = browserSession == null ? settings.CustomCookiesFile : null,
                CompressionMode = ParseEnumTag(CompressionCombo, CompressionMode.None),
                Mp3BitrateKbps = ParseIntTag(Mp3BitrateCombo, 192),
                AutoRecoverHttp403 = Auto403Check.IsChecked == true,
                AllowBrowserCookieFallback = CookieFallbackCheck.IsChecked == true,
                AllowPlaylist = PlaylistCheck.IsChecked == true,
                AutoGoogleHelp = AutoGoogleCheck.IsChecked == true
            };

            // DNS đổi ngay tức thì qua UI trên trạng thái hiện thực → không lưu vào AppSettings.
            await settingsStore.SaveAsync(updated);
            // The local snapshot changes only after SaveAsync returns. If the engine-state write
            // below then throws, the dialog stays open with the settings already saved.
            settings = updated;

            if (engineStateLoaded &&
                (engineState.AutoUpdateEnabled != (AutoUpdateEngineCheck.IsChecked == true)))
            {
                // The state is reloaded before writing so that fields written since the window
                // opened, such as LastCheckUtc, are kept. Only AutoUpdateEnabled is changed.
                var refreshed = await engineStateStore.LoadAsync();
                engineState = refreshed with { AutoUpdateEnabled = AutoUpdateEngineCheck.IsChecked != false };
                await engineStateStore.SaveAsync(engineState);
            }

            // SettingsChanged and DialogResult are set only when every write above has succeeded.
            SettingsChanged = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Không lưu được cài đặt: " + ex.Message,
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public AppSettings SavedSettings => settings;
    public bool SettingsChanged { get; private set; }

    private async void ResetDesktop_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }
        try
        {
            // A null DestinationDirectory means the default folder that DefaultDestination
            // reports. The change is saved at once and the dialog stays open.
            var updated = settings with { DestinationDirectory = null };
            await settingsStore.SaveAsync(updated);
            settings = updated;
            SettingsChanged = true;
            MessageBox.Show(this, "Thư mục lưu đã đặt lại về:\n" + AppSettingsStore.DefaultDestination(),
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Không lưu được cài đặt: " + ex.Message,
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void FlushDns_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, DnsStatusText);
        try
        {
            // A new network service is built for each click. On failure, the status shows the
            // message the service returned.
            var network = new WindowsNetworkService(runner);
            var (success, message) = await network.FlushDnsAsync();
            DnsStatusText.Text = success ? "Đã flush DNS." : message;
        }
        catch (Exception ex)
        {
            DnsStatusText.Text = "Flush DNS thất bại: " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    private async void ApplyDns_Click(object sender, RoutedEventArgs e)
    {
        // If the profile combo box has no parsable tag, the Google profile is used.
        var profile = ParseEnumTag(DnsProfileCombo, DnsProfile.Google);
        // A null preview means no adapter was found, so nothing is changed and nothing is marked
        // busy.
        var preview = dns.PreviewApply(profile);
        if (preview is null)
        {
            DnsStatusText.Text = "Không tìm thấy card mạng đang kết nối Internet.";
            return;
        }

        var label = profile == DnsProfile.Google ? "Google DNS" : "Cloudflare DNS";
        var message =
            "Ứng dụng sẽ đổi DNS của Windows (áp dụng cho mọi chương trình trên máy) " +
            $"cho card mạng “{preview.AdapterName}”:\n\n" +
            $"• DNS hiện tại: {preview.CurrentDns}\n" +
            $"• DNS mới: {label} ({string.Join(", ", preview.NewServers)})\n\n" +
            "Việc này cần quyền quản trị (Windows sẽ hỏi xác nhận). " +
            "DNS hiện tại được lưu lại trên máy.\n" +
            "Cách hoàn tác: Cài đặt → “Khôi phục DNS cũ” (hoặc đặt lại DNS tự động trong cài đặt mạng của Windows).\n\n" +
            "Tiếp tục đổi DNS?";
        // No is the default button, so pressing Enter does not change the system DNS.
        if (MessageBox.Show(this, message, ShellHelper.AppTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            DnsStatusText.Text = "Chưa thay đổi DNS.";
            return;
        }

        // The busy state starts only after the user confirms, so cancelling the prompt never locks
        // the dialog.
        SetBusy(true, DnsStatusText);
        DnsStatusText.Text = "Đang chờ quyền Administrator…";
        try
        {
            var result = await dns.ApplyAsync(profile);
            // On success, the undo hint is appended to the service message; on failure, the
            // message is shown as is.
            DnsStatusText.Text = result.Success
                ? result.Message + " Hoàn tác bằng “Khôi phục DNS cũ”."
                : result.Message;
        }
        catch (Exception ex)
        {
            DnsStatusText.Text = "Không thể thay đổi DNS: " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    private async void RestoreDns_Click(object sender, RoutedEventArgs e)
    {
        // PlanRestore returns the restore steps and fills notes. With no steps, only the notes,
        // joined by spaces, or a fixed text are shown.
        var plans = dns.PlanRestore(out var notes);
        if (plans.Count == 0)
        {
            DnsStatusText.Text = notes.Count > 0
                ? string.Join(" ", notes)
                : "Không có cấu hình DNS cũ cần khôi phục.";
            return;
        }

        // The confirmation lists each plan's Description on its own line and then any notes, so
        // the user sees what will be restored before elevation.
        var message =
            "Khôi phục DNS về:\n" + string.Join("\n", plans.Select(p => p.Description)) +
            (notes.Count > 0 ? "\n\n" + string.Join("\n", notes) : string.Empty) +
            "\n\nTiếp tục?";
        if (MessageBox.Show(this, message, ShellHelper.AppTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, DnsStatusText);
        DnsStatusText.Text = "Đang chờ quyền Administrator…";
        try
        {
            var result = await dns.RestoreAsync(plans);
            DnsStatusText.Text = result.Message;
        }
        catch (Exception ex)
        {
            DnsStatusText.Text = "Không thể khôi phục DNS: " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    private async void UpdateEngine_Click(object sender, RoutedEventArgs e)
    {
        // The update is refused while the download queue is busy, before any UI state changes.
        if (downloadsBusy())
        {
            MessageBox.Show(this, "Hãy đợi hàng đợi tải hoàn tất trước khi cập nhật yt-dlp.",
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetBusy(true, EngineStatusText);
        EngineStatusText.Text = "Đang cập nhật yt-dlp…";
        try
        {
            var (ok, message) = await new YtDlpUpdateService(runner, enginePaths).UpdateAsync();
            if (ok)
            {
                try
                {
                    // The state is reloaded and only LastCheckUtc is stamped, and only after a
                    // successful update. A write failure is swallowed.
                    var state = await engineStateStore.LoadAsync();
                    engineState = state with { LastCheckUtc = DateTimeOffset.UtcNow };
                    await engineStateStore.SaveAsync(engineState);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Bỏ qua: bước kiểm tự động mỗi ngày sẽ thử lại.
                }
            }

            // Busy is released before the version refresh. The finally block below therefore calls
            // SetBusy only when an exception skipped this line.
            SetBusy(false);
            await RefreshEngineStatusAsync();
            // The update message is put in front of the refreshed status, for example "<message> ·
            // yt-dlp <version> · Deno có".
            EngineStatusText.Text = message + " · " + EngineStatusText.Text;
        }
        catch (OperationCanceledException)
        {
            EngineStatusText.Text = "Đã dừng cập nhật.";
        }
        finally
        {
            if (busy)
            {
                SetBusy(false);
            }
        }
    }

    private async Task RefreshEngineStatusAsync()
    {
        try
        {
            var versions = new EngineVersionService(runner, enginePaths);
            var info = await versions.GetVersionsAsync();
            var ffmpegShort = info.FfmpegVersion?.Replace("ffmpeg version ", string.Empty).Split(' ')[0];
            // Deno is judged by whether its file exists; no version is read for it.
            var hasDenoFile = File.Exists(enginePaths.Deno);
            // A missing yt-dlp is the only condition that switches the status to DangerBrush and
            // adds the reinstall hint.
            var brokenEngine = !info.YtDlpPresent;

            EngineStatusText.Text = $"{(info.YtDlpPresent ? "yt-dlp " + (info.YtDlpVersion ?? "?") : "thiếu yt-dlp")} · {(hasDenoFile ? "Deno có" : "không có Deno (YouTube có thể thiếu định dạng)")}" +
                                       (brokenEngine ? " — hãy cài lại ứng dụng" : string.Empty);
            EngineStatusText.Foreground = brokenEngine
                ? (System.Windows.Media.Brush)FindResource("DangerBrush")
                : (System.Windows.Media.Brush)FindResource("MutedBrush");
            // FFmpeg counts as usable only when both ffmpeg and ffprobe are present. If it is
            // present but no version string was read, it shows as "?".
            RefreshFfmpegStatus(info.FfmpegPresent && info.FfprobePresent ? ffmpegShort ?? "?" : null);
        }
        catch (Exception ex)
        {
            EngineStatusText.Text = "Không đọc được phiên bản engine: " + ex.Message;
        }
    }

    /// <summary>Hiện trạng thái FFmpeg hiện tại trong tab Cập nhật.</summary>
    private void RefreshFfmpegStatus(string? version)
    {
        var defaultDirectory = FfmpegInstaller.DefaultInstallDirectory();
        // Counts as user-chosen only when a custom path is stored and the active directory differs
        // from the default install directory. The paths are compared after GetFullPath and
        // trimming a trailing backslash, ignoring case. A custom path that resolves to the default
        // directory is therefore shown as the downloaded copy.
        var chosenByUser = !string.IsNullOrWhiteSpace(settings.CustomFfmpegPath) &&
            !string.Equals(
                Path.GetFullPath(enginePaths.FfmpegDirectory).TrimEnd('\\'),
                Path.GetFullPath(defaultDirectory).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);

        // Three texts: declined, not installed yet, or present. A present copy is described either
        // as the user's own or as the downloaded copy.
        FfmpegStatusText.Text = version is null
            ? settings.FfmpegDeclined
                ? "Không dùng: chỉ tải định dạng một tệp, nhạc giữ định dạng gốc, không nén H.265."
                : "Chưa có (không đi kèm bộ cài). Ứng dụng sẽ hỏi khi cần, hoặc bấm “Tải / chọn FFmpeg…”."
            : chosenByUser
                ? "FFmpeg " + version + " có sẵn trên máy: " + enginePaths.Ffmpeg
                : "FFmpeg " + version + " đã tải về " + defaultDirectory + " (giấy phép GPLv3)";
        // Có bản dùng được hoặc chưa từ chối: cho chọn không dùng FFmpeg.
        FfmpegForgetButton.Visibility = version is not null || !settings.FfmpegDeclined
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Cho thiết lập FFmpeg bất cứ lúc nào: tải mới / chuyển sang bản có sẵn /
    /// bỏ qua. Áp dụng ngay.
    /// </summary>
    private async void FfmpegSetup_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }

        var window = new FfmpegSetupWindow { Owner = this };
        window.ShowDialog();
        // ApplyChoice runs however the dialog was closed. A null result means there is nothing to
        // save.
        var updated = window.ApplyChoice(settings, enginePaths);
        if (updated == null)
        {
            return;
        }

        await SaveImmediatelyAsync(updated);
        // Refreshing after the save lets the FFmpeg status reflect the new choice and paths.
        await RefreshEngineStatusAsync();
    }

    /// <summary>
    /// Bỏ tùy chọn FFmpeg: xóa bản đã tải trong thư mục gợi ý (nếu có), xóa
    /// đường dẫn đã chọn, đánh dấu không dùng → ứng dụng tự xuống cấp & không hỏi lại.
    /// </summary>
    private async void FfmpegForget_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }
        if (downloadsBusy())
        {
            MessageBox.Show(this, "Hãy đợi hàng đợi tải hoàn tất trước khi thay đổi FFmpeg.",
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var defaultDirectory = FfmpegInstaller.DefaultInstallDirectory();
        // Deletion is offered only when the default directory holds a complete install.
        var hasDownloaded = FfmpegInstaller.IsComplete(defaultDirectory);
        var message =
            "Không dùng FFmpeg nữa? Sau đó ứng dụng chỉ tải định dạng một tệp, nhạc giữ định dạng gốc và không nén H.265." +
            (hasDownloaded
                ? "\n\nBản FFmpeg đã tải trong “" + defaultDirectory + "” sẽ bị xóa."
                : string.Empty);
        if (MessageBox.Show(this, message, ShellHelper.AppTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        if (hasDownloaded)
        {
            try
            {
                // Only these five known file names are deleted; any other file in the directory
                // stays.
                foreach (var name in new[]
                         { "ffmpeg.exe", "ffprobe.exe", "ffmpeg-LICENSE.txt", "ffmpeg-README.txt", "ffmpeg-source.txt" })
                {
                    var file = Path.Combine(defaultDirectory, name);
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After a deletion failure the method carries on: FFmpeg is still marked declined
                // and the directory is reset.
                MessageBox.Show(this, "Chưa xóa được FFmpeg (đang được dùng). Hãy thử lại sau.\n\n" + ex.Message,
                    ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // The active directory returns to the default before saving, so a custom copy stops being
        // used in this session too.
        enginePaths.FfmpegDirectory = defaultDirectory;
        await SaveImmediatelyAsync(settings with { FfmpegDeclined = true, CustomFfmpegPath = null });
        await RefreshEngineStatusAsync();
    }

    /// <summary>Lưu ngay khi người dùng quyết định tùy chọn (không chờ tới nút Lưu).</summary>
    private async Task SaveImmediatelyAsync(AppSettings updated)
    {
        try
        {
            // On failure, settings and SettingsChanged keep their previous values and only a
            // warning is shown.
            await settingsStore.SaveAsync(updated);
            settings = updated;
            SettingsChanged = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Không lưu được cài đặt: " + ex.Message,
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Liên kết "Miễn trừ trách nhiệm" trong tab Giới thiệu popup Cài đặt: mở lại hộp
    /// thoại điều khoản cho người dùng xem lại.
    /// </summary>
    private void Terms_Click(object sender, RoutedEventArgs e)
    {
        var window = new TermsWindow { Owner = this };
        window.ShowDialog();
    }

    private void RefreshSiteLoginStatus()
    {
        // The status and the logout button depend on whether the login cookie file lists any
        // signed-in site.
        var sites = SiteLoginCookies.SignedInSites(SiteLoginCookies.FilePath(appPaths));
        SiteLoginStatusText.Text = sites.Count > 0
            ? "Đã đăng nhập: " + string.Join(", ", sites) + " · tự dùng khi website đòi đăng nhập"
            : "Dùng cho Facebook, Instagram, TikTok… khi website đòi đăng nhập";
        SiteLogoutButton.Visibility = sites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SiteLogin_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }
        var window = new SiteLoginWindow(appPaths) { Owner = this };
        window.ShowDialog();
        // The status is refreshed however the login dialog was closed.
        RefreshSiteLoginStatus();
    }

    private void SiteLogout_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            "Xóa phiên đăng nhập website đã lưu trong app?",
            ShellHelper.AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            SiteLoginWindow.SignOut(appPaths);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Chưa xóa hết được (file đang được dùng). Hãy thử lại sau.\n\n" + ex.Message,
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The status is refreshed even after a failed sign-out, so any sites still listed stay
        // visible.
        RefreshSiteLoginStatus();
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so there is always something to open, even before any
            // log has been written.
            Directory.CreateDirectory(appPaths.LogsDirectory);
            ShellHelper.RevealInExplorer(null, appPaths.LogsDirectory);
        }
        catch (Exception ex)
        {
            EngineStatusText.Text = "Không mở được thư mục log: " + ex.Message;
        }
    }

    private BrowserSessionSource? GetBrowserSession()
    {
        var tag = (BrowserSessionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // A missing selection, or a tag that does not parse to a member, yields null, meaning no
        // browser session.
        return Enum.TryParse<BrowserSessionSource>(tag, out var value) ? value : null;
    }

    private static int ParseIntTag(ComboBox combo, int fallback)
    {
        var tag = (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // A missing or non-numeric tag gives the fallback; Save passes 192.
        return int.TryParse(tag, out var value) ? value : fallback;
    }

    internal static T ParseEnumTag<T>(ComboBox combo, T fallback) where T : struct, Enum
    {
        var tag = (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // This Enum.TryParse overload matches names case-sensitively, unlike SelectTag, which
        // ignores case.
        return Enum.TryParse<T>(tag, out var value) ? value : fallback;
    }

    internal static void SelectTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            // The first item whose tag matches, ignoring case, is selected.
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        // With no match, the first item is selected. A stored bitrate that no item carries would
        // therefore show that first item, and Save would write that item's value back.
        combo.SelectedIndex = 0;
    }
}

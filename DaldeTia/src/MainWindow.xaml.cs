/*
 * Drives the main window: it validates the pasted link, saves the chosen kind and quality, and
 * starts a DownloadJob per click, so several downloads can run at once. Each job first asks yt-dlp
 * for the title, then downloads while progress flows into the job, and finally records a history
 * entry, appends a log for real failures and may open a private-window web search for the first
 * error line. Settings and history are loaded and saved through the stores held here, alongside a
 * yt-dlp update check that runs at most once a day.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;
using Microsoft.Win32;

namespace DaldeTia;

/// <summary>
/// Cửa sổ chính: dán liên kết, chọn MP4/MP3 và chất lượng, tải (nhiều lượt cùng lúc),
/// xem tiến trình từng lượt và lịch sử tải.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettingsStore settingsStore;
    private readonly AppPaths appPaths;
    private readonly EnginePaths enginePaths;
    private readonly ExternalProcessRunner runner;
    private readonly YtDlpService ytDlp;
    private readonly EngineUpdateStateStore engineStateStore;
    private readonly HistoryStore historyStore;
    private readonly ObservableCollection<DownloadJob> jobs = new();
    private readonly ObservableCollection<HistoryRow> history = new();
    /// <summary>
    /// Replaced whole: changes are copies made with "with", assigned in SaveSettingsAsync after a
    /// successful save, or taken from the settings window.
    /// </summary>
    private AppSettings settings;

    public MainWindow(
        AppSettings settings,
        AppSettingsStore settingsStore,
        AppPaths appPaths,
        EnginePaths enginePaths,
        ExternalProcessRunner runner,
        YtDlpService ytDlp)
    {
        InitializeComponent();
        this.settings = settings;
        this.settingsStore = settingsStore;
        this.appPaths = appPaths;
        this.enginePaths = enginePaths;
        this.runner = runner;
        this.ytDlp = ytDlp;
        engineStateStore = new EngineUpdateStateStore(appPaths);
        historyStore = new HistoryStore(appPaths);
        Title = ShellHelper.AppTitle;
        JobsList.ItemsSource = jobs;
        HistoryList.ItemsSource = history;
        SettingsWindow.SelectTag(KindCombo, settings.LastOutputKind.ToString());
        SettingsWindow.SelectTag(QualityCombo, settings.LastQualityPreset.ToString());
        DestinationText.Text = Destination;
        // BeginInvoke moves the button change onto the window's thread, whichever thread raises
        // the event.
        YtDlpUpdateService.UpdatingChanged += (_, _) => Dispatcher.BeginInvoke(() =>
            DownloadButton.IsEnabled = !YtDlpUpdateService.IsUpdating);
        // The caption attribute needs the native window handle, which exists only from
        // SourceInitialized on.
        SourceInitialized += (_, _) => ShellHelper.UseLightCaption(this);
        Loaded += MainWindow_Loaded;
        // Đóng app thì dừng mọi lượt tải (yt-dlp/FFmpeg bị dừng, file gốc giữ nguyên).
        Closed += (_, _) => jobs.ToList().ForEach(job => job.Cancellation.Cancel());
    }

    /// <summary>
    /// A blank setting means the store's default folder.
    /// </summary>
    private string Destination => string.IsNullOrWhiteSpace(settings.DestinationDirectory)
        ? AppSettingsStore.DefaultDestination()
        : settings.DestinationDirectory;

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ShellHelper.FitToWorkArea(this);
        // The update check is started but not awaited yet, so it runs while history loads and the
        // FFmpeg dialog is open; it is awaited at the end.
        var update = CheckEngineUpdateAsync();
        try
        {
            foreach (var entry in await historyStore.LoadAsync())
            {
                history.Add(new HistoryRow(entry));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Bỏ qua: lịch sử không đọc được thì vẫn tải được.
        }

        // Lần đầu thiếu FFmpeg (và người dùng chưa từ chối): mời cài, như nút trong Cài đặt.
        if (!enginePaths.FfmpegAvailable && !settings.FfmpegDeclined)
        {
            var window = new FfmpegSetupWindow { Owner = this };
            window.ShowDialog();
            // Settings are saved only when ApplyChoice returns a non-null copy.
            if (window.ApplyChoice(settings, enginePaths) is { } updated)
            {
                await SaveSettingsAsync(updated);
            }
        }

        await update;
    }

    /// <summary>Tự cập nhật yt-dlp mỗi ngày một lần khi được bật.</summary>
    private async Task CheckEngineUpdateAsync()
    {
        try
        {
            var state = await engineStateStore.LoadAsync();
            // Skips when auto-update is off or the last check was less than a day ago; for
            // example, a check 20 hours ago means no update.
            if (!state.AutoUpdateEnabled || state.LastCheckUtc > DateTimeOffset.UtcNow.AddDays(-1))
            {
                return;
            }

            var (ok, _) = await new YtDlpUpdateService(runner, enginePaths).UpdateAsync();
            if (ok)
            {
                // The state is read again after the update and only LastCheckUtc is changed; a
                // failed update leaves it unstamped, so the next start tries again.
                var refreshed = await engineStateStore.LoadAsync();
                await engineStateStore.SaveAsync(refreshed with { LastCheckUtc = DateTimeOffset.UtcNow });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Bỏ qua: lần mở app sau sẽ thử lại.
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (!InputValidator.TryNormalizeHttpUrl(UrlBox.Text, out var uri))
        {
            MessageBox.Show(this, ErrorCategorizer.ToVietnameseMessage(AppErrorCategory.InvalidLink),
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var kind = SettingsWindow.ParseEnumTag(KindCombo, OutputKind.Mp4);
        var preset = SettingsWindow.ParseEnumTag(QualityCombo, QualityPreset.AutoOptimized);
        // The chosen kind and quality are saved before the download starts, so they are
        // preselected next time even if the download fails.
        await SaveSettingsAsync(settings with { LastOutputKind = kind, LastQualityPreset = preset });
        var loginCookies = SiteLoginCookies.FilePath(appPaths);
        // The request copies its options from the settings as they are now, and passes the login
        // cookie file only when it exists.
        var request = new DownloadRequest(uri.AbsoluteUri, Destination)
        {
            OutputKind = kind,
            QualityPreset = preset,
            Mp3BitrateKbps = settings.Mp3BitrateKbps,
            BrowserSession = settings.BrowserSession,
            CompressionMode = settings.CompressionMode,
            AllowPlaylist = settings.AllowPlaylist,
            AutoRecoverHttp403 = settings.AutoRecoverHttp403,
            AllowBrowserCookieFallback = settings.AllowBrowserCookieFallback,
            LoginCookiesFile = File.Exists(loginCookies) ? loginCookies : null
        };
        var job = new DownloadJob(request.Url);
        // The newest job goes on top.
        jobs.Insert(0, job);
        UrlBox.Clear();
        // Because this is awaited inside an async void handler, the click returns at the first
        // await, and each click's job proceeds independently.
        await RunAsync(job, request);
    }

    private async Task RunAsync(DownloadJob job, DownloadRequest request)
    {
        var token = job.Cancellation.Token;
        DownloadResult result;
        try
        {
            try
            {
                // Only DownloaderException is swallowed, so a cancellation during analysis still
                // reaches the outer catch.
                job.Title = (await ytDlp.AnalyzeAsync(request.Url, request.BrowserSession, token)).Title;
            }
            catch (DownloaderException)
            {
                // Bước tải bên dưới có các cách khắc phục riêng và tự báo lỗi.
            }

            job.State = JobState.Running;
            // Progress is created here on the window's thread, so job.Report runs on that thread.
            result = await ytDlp.DownloadAsync(request, new Progress<DownloadProgress>(job.Report), token);
        }
        catch (OperationCanceledException)
        {
            result = DownloadResult.Fail(AppErrorCategory.Cancelled,
                ErrorCategorizer.ToVietnameseMessage(AppErrorCategory.Cancelled));
        }

        // A cancellation counts as neither success nor failure: it gives JobState.Cancelled and
        // skips both the log and the help search.
        var failed = !result.Success && result.ErrorCategory != AppErrorCategory.Cancelled;
        job.State = result.Success ? JobState.Completed : failed ? JobState.Failed : JobState.Cancelled;
        job.Status = result.UserMessage + (result.Offline ? " Máy tính đang không có kết nối Internet." : string.Empty);

        // Every outcome is recorded in history, cancellations included.
        var entry = new HistoryEntry(request.Url, job.Title, request.DestinationDirectory, request.OutputKind,
            DateTimeOffset.Now, result.Success, result.OutputFile);
        try
        {
            await historyStore.AddAsync(entry);
            history.Insert(0, new HistoryRow(entry));
            if (failed && !string.IsNullOrWhiteSpace(result.TechnicalDetails))
            {
                Directory.CreateDirectory(appPaths.LogsDirectory);
                // One log file per local day, appended to; the URL goes through
                // DiagnosticSanitizer first.
                await File.AppendAllTextAsync(Path.Combine(appPaths.LogsDirectory, $"download-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"[{DateTimeOffset.Now:O}] {DiagnosticSanitizer.Sanitize([request.Url])}{Environment.NewLine}" +
                    $"{result.ErrorCategory}: {result.UserMessage}{Environment.NewLine}{result.TechnicalDetails}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A history or log write error is shown on the job instead of being thrown, since the
            // download itself has already ended.
            job.Status += " (Không ghi được lịch sử/log: " + ex.Message + ")";
        }

        // Tự tìm trợ giúp trên Google (cửa sổ riêng tư) với dòng lỗi kỹ thuật đầu tiên.
        if (failed && settings.AutoGoogleHelp && result.TechnicalDetails is { } details
            && ErrorCategorizer.SelectErrorLines(details.Split('\n')).FirstOrDefault() is { } line
            && new PrivateBrowserSearchService().TryOpenGoogleSearch(ErrorCategorizer.StripVolatileText(line), out var browser))
        {
            // browser is the name the search service reports for the browser it opened.
            job.Status += " Đã mở trợ giúp trên " + browser + " (cửa sổ riêng tư).";
        }
    }

    /// <summary>
    /// The button's DataContext is its row's job; nothing happens if it is not a DownloadJob.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ((sender as FrameworkElement)?.DataContext as DownloadJob)?.Cancellation.Cancel();
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Chọn thư mục lưu", InitialDirectory = Destination };
        if (dialog.ShowDialog(this) == true)
        {
            // SaveSettingsAsync also refreshes the shown destination.
            await SaveSettingsAsync(settings with { DestinationDirectory = dialog.FolderName });
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The callback lets the settings window check whether any job is still queued or running.
        var window = new SettingsWindow(settings, settingsStore, appPaths, enginePaths, runner, engineStateStore,
            () => jobs.Any(job => job.IsActive)) { Owner = this };
        window.ShowDialog();
        // The settings window saves by itself; here only the in-memory copy and the shown folder
        // are refreshed.
        if (window.SettingsChanged)
        {
            settings = window.SavedSettings;
            DestinationText.Text = Destination;
        }
    }

    private void History_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (HistoryList.SelectedItem is HistoryRow row)
        {
            // OutputFilePath may be null, in which case RevealInExplorer opens the folder instead.
            ShellHelper.RevealInExplorer(row.Entry.OutputFilePath, row.Folder);
        }
    }

    private async Task SaveSettingsAsync(AppSettings updated)
    {
        try
        {
            // settings is replaced only after a successful save, so a failed write keeps the
            // previous values in memory.
            await settingsStore.SaveAsync(updated);
            settings = updated;
            DestinationText.Text = Destination;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Không lưu được cài đặt: " + ex.Message,
                ShellHelper.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

using System;
using System.IO;
using System.Windows;
using DaldeTia.Core.Services;

namespace DaldeTia;

/// <summary>
/// The start: settings, engine paths (yt-dlp beside the executable, FFmpeg from
/// the chosen or the default folder), the runner and the services, then the main window.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var appPaths = new AppPaths();
        var settingsStore = new AppSettingsStore(appPaths);
        var settings = await settingsStore.LoadAsync();
        // A custom ffmpeg.exe path contributes only its folder; a blank or whitespace path falls
        // back to the default install folder. yt-dlp always comes from the engines folder beside
        // the executable.
        var enginePaths = new EnginePaths(
            Path.Combine(AppContext.BaseDirectory, "engines"),
            string.IsNullOrWhiteSpace(settings.CustomFfmpegPath)
                ? FfmpegInstaller.DefaultInstallDirectory()
                : Path.GetDirectoryName(settings.CustomFfmpegPath)!);
        var runner = new ExternalProcessRunner();
        var ytDlp = new YtDlpService(runner, enginePaths);
        // Called before the main window exists, so no download can start until it returns.
        YtDlpUpdateService.RecoverInterruptedUpdate(enginePaths);

        MainWindow = new MainWindow(settings, settingsStore, appPaths, enginePaths, runner, ytDlp);
        MainWindow.Show();
    }
}

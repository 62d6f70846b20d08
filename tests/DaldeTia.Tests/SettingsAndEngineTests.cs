/*
 * Tests the services behind the settings window. The yt-dlp update tests swap the process runner
 * for ScriptedRunner, which picks a result from the arguments. It can also overwrite the engine
 * file the way a self-update would, so success, failure and leftover backups are checked without a
 * network. Version and ffmpeg tests use the fixture's real programs and local HTTP server.
 * EngineCopy gives each update test its own engine folder seeded with known bytes.
 */
using System.IO.Compression;
using System.Text;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;
using CompressionMode = DaldeTia.Core.Models.CompressionMode;

namespace DaldeTia.Tests;

/// <summary>The settings window's services: the yt-dlp update, engine versions, FFmpeg setup, the settings store.</summary>
[Collection("engines")]
public sealed class SettingsAndEngineTests(EngineFixture engines)
{
    /// <summary>
    /// Starts with MZ, the Windows executable signature, so the file looks like a program.
    /// </summary>
    private static readonly byte[] OldEngine = Encoding.ASCII.GetBytes("MZ old engine");

    [Fact]
    public async Task UpdateKeepsTheNewEngineAndLeavesNoBackup()
    {
        var paths = EngineCopy();
        // A "-U" call writes the new engine and exits 0. Any other call, such as the version
        // query, returns a version line on standard output.
        var runner = new ScriptedRunner(arguments => arguments[0] == "-U"
            ? Written(paths.YtDlp, "MZ new engine", 0)
            : new ProcessRunResult(0, ["2026.12.01"], []));

        var (success, message) = await new YtDlpUpdateService(runner, paths).UpdateAsync();

        Assert.True(success);
        Assert.Contains("2026.12.01", message);
        Assert.Equal("MZ new engine", File.ReadAllText(paths.YtDlp));
        // A single file in the folder means the backup was removed after the update succeeded.
        Assert.Single(Directory.GetFiles(paths.EngineDirectory));
    }

    [Fact]
    public async Task FailedUpdateRestoresTheOldEngineByteForByte()
    {
        var paths = EngineCopy();
        // Every call leaves a partly written file and exits 1.
        var runner = new ScriptedRunner(_ => Written(paths.YtDlp, "half written", 1));

        var (success, message) = await new YtDlpUpdateService(runner, paths).UpdateAsync();

        Assert.False(success);
        Assert.Contains("đã giữ lại engine cũ", message);
        // The old engine must come back byte for byte, and no backup may remain.
        Assert.Equal(OldEngine, File.ReadAllBytes(paths.YtDlp));
        Assert.Single(Directory.GetFiles(paths.EngineDirectory));
    }

    [Fact]
    public void RecoverInterruptedUpdatePutsTheLeftBackupBack()
    {
        var paths = EngineCopy();
        // This is a leftover backup of 1 MiB that begins with MZ. Recovery must move it back over
        // the engine and leave a single file.
        var backup = new byte[1024 * 1024];
        backup[0] = (byte)'M';
        backup[1] = (byte)'Z';
        File.WriteAllBytes(paths.YtDlp + ".selvezo-backup-0123", backup);

        YtDlpUpdateService.RecoverInterruptedUpdate(paths);

        Assert.Equal(backup, File.ReadAllBytes(paths.YtDlp));
        Assert.Single(Directory.GetFiles(paths.EngineDirectory));
    }

    [Fact]
    public async Task VersionsComeFromTheRealPrograms()
    {
        var info = await new EngineVersionService(new ExternalProcessRunner(), engines.Paths()).GetVersionsAsync();

        Assert.True(info.YtDlpPresent && info.FfmpegPresent && info.FfprobePresent);
        // The reported version must equal what running yt-dlp --version directly prints.
        Assert.Equal(EngineFixture.Run("yt-dlp", "--version"), info.YtDlpVersion);
        Assert.StartsWith("ffmpeg version ", info.FfmpegVersion);
        Assert.StartsWith("ffprobe version ", info.FfprobeVersion);
    }

    [Fact]
    public async Task FfmpegInstallsFromTheServedZipAndFailsCleanlyOnABrokenOne()
    {
        // The "builds" folder holds a valid zip. The "broken" folder serves a file that is not a
        // zip under the same names. The trailing newline on the version text must not end up in
        // the release version.
        engines.Serve("builds/release-version", Encoding.ASCII.GetBytes("7.1.1\n"), "text/plain");
        engines.Serve("builds/ffmpeg-release-essentials.zip", Zip(), "application/zip");
        engines.Serve("broken/release-version", Encoding.ASCII.GetBytes("7.1.1"), "text/plain");
        engines.Serve("broken/ffmpeg-release-essentials.zip", Encoding.ASCII.GetBytes("PK not a zip"), "application/zip");
        var root = engines.NewDirectory();
        var received = new List<FfmpegDownloadProgress>();

        // The BaseAddress ends in a slash, so relative requests resolve under builds/.
        var good = new FfmpegInstaller(new HttpClient { BaseAddress = new Uri(engines.Url("builds/")) }, Path.Combine(root, "ffmpeg"));
        var release = await good.GetLatestReleaseAsync(CancellationToken.None);
        var installed = await good.InstallAsync(release, new SyncProgress<FfmpegDownloadProgress>(received.Add), CancellationToken.None);
        var bad = new FfmpegInstaller(new HttpClient { BaseAddress = new Uri(engines.Url("broken/")) }, Path.Combine(root, "second"));
        var failed = await bad.InstallAsync(await bad.GetLatestReleaseAsync(CancellationToken.None), null, CancellationToken.None);

        // The release holds the version and the zip's size in bytes.
        Assert.Equal(new FfmpegRelease("7.1.1", Zip().Length), release);
        Assert.True(installed.Success, installed.Message);
        // Only ffmpeg.exe and ffprobe.exe are taken from bin, so ffplay.exe is skipped. LICENSE
        // and README come out with an ffmpeg- prefix, and an ffmpeg-source.txt file is added.
        Assert.Equal(["ffmpeg-LICENSE.txt", "ffmpeg-README.txt", "ffmpeg-source.txt", "ffmpeg.exe", "ffprobe.exe"],
            Directory.GetFiles(installed.Directory!).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.True(FfmpegInstaller.IsComplete(installed.Directory!));
        // The last progress report covers every byte of the zip.
        Assert.Equal(Zip().Length, received[^1].ReceivedBytes);
        Assert.False(failed.Success);
        Assert.Null(failed.Directory);
        // The broken install leaves nothing behind; only the good install's folder exists.
        Assert.Equal([Path.Combine(root, "ffmpeg")], Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void ValidateExistingNeedsFfprobeBesideFfmpeg()
    {
        var lonely = Path.Combine(engines.NewDirectory(), "ffmpeg.exe");
        File.WriteAllText(lonely, "");

        // A folder is returned only when ffprobe.exe sits beside ffmpeg.exe. Otherwise the result
        // is null, and the problem text names ffprobe.exe.
        Assert.Equal(engines.FfmpegDirectory, FfmpegInstaller.ValidateExisting(Path.Combine(engines.FfmpegDirectory, "ffmpeg.exe"), out var none));
        Assert.Null(none);
        Assert.Null(FfmpegInstaller.ValidateExisting(lonely, out var problem));
        Assert.Contains("ffprobe.exe", problem);
    }

    [Fact]
    public async Task SettingsStoreGivesBackWhatItSaved()
    {
        var store = new AppSettingsStore(new AppPaths(engines.NewDirectory()));
        var saved = new AppSettings { CompressionMode = CompressionMode.HevcAuto, BrowserSession = BrowserSessionSource.Firefox, DestinationDirectory = "/videos" };

        // With nothing saved yet, loading gives the default settings.
        Assert.Equal(new AppSettings(), await store.LoadAsync());
        await store.SaveAsync(saved);
        Assert.Equal(saved, await store.LoadAsync());
    }

    private EnginePaths EngineCopy()
    {
        var paths = new EnginePaths(engines.NewDirectory(), engines.FfmpegDirectory);
        File.WriteAllBytes(paths.YtDlp, OldEngine);
        return paths;
    }

    private static ProcessRunResult Written(string file, string text, int exitCode)
    {
        File.WriteAllText(file, text);
        // A failed run also carries an ERROR line on standard error.
        return new ProcessRunResult(exitCode, [], exitCode == 0 ? [] : ["ERROR: could not write"]);
    }

    private static byte[] Zip()
    {
        using var memory = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "bin/ffmpeg.exe", "bin/ffprobe.exe", "bin/ffplay.exe", "LICENSE", "README.txt" })
            {
                // Every entry sits under one top folder, and the installer has to look past it.
                using var writer = new StreamWriter(zip.CreateEntry("ffmpeg-7.1.1-essentials_build/" + name).Open());
                writer.Write(name);
            }
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Ignores the executable, the output callbacks and cancellation, and answers at once from the
    /// script.
    /// </summary>
    private sealed class ScriptedRunner(Func<IReadOnlyList<string>, ProcessRunResult> script) : IExternalProcessRunner
    {
        public Task<ProcessRunResult> RunAsync(string executable, IReadOnlyList<string> arguments,
            Action<string>? onStdout = null, Action<string>? onStderr = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(script(arguments));
    }

    /// <summary>
    /// Calls back on the reporting thread, unlike Progress&lt;T&gt;, which posts its callbacks
    /// elsewhere. That way every report is already in the list when InstallAsync returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

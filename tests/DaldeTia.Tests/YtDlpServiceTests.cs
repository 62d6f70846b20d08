/*
 * End-to-end tests that run YtDlpService with the real process runner against the fixture's local
 * server. They cover analysing a page, MP4 and MP3 downloads, H.265 compression, 403 recovery,
 * error categories, cancellation and a stalled server. The Download helper builds a service with
 * no retry delay and a chosen pre-download timeout. It gives each run a fresh output folder and
 * applies an optional change to the request. Recorder keeps progress reports in a concurrent
 * queue, because reports can arrive from other threads.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;

namespace DaldeTia.Tests;

/// <summary>The analyze and download jobs through YtDlpService, ExternalProcessRunner and Debian's yt-dlp.</summary>
[Collection("engines")]
public sealed class YtDlpServiceTests(EngineFixture engines)
{
    [Fact]
    public async Task AnalyzeReadsTheTitleAndDurationOfTheServedPage()
    {
        var service = new YtDlpService(new ExternalProcessRunner(), engines.Paths());

        // The title and the three-second duration come from the page's JSON-LD metadata, not its
        // HTML title.
        var analysis = await service.AnalyzeAsync(engines.Url("page.html"));

        Assert.Equal("Test Clip", analysis.Title);
        Assert.Equal(TimeSpan.FromSeconds(3), analysis.Duration);
    }

    [Fact]
    public async Task AnalyzeRejectsTextThatIsNotALink()
    {
        var service = new YtDlpService(new ExternalProcessRunner(), engines.Paths());

        var error = await Assert.ThrowsAsync<DownloaderException>(() => service.AnalyzeAsync("not a link"));

        Assert.Equal(AppErrorCategory.InvalidLink, error.Category);
    }

    [Fact]
    public async Task Mp4DownloadLandsInTheFolderAndReportsTitleAndPercent()
    {
        var progress = new Recorder();

        var result = await Download(engines.Url("page.html"), progress: progress);

        Assert.True(result.Success, result.TechnicalDetails);
        Assert.Equal(DownloadResult.DefaultSuccessMessage, result.UserMessage);
        Assert.True(File.Exists(result.OutputFile));
        // Exactly one output file is listed, and it is the same as OutputFile.
        Assert.Equal(new[] { result.OutputFile! }, result.OutputFiles);
        // The title is reported as a progress stage with a "title:" prefix.
        Assert.Contains("title:Test Clip", progress.Stages);
        Assert.Contains(progress.Items, p => p.Percent == 100);
    }

    [Fact]
    public async Task HevcCompressionReplacesTheFileOnlyWhenItIsNotHevcAlready()
    {
        var progress = new Recorder();
        // The H.264 clip must be re-encoded, while the clip that is already HEVC must be left as
        // it is.
        var compressed = await Download(engines.Url("clip.mp4"), r => r with { CompressionMode = CompressionMode.HevcAuto }, progress);
        var untouched = await Download(engines.Url("hevc.mp4"), r => r with { CompressionMode = CompressionMode.HevcAuto });

        Assert.Equal("Tải xuống và tối ưu H.265 hoàn tất.", compressed.UserMessage);
        Assert.Equal("hevc", Codec(compressed.OutputFile!));
        // The compressed file must be smaller than the served original. The folder must hold only
        // that file, which shows the original was replaced.
        Assert.True(new FileInfo(compressed.OutputFile!).Length < engines.FileLength("clip.mp4"));
        Assert.Equal(new[] { compressed.OutputFile! }, Directory.GetFiles(Path.GetDirectoryName(compressed.OutputFile)!));
        Assert.Contains(FfmpegCompressionService.Stage, progress.Stages);
        Assert.Equal("Tải xuống hoàn tất (file đã là H.265).", untouched.UserMessage);
    }

    [Fact]
    public async Task Mp3IsConvertedWithFfmpegAndKeptOriginalWithout()
    {
        var converted = await Download(engines.Url("tone.m4a"), r => r with { OutputKind = OutputKind.Mp3, Mp3BitrateKbps = 128 });
        // Without ffmpeg, the audio stays as the downloaded m4a, and the user message explains
        // why.
        var original = await Download(engines.Url("tone.m4a"), r => r with { OutputKind = OutputKind.Mp3 }, withFfmpeg: false);

        Assert.EndsWith(".mp3", converted.OutputFile);
        // A 128 kbps target should give about 128000 bit/s. The range from 120000 to 136000 allows
        // 8000 either way.
        Assert.InRange(int.Parse(EngineFixture.Run("ffprobe", $"-v error -show_entries format=bit_rate -of csv=p=0 \"{converted.OutputFile}\"")), 120_000, 136_000);
        Assert.True(original.Success);
        Assert.EndsWith(".m4a", original.OutputFile);
        Assert.Equal(YtDlpService.NoFfmpegMessage(OutputKind.Mp3), original.UserMessage);
    }

    [Fact]
    public async Task ForbiddenWalksTheRecoveryAttemptsAndStaysHttpForbidden()
    {
        var progress = new Recorder();

        // The server answers 403 on every try, so each recovery attempt fails and the category
        // stays HttpForbidden. The impersonate attempt must still show up as a stage.
        var result = await Download(engines.Url("forbidden.mp4"), progress: progress);

        Assert.Equal(AppErrorCategory.HttpForbidden, result.ErrorCategory);
        Assert.Contains("access-retry:impersonate", progress.Stages);
    }

    [Fact]
    public async Task FailuresGetTheirCategories()
    {
        var missing = await Download(engines.Url("missing.mp4"));
        // A fresh free port has no listener, so the connection is refused and counts as Network.
        // Offline must follow the machine's actual network state.
        var refused = await Download($"http://127.0.0.1:{EngineFixture.FreePort()}/clip.mp4");
        // The token in the query must appear masked in the technical details.
        var unsupported = await Download(engines.Url("empty.html?token=SECRET42"));
        // An empty engine folder has no yt-dlp, which gives EngineMissing.
        var noEngine = await new YtDlpService(new ExternalProcessRunner(), new EnginePaths(engines.NewDirectory(), engines.FfmpegDirectory))
            .DownloadAsync(new DownloadRequest(engines.Url("clip.mp4"), engines.NewDirectory()));

        Assert.Equal(AppErrorCategory.VideoNotFound, missing.ErrorCategory);
        Assert.Equal(AppErrorCategory.Network, refused.ErrorCategory);
        Assert.Equal(!NetworkInterface.GetIsNetworkAvailable(), refused.Offline);
        Assert.Equal(AppErrorCategory.UnsupportedSite, unsupported.ErrorCategory);
        Assert.Contains("token=***", unsupported.TechnicalDetails);
        Assert.DoesNotContain("SECRET42", unsupported.TechnicalDetails);
        Assert.Equal(AppErrorCategory.EngineMissing, noEngine.ErrorCategory);
    }

    [Fact]
    public async Task CancellingAndASilentServerEndTheRun()
    {
        // The server never answers, so the token fires after 2 s and the run must end as
        // Cancelled.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var cancelled = await new YtDlpService(new ExternalProcessRunner(), engines.Paths())
            .DownloadAsync(new DownloadRequest(engines.Url("stall"), engines.NewDirectory()), null, cancel.Token);
        // There is no cancellation here, but a 3 s pre-download timeout with 403 recovery off. The
        // stall therefore ends as Network, with a message saying the website gave no download
        // stream.
        var silent = await Download(engines.Url("stall"), r => r with { AutoRecoverHttp403 = false }, preDownloadSeconds: 3);

        Assert.Equal(AppErrorCategory.Cancelled, cancelled.ErrorCategory);
        Assert.Equal(AppErrorCategory.Network, silent.ErrorCategory);
        Assert.StartsWith("Website không cung cấp luồng tải", silent.UserMessage);
    }

    private Task<DownloadResult> Download(
        string url, Func<DownloadRequest, DownloadRequest>? configure = null, Recorder? progress = null,
        bool withFfmpeg = true, int preDownloadSeconds = 30)
    {
        var service = new YtDlpService(new ExternalProcessRunner(), engines.Paths(withFfmpeg),
            preDownloadTimeout: TimeSpan.FromSeconds(preDownloadSeconds), retryDelay: TimeSpan.Zero);
        var request = new DownloadRequest(url, engines.NewDirectory());
        // configure returns a changed copy of the request; when it is null, the request is used
        // unchanged.
        return service.DownloadAsync(configure?.Invoke(request) ?? request, progress);
    }

    /// <summary>
    /// Asks ffprobe for the codec name of the first video stream.
    /// </summary>
    private static string Codec(string file) =>
        EngineFixture.Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=codec_name -of csv=p=0 \"{file}\"");

    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public ConcurrentQueue<DownloadProgress> Items { get; } = new();
        public IEnumerable<string> Stages => Items.Select(p => p.Stage);
        public void Report(DownloadProgress value) => Items.Enqueue(value);
    }
}

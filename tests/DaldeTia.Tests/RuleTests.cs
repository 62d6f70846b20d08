/*
 * Table-driven checks of pure rules the download job depends on. They cover mapping yt-dlp error
 * text to an AppErrorCategory, choosing which output lines count as errors, and masking secrets in
 * diagnostics. They also cover parsing the custom progress line, the order of HTTP 403 recovery
 * attempts, and yt-dlp format selectors with and without ffmpeg. None of these tests starts a
 * process.
 */
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;

namespace DaldeTia.Tests;

/// <summary>The rules the download job rests on: error categories, progress lines, recovery order.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// This tail asks the user to confirm they run the latest version. The categorizer must ignore
    /// it, so that only the cause before it decides the category. The 404 case, for example, must
    /// stay VideoNotFound rather than EngineUpdateRequired.
    /// </summary>
    private const string ReportTail = "; please report this issue on  https://github.com/yt-dlp/yt-dlp/issues?q= , filling out the appropriate issue template. Confirm you are on the latest version using  yt-dlp -U";

    /// <summary>
    /// Signing in for age and signing in to pass a bot check must map to different categories. Text
    /// that matches no rule maps to Unknown.
    /// </summary>
    [Theory]
    [InlineData("ERROR: [generic] None: Unable to download webpage: HTTP Error 404: Not Found (caused by <HTTPError 404: 'Not Found'>)" + ReportTail, AppErrorCategory.VideoNotFound)]
    [InlineData("ERROR: [youtube] abc: Unable to extract uploader id" + ReportTail, AppErrorCategory.EngineUpdateRequired)]
    [InlineData("ERROR: [generic] x: Unable to download webpage: HTTP Error 403: Forbidden", AppErrorCategory.HttpForbidden)]
    [InlineData("ERROR: Unsupported URL: https://example.com/", AppErrorCategory.UnsupportedSite)]
    [InlineData("ERROR: [youtube] abc: Requested format is not available. Use --list-formats", AppErrorCategory.NoMatchingFormat)]
    [InlineData("ERROR: [youtube] abc: Sign in to confirm your age.", AppErrorCategory.PaidOrParentalRestricted)]
    [InlineData("ERROR: [youtube] abc: Sign in to confirm you're not a bot", AppErrorCategory.AccessRequired)]
    [InlineData("ERROR: [youtube] abc: Video unavailable. The uploader has not made this video available in your country", AppErrorCategory.GeoRestricted)]
    [InlineData("ERROR: [generic] x: <urlopen error [Errno 111] Connection refused>", AppErrorCategory.Network)]
    [InlineData("ERROR: Postprocessing: Conversion failed!", AppErrorCategory.FfmpegFailed)]
    [InlineData("ERROR: unable to write data: [Errno 28] No space left on device", AppErrorCategory.DiskFull)]
    [InlineData("something odd happened", AppErrorCategory.Unknown)]
    public void CategorizeReadsTheCauseNotTheReportTail(string error, AppErrorCategory expected) =>
        Assert.Equal(expected, ErrorCategorizer.Categorize(error));

    [Fact]
    public void ErrorLinesAreTheErrorsOrElseTheLastLines()
    {
        // When any ERROR line is present, only those lines are returned, and warnings and plain
        // lines are dropped.
        Assert.Equal(["ERROR: b"], ErrorCategorizer.SelectErrorLines(["WARNING: a", "ERROR: b", "c"]));
        // With no ERROR prefix, the last lines are used instead, and the blank line is dropped.
        Assert.Equal(["yt-dlp: error: no such option: --impersonate"],
            ErrorCategorizer.SelectErrorLines(["", "yt-dlp: error: no such option: --impersonate"]));
        // A name-resolution failure counts as offline, but a refused connection does not.
        Assert.True(ErrorCategorizer.LooksOffline("[Errno -3] Temporary failure in name resolution"));
        Assert.False(ErrorCategorizer.LooksOffline("[Errno 111] Connection refused"));
    }

    [Fact]
    public void SanitizeMasksTokensCookiesAndBearers()
    {
        // The token query value, the SID cookie value and the bearer token must all be masked. The
        // other query parameter and the other cookie stay readable.
        var text = DiagnosticSanitizer.Sanitize(["GET https://cdn/x?token=abc123&id=7", "Cookie: SID=s3cr3t; consent=yes", "Authorization: Bearer eyJ.x-y"]);

        Assert.DoesNotContain("abc123", text);
        Assert.DoesNotContain("s3cr3t", text);
        Assert.DoesNotContain("eyJ", text);
        Assert.Contains("id=7", text);
        Assert.Contains("consent=yes", text);
    }

    [Fact]
    public void ProgressLinesGivePercentAndNullsForNa()
    {
        var parser = new YtDlpProgressParser();

        // The fields are downloaded bytes, total bytes, estimated total, speed and ETA in seconds.
        // Here 250 of 1000 gives 25 percent.
        Assert.True(parser.TryParseProgressLine("SELVEZO_PROGRESS:250|1000|NA|512.5|7", out var known));
        Assert.Equal(new DownloadProgress(25, 250, 1000, 512.5, TimeSpan.FromSeconds(7)), known);
        // With no total, the estimate is used, so 300 of 600 gives 50.
        Assert.True(parser.TryParseProgressLine("SELVEZO_PROGRESS:300|NA|600|NA|NA", out var estimated));
        Assert.Equal(50, estimated.Percent);
        // With neither total nor estimate, the percent is null rather than 0.
        Assert.True(parser.TryParseProgressLine("SELVEZO_PROGRESS:300|NA|NA|NA|NA", out var unknown));
        Assert.Null(unknown.Percent);
        // yt-dlp's ordinary progress text is not parsed; only the prefixed form is.
        Assert.False(parser.TryParseProgressLine("[download]  25.0% of 1.00KiB", out _));
    }

    [Fact]
    public void RecoveryAttemptsFollowThePlannedOrder()
    {
        // This request enables every recovery source, so the full list of attempts appears.
        var request = new DownloadRequest("https://site/v", "/tmp")
        {
            BrowserSession = BrowserSessionSource.Edge,
            LoginCookiesFile = "/data/cookies.bin",
            AllowBrowserCookieFallback = true,
            Referer = "https://site/page",
        };

        var attempts = Http403RecoveryPlanner.BuildAttempts(request);

        // The attempts run in this order: plain, browser impersonation, saved site login, Chrome
        // cookies, Firefox cookies, and finally the referer page.
        Assert.Equal(["default", "impersonate", "site-login", "cookies-chrome", "cookies-firefox", "referer-page"],
            attempts.Select(a => a.Name));
        Assert.True(attempts[1].ImpersonateBrowser);
        // The last attempt downloads from the Referer page instead of the video URL.
        Assert.Equal("https://site/page", attempts[^1].UrlOverride);
        // Turning automatic recovery off leaves only the default attempt.
        Assert.Single(Http403RecoveryPlanner.BuildAttempts(request with { AutoRecoverHttp403 = false }));
    }

    [Fact]
    public void FormatSelectorFallsBackToOneFileWithoutFfmpeg()
    {
        var builder = new YtDlpArgumentBuilder();

        // With ffmpeg, the selector first asks for the best video up to 720p merged with the best
        // audio, then a single file up to 720p, then any best file. "<=?" also accepts formats
        // whose height is unknown.
        Assert.Equal("bv*[height<=?720]+ba/b[height<=?720]/b", builder.BuildFormatSelector(OutputKind.Mp4, QualityPreset.P720Fast, true));
        // Without ffmpeg, the merge branch is left out and only single-file choices remain.
        Assert.Equal("b[height<=?720]/b", builder.BuildFormatSelector(OutputKind.Mp4, QualityPreset.P720Fast, false));
        Assert.Equal("b", builder.BuildFormatSelector(OutputKind.Mp4, QualityPreset.Best, false));
    }
}

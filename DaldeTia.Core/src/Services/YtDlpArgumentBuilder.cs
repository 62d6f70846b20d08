/*
 * Assembles yt-dlp argument lists for a metadata probe (-J) and for a download, adding browser
 * cookies, impersonation, a cookie file, referer, user agent and a Deno runtime from the request
 * and the current attempt. Download arguments make yt-dlp print SELVEZO_-tagged lines for
 * progress, id, title and final path, which the parsers read back. The format selector depends on
 * whether an FFmpeg folder was given, because merging separate streams needs it.
 */
using System.Globalization;
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>Builds yt-dlp command lines; the SELVEZO_ lines it asks for are what YtDlpService reads.</summary>
public sealed class YtDlpArgumentBuilder
{
    /// <summary>
    /// Fields are pipe-separated in the order YtDlpProgressParser reads them: downloaded, total,
    /// estimate, speed, eta.
    /// </summary>
    private const string ProgressTemplate =
        "download:SELVEZO_PROGRESS:%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s";

    public IReadOnlyList<string> BuildAnalyzeArguments(string url, BrowserSessionSource? browserSession, string? deno)
    {
        var arguments = new List<string> { "-J", "--no-playlist" };
        AddBrowserSession(arguments, browserSession);
        AddDeno(arguments, deno);
        // "--" ends the options, so a URL starting with '-' is not read as a flag; the URL must
        // stay last.
        arguments.AddRange(["--", url]);
        return arguments;
    }

    public IReadOnlyList<string> BuildDownloadArguments(
        DownloadRequest request, string? ffmpegDirectory, DownloadAttempt attempt, string? deno)
    {
        var ffmpegAvailable = ffmpegDirectory is not null;
        var arguments = new List<string>
        {
            "--newline", "--progress", "--no-simulate",
            "--progress-template", ProgressTemplate,
            "--print", "video:SELVEZO_EXTRACTED:%(id)s",
            "--print", "before_dl:SELVEZO_TITLE:%(title)j",
            "--print", "after_move:SELVEZO_FILE:%(filepath)j",
            "-o", Path.Combine(request.DestinationDirectory, "%(title)s [%(id)s].%(ext)s"),
            "-f", BuildFormatSelector(request.OutputKind, request.QualityPreset, ffmpegAvailable),
        };
        // MP3 extraction and MP4 merging both need FFmpeg; without it the file keeps whatever
        // format the selector picked.
        if (request.OutputKind == OutputKind.Mp3 && ffmpegAvailable)
        {
            arguments.AddRange(["-x", "--audio-format", "mp3",
                "--audio-quality", request.Mp3BitrateKbps.ToString(CultureInfo.InvariantCulture) + "K"]);
        }
        else if (request.OutputKind == OutputKind.Mp4 && ffmpegAvailable)
        {
            arguments.AddRange(["--merge-output-format", "mp4"]);
        }

        if (!request.AllowPlaylist) arguments.Add("--no-playlist");
        if (ffmpegDirectory is not null) arguments.AddRange(["--ffmpeg-location", ffmpegDirectory]);
        AddBrowserSession(arguments, attempt.BrowserSession);
        if (attempt.ImpersonateBrowser) arguments.AddRange(["--impersonate", "chrome"]);
        if (attempt.CookiesFile is not null) arguments.AddRange(["--cookies", attempt.CookiesFile]);
        if (!string.IsNullOrWhiteSpace(request.Referer)) arguments.AddRange(["--referer", request.Referer]);
        if (!string.IsNullOrWhiteSpace(request.UserAgent)) arguments.AddRange(["--user-agent", request.UserAgent]);
        AddDeno(arguments, deno);
        // UrlOverride lets a retry attempt fetch a different URL from the one in the request.
        arguments.AddRange(["--", attempt.UrlOverride ?? request.Url]);
        return arguments;
    }

    /// <summary>
    /// The -f selector: with FFmpeg the best video+audio under the preset's height;
    /// without it one combined file, since separate streams can't be merged.
    /// </summary>
    public string BuildFormatSelector(OutputKind kind, QualityPreset preset, bool ffmpegAvailable)
    {
        if (kind == OutputKind.Mp3) return "ba/b";
        if (preset == QualityPreset.SmallSize)
        {
            // The worst stream at least 360 high is preferred; ">=?" also accepts formats of
            // unknown height, and the last "w" takes any worst format.
            return ffmpegAvailable ? "wv*[height>=?360]+wa/w[height>=?360]/w" : "w[height>=?360]/w";
        }

        // Presets with no case here, AutoOptimized and Fast among them, cap at 1080; "<=?" keeps
        // formats whose height is unknown.
        var height = preset switch
        {
            QualityPreset.Best => "",
            QualityPreset.P720Fast => "[height<=?720]",
            QualityPreset.P480Fast => "[height<=?480]",
            QualityPreset.P360Fast => "[height<=?360]",
            _ => "[height<=?1080]",
        };
        // Without FFmpeg only already-combined formats work: P720Fast gives "b[height<=?720]/b",
        // and Best gives plain "b".
        if (!ffmpegAvailable) return height.Length == 0 ? "b" : $"b{height}/b";

        var selector = $"bv*{height}+ba/b{height}/b";
        // Fast puts an mp4 video plus m4a audio pair first, then falls back to the general
        // selector at its 1080 cap.
        return preset == QualityPreset.Fast
            ? $"bv*{height}[ext=mp4]+ba[ext=m4a]/b{height}[ext=mp4]/" + selector
            : selector;
    }

    private static void AddBrowserSession(List<string> arguments, BrowserSessionSource? browserSession)
    {
        if (browserSession is { } browser)
        {
            // The enum member's name, lowercased, is passed as the browser name.
            arguments.AddRange(["--cookies-from-browser", browser.ToString().ToLowerInvariant()]);
        }
    }

    private static void AddDeno(List<string> arguments, string? deno)
    {
        if (deno is not null) arguments.AddRange(["--js-runtimes", "deno:" + deno]);
    }
}

using System.Text.RegularExpressions;
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>Turns yt-dlp's error text into a category and a Vietnamese message.</summary>
public static partial class ErrorCategorizer
{
    private const int FallbackLineCount = 5;

    // Checked in order: the first rule whose pattern matches wins.
    private static readonly (AppErrorCategory Category, Regex Pattern)[] Rules =
    [
        (AppErrorCategory.DiskFull, Rule(@"no space left|not enough space|disk (is )?full|errno 28")),
        (AppErrorCategory.DrmProtected, Rule(@"\bDRM\b")),
        (AppErrorCategory.HttpForbidden, Rule(@"HTTP Error 403|\b403\b:? Forbidden")),
        (AppErrorCategory.RateLimited, Rule(@"HTTP Error 429|too many requests|rate.?limit")),
        (AppErrorCategory.GeoRestricted, Rule(@"in your country|geo.?restrict|your (location|region)")),
        (AppErrorCategory.VideoNotFound, Rule(@"HTTP Error 404|\b404\b:? Not Found|video unavailable|this video is unavailable|does not exist")),
        (AppErrorCategory.UnsupportedSite, Rule(@"Unsupported URL")),
        (AppErrorCategory.NoMatchingFormat, Rule(@"Requested format is not available")),
        (AppErrorCategory.UnsupportedFormat, Rule(@"unsupported format|format is not supported")),
        (AppErrorCategory.PaidOrParentalRestricted, Rule(@"members|join this channel|paid|purchase|premium|age.?restrict|confirm your age|inappropriate for some users")),
        (AppErrorCategory.AccessRequired, Rule(@"sign in|log ?in|private|authenticat|--cookies|not a bot")),
        (AppErrorCategory.FileLocked, Rule(@"used by another process|WinError 32\b|file is (in use|locked)")),
        (AppErrorCategory.FfmpegFailed, Rule(@"ffmpeg|ffprobe|post.?process")),
        (AppErrorCategory.Network, Rule(@"connection (refused|reset|aborted)|timed out|timeout|name resolution|getaddrinfo|name or service not known|network is unreachable|no route to host|remote end closed|incompleteread|urlopen error")),
        (AppErrorCategory.EngineUpdateRequired, Rule(@"unable to extract|extraction failed|outdated|update yt-dlp")),
    ];

    public static AppErrorCategory Categorize(string errorText)
    {
        if (string.IsNullOrWhiteSpace(errorText)) return AppErrorCategory.Unknown;
        // yt-dlp ends many errors with "please report this issue … yt-dlp -U"; that
        // generic tail must not decide the category when the error names a cause.
        var text = StripVolatileText(ReportTail().Replace(errorText, string.Empty));
        foreach (var (category, pattern) in Rules)
        {
            if (pattern.IsMatch(text)) return category;
        }

        return ReportTail().IsMatch(errorText) ? AppErrorCategory.EngineUpdateRequired : AppErrorCategory.Unknown;
    }

    /// <summary>The ERROR lines, or the last lines when there are none.</summary>
    public static IReadOnlyList<string> SelectErrorLines(IReadOnlyList<string> lines)
    {
        var errors = lines.Where(line => ErrorLine().IsMatch(line)).ToList();
        return errors.Count > 0
            ? errors
            : lines.Where(line => !string.IsNullOrWhiteSpace(line)).TakeLast(FallbackLineCount).ToList();
    }

    /// <summary>The text less log-level/extractor-id prefixes and URLs.</summary>
    public static string StripVolatileText(string text) =>
        string.Join(Environment.NewLine, text.Split('\n')
            .Select(line => UrlMatcher().Replace(LogLineParsers.StripLogPrefix(line.TrimEnd('\r')), string.Empty)));

    /// <summary>Whether the text reads like no network at all (no DNS, unreachable network).</summary>
    public static bool LooksOffline(string text) => OfflineMatcher().IsMatch(text);

    public static string ToVietnameseMessage(AppErrorCategory category) => category switch
    {
        AppErrorCategory.None => "Không có lỗi.",
        AppErrorCategory.InvalidLink => "Liên kết không hợp lệ. Hãy dán một đường dẫn bắt đầu bằng http:// hoặc https://.",
        AppErrorCategory.VideoNotFound => "Không tìm thấy video: liên kết có thể đã bị xóa, bị ẩn hoặc gõ sai.",
        AppErrorCategory.AccessRequired => "Website yêu cầu đăng nhập hoặc xác minh. Hãy đăng nhập website trong Cài đặt rồi thử lại.",
        AppErrorCategory.HttpForbidden => "Website từ chối truy cập (HTTP 403). Hãy thử lại sau, bật “Tự khắc phục lỗi HTTP 403” hoặc đăng nhập website trong Cài đặt.",
        AppErrorCategory.DrmProtected => "Video được bảo vệ bản quyền (DRM) nên không thể tải.",
        AppErrorCategory.NoMatchingFormat => "Không có định dạng phù hợp với chất lượng đã chọn. Hãy chọn chất lượng khác.",
        AppErrorCategory.Network => "Lỗi kết nối mạng. Hãy kiểm tra Internet rồi thử lại.",
        AppErrorCategory.DiskFull => "Ổ đĩa lưu đã đầy. Hãy giải phóng dung lượng hoặc chọn thư mục khác.",
        AppErrorCategory.FfmpegFailed => "FFmpeg xử lý file thất bại. Hãy xem “Chi tiết” hoặc thử chất lượng khác.",
        AppErrorCategory.EngineUpdateRequired => "yt-dlp cần được cập nhật để tải từ website này. Hãy vào Cài đặt → Cập nhật yt-dlp.",
        AppErrorCategory.EngineMissing => "Không tìm thấy yt-dlp.exe. Hãy cài lại ứng dụng.",
        AppErrorCategory.Cancelled => "Đã dừng tải.",
        AppErrorCategory.Unknown => "Tải xuống thất bại do lỗi không xác định. Hãy xem “Chi tiết”.",
        AppErrorCategory.RateLimited => "Website đang giới hạn số lần tải (HTTP 429). Hãy đợi vài phút rồi thử lại.",
        AppErrorCategory.FileLocked => "File đang được chương trình khác sử dụng. Hãy đóng chương trình đó rồi thử lại.",
        AppErrorCategory.FileTooLargeForFilesystem => "File quá lớn cho ổ đĩa định dạng FAT32. Hãy chọn ổ NTFS/exFAT hoặc chất lượng thấp hơn.",
        AppErrorCategory.GeoRestricted => "Video bị giới hạn theo quốc gia nên không tải được từ khu vực của bạn.",
        AppErrorCategory.UnsupportedFormat => "Định dạng của video này chưa được hỗ trợ.",
        AppErrorCategory.PaidOrParentalRestricted => "Video chỉ dành cho thành viên trả phí hoặc giới hạn độ tuổi.",
        AppErrorCategory.UnsupportedSite => "Website này chưa được hỗ trợ.",
        _ => "Tải xuống thất bại.",
    };

    private static Regex Rule(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    [GeneratedRegex(@";?\s*please report this issue.*?(yt-dlp -U|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ReportTail();

    [GeneratedRegex(@"^\s*(\[[^\]]*\]\s*)?ERROR:")]
    private static partial Regex ErrorLine();

    [GeneratedRegex(@"https?://\S+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlMatcher();

    [GeneratedRegex(@"name resolution|getaddrinfo|name or service not known|nodename nor servname|no address associated|network is unreachable|WinError 1105[01]|WinError 11001|WinError 10051", RegexOptions.IgnoreCase)]
    private static partial Regex OfflineMatcher();
}

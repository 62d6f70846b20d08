/*
 * Reports a download's outcome; Ok and Fail build the usual success and failure shapes, while
 * Partial and Offline stay false unless an initializer sets them.
 */
namespace DaldeTia.Core.Models;

public sealed record DownloadResult(
    bool Success,
    string? OutputFile,
    AppErrorCategory ErrorCategory,
    string UserMessage,
    string? TechnicalDetails)
{
    public const string DefaultSuccessMessage = "Tải xuống hoàn tất.";

    public IReadOnlyList<string> OutputFiles { get; init; } = Array.Empty<string>();

    public bool Partial { get; init; }

    public bool Offline { get; init; }

    /// <summary>
    /// A null file gives an empty OutputFiles rather than a list holding null.
    /// </summary>
    public static DownloadResult Ok(string? file) =>
        new(true, file, AppErrorCategory.None, DefaultSuccessMessage, null) { OutputFiles = file is null ? Array.Empty<string>() : new[] { file } };

    public static DownloadResult Fail(AppErrorCategory category, string message, string? details = null) =>
        new(false, null, category, message, details);
}

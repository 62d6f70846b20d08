/*
 * Progress snapshot in which any unknown measure is null; Stage defaults to "download".
 */
namespace DaldeTia.Core.Models;

public sealed record DownloadProgress(
    double? Percent,
    long? DownloadedBytes,
    long? TotalBytes,
    double? BytesPerSecond,
    TimeSpan? Eta,
    string Stage = "download");

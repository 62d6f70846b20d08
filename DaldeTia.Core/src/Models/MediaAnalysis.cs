/*
 * Immutable metadata record; nullable members such as Duration or EstimatedBytes may be absent.
 */
namespace DaldeTia.Core.Models;

public sealed record MediaAnalysis(
    string Id,
    string Title,
    TimeSpan? Duration,
    string? ThumbnailUrl,
    string? WebpageUrl,
    long? EstimatedBytes,
    string? Extractor);

/*
 * Immutable value describing one queued item and the options chosen for it.
 */
namespace DaldeTia.Core.Models;

/// <summary>
/// The last two parameters may be omitted and default to false and zero.
/// </summary>
public sealed record QueueItemState(
    string Url,
    string DestinationDirectory,
    OutputKind OutputKind,
    QualityPreset QualityPreset,
    int Mp3BitrateKbps,
    BrowserSessionSource? BrowserSession,
    CompressionMode CompressionMode,
    bool AllowPlaylist,
    bool AutoRecoverHttp403,
    string DisplayTitle,
    DateTimeOffset AddedAt,
    bool AllowBrowserCookieFallback = false,
    int RestoreCount = 0);

/*
 * Immutable settings record: every property is init-only, so changes go through with-expressions,
 * and any property left out of an initializer keeps the default shown.
 */
namespace DaldeTia.Core.Models;

public sealed record AppSettings
{
    public string DestinationDirectory { get; init; } = string.Empty;
    public BrowserSessionSource? BrowserSession { get; init; }
    public string? CustomCookiesFile { get; init; }
    public bool AutoRecoverHttp403 { get; init; } = true;
    public bool AllowBrowserCookieFallback { get; init; } = false;
    public bool AllowPlaylist { get; init; } = false;
    /// <summary>
    /// Defaults to 320; nothing here checks the range.
    /// </summary>
    public int Mp3BitrateKbps { get; init; } = 320;
    public CompressionMode CompressionMode { get; init; } = CompressionMode.None;
    public bool AutoGoogleHelp { get; init; } = true;
    public OutputKind LastOutputKind { get; init; } = OutputKind.Mp4;
    public QualityPreset LastQualityPreset { get; init; } = QualityPreset.AutoOptimized;
    /// <summary>
    /// An empty string, not null, means no custom path is set.
    /// </summary>
    public string CustomFfmpegPath { get; init; } = string.Empty;
    public bool FfmpegDeclined { get; init; }
}

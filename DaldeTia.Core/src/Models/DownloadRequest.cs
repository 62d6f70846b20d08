/*
 * Carries a download's URL and target folder plus optional settings, all init-only, so a copy with
 * changed settings is made with a with-expression.
 */
namespace DaldeTia.Core.Models;

public sealed record DownloadRequest(
    string Url,
    string DestinationDirectory)
{
    public OutputKind OutputKind { get; init; }
    public QualityPreset QualityPreset { get; init; }
    public int Mp3BitrateKbps { get; init; } = 320;
    public BrowserSessionSource? BrowserSession { get; init; }
    public CompressionMode CompressionMode { get; init; }
    public bool AllowPlaylist { get; init; }
    /// <summary>
    /// Defaults to true, unlike the other flags here, which start false unless set.
    /// </summary>
    public bool AutoRecoverHttp403 { get; init; } = true;
    public bool AllowBrowserCookieFallback { get; init; }
    public string? LoginCookiesFile { get; init; }
    public string? Referer { get; init; }
    public string? UserAgent { get; init; }
}

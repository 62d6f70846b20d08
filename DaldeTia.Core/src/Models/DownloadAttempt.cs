/*
 * One named download try; every option except Name defaults to null or false.
 */
namespace DaldeTia.Core.Models;

public sealed record DownloadAttempt(
    string Name,
    BrowserSessionSource? BrowserSession = null,
    bool ImpersonateBrowser = false,
    string? UrlOverride = null,
    string? CookiesFile = null);

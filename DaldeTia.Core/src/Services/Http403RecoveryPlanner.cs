using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>The ordered download attempts: the plain one first, then the recovery ones.</summary>
public static class Http403RecoveryPlanner
{
    public static IReadOnlyList<DownloadAttempt> BuildAttempts(DownloadRequest request)
    {
        // The plain attempt always comes first. It is the only attempt when HTTP 403 recovery is
        // off.
        var attempts = new List<DownloadAttempt> { new("default", request.BrowserSession) };
        if (!request.AutoRecoverHttp403) return attempts;

        attempts.Add(new DownloadAttempt("impersonate", request.BrowserSession, ImpersonateBrowser: true));
        if (!string.IsNullOrWhiteSpace(request.LoginCookiesFile))
        {
            attempts.Add(new DownloadAttempt("site-login", CookiesFile: request.LoginCookiesFile));
        }

        if (request.AllowBrowserCookieFallback)
        {
            // Adds one cookie attempt for each other browser, in enum order. The requested browser
            // is skipped because the first two attempts already use its session.
            attempts.AddRange(Enum.GetValues<BrowserSessionSource>()
                .Where(browser => browser != request.BrowserSession)
                .Select(browser => new DownloadAttempt("cookies-" + browser.ToString().ToLowerInvariant(), browser)));
        }

        // A referer equal to the URL, ignoring case, would only repeat the default attempt, so it
        // adds no attempt.
        if (!string.IsNullOrWhiteSpace(request.Referer)
            && !string.Equals(request.Referer, request.Url, StringComparison.OrdinalIgnoreCase))
        {
            attempts.Add(new DownloadAttempt("referer-page", UrlOverride: request.Referer));
        }

        return attempts;
    }
}

using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>The browsers tried, in order, for a private-window help search.</summary>
public static class PrivateBrowserCatalog
{
    /// <summary>
    /// Builds a new list on each call, in try order. Each entry carries that browser's own
    /// private-window switch.
    /// </summary>
    public static IReadOnlyList<PrivateBrowserCandidate> GetCandidates() =>
    [
        new("Google Chrome", "chrome.exe", "--incognito"),
        new("Microsoft Edge", "msedge.exe", "--inprivate"),
        new("Brave", "brave.exe", "--incognito"),
        new("Firefox", "firefox.exe", "-private-window"),
    ];
}

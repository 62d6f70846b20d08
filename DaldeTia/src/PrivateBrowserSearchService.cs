/*
 * Opens a Google search for the given text in a browser's private or incognito window, using the
 * first browser in PrivateBrowserCatalog's candidate list that is allowed to open one and can be
 * found and started. For each candidate, TryOpenGoogleSearch first checks the Group Policy
 * registry values, then resolves the executable path. It checks those first because the Firefox
 * policies.json lookup needs the resolved install directory. Paths are resolved from fixed install
 * folders first and from the App Paths registry keys second. Any failure to check or start a
 * browser skips that browser rather than ending the search.
 */
using System.Diagnostics;
using System.IO;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;
using Microsoft.Win32;

namespace DaldeTia;

internal sealed class PrivateBrowserSearchService
{
    public bool TryOpenGoogleSearch(string query, out string browserName)
    {
        // The out value must be assigned on every path, so it stays empty whenever false is
        // returned.
        browserName = string.Empty;
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        var searchUrl = "https://www.google.com/search?q=" + Uri.EscapeDataString(query.Trim());
        foreach (var candidate in PrivateBrowserCatalog.GetCandidates())
        {
            if (IsPrivateModeDisabledByPolicy(candidate))
            {
                continue;
            }

            var executable = ResolveExecutable(candidate);
            if (string.IsNullOrWhiteSpace(executable))
            {
                continue;
            }

            // Firefox can also be locked down by a policies.json file beside its executable. That
            // is why this check runs only after the path is known.
            if (IsFirefox(candidate) && IsFirefoxPrivateDisabledByPoliciesFile(executable))
            {
                continue;
            }

            try
            {
                // With UseShellExecute off, the resolved file itself is run. ArgumentList quotes
                // each argument separately, so a URL containing spaces or quotes stays one
                // argument.
                var startInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add(candidate.PrivateSwitch);
                // Firefox receives only the private switch and the URL. The other browsers are
                // also given "--new-window".
                if (!IsFirefox(candidate))
                {
                    startInfo.ArgumentList.Add("--new-window");
                }

                startInfo.ArgumentList.Add(searchUrl);
                Process.Start(startInfo);
                // Only a successful Process.Start reaches here, so browserName names the browser
                // that was actually launched.
                browserName = candidate.DisplayName;
                return true;
            }
            catch
            {
                // Try the next browser.
            }
        }

        return false;
    }

    /// <summary>
    /// Returns <c>true</c> when the browser explicitly disables private-window / incognito mode via
    /// its official Group-Policy registry keys. Returns <c>false</c> when the browser is allowed to
    /// open private windows (any other value, missing key, or missing value).
    /// Only officially documented value key names per browser family are checked.
    /// </summary>
    internal static bool IsPrivateModeDisabledByPolicy(PrivateBrowserCandidate candidate)
    {
        // Group Policy keys:
        //   Chrome  / Chromium : SOFTWARE\Policies\Google\Chrome              → IncognitoModeAvailability
        //   Brave              : SOFTWARE\Policies\BraveSoftware\Brave         → IncognitoModeAvailability (same key name as Chrome)
        //   Microsoft Edge     : SOFTWARE\Policies\Microsoft\Edge              → InPrivateModeAvailability
        //   Firefox            : SOFTWARE\Policies\Mozilla\Firefox             → DisablePrivateBrowsing
        string? policyRoot;
        // The three tuple parts are filled together by the switch below; an unknown executable
        // name yields nulls and a predicate that is never true.
        string? policyValueName;
        Func<int, bool> isDisabledValue;

        // The catalog name is lower-cased so that the switch matches names like "Chrome.exe" as
        // well.
        var exe = candidate.ExecutableName.ToLowerInvariant();
        (policyRoot, policyValueName, isDisabledValue) = exe switch
        {
            "chrome.exe"  => ("SOFTWARE\\Policies\\Google\\Chrome",          "IncognitoModeAvailability", v => v == 1),
            "brave.exe"   => ("SOFTWARE\\Policies\\BraveSoftware\\Brave",    "IncognitoModeAvailability", v => v == 1),
            "msedge.exe"  => ("SOFTWARE\\Policies\\Microsoft\\Edge",         "InPrivateModeAvailability", v => v == 1),
            "firefox.exe" => ("SOFTWARE\\Policies\\Mozilla\\Firefox",        "DisablePrivateBrowsing",    v => v != 0),
            _             => ((string?)null, (string?)null, (Func<int, bool>)(_ => false))
        };

        // Browsers outside the four known names are never treated as policy-blocked.
        if (policyRoot is null)
        {
            return false;
        }

        // Machine policy is checked before user policy, and the 64-bit view before the 32-bit one.
        // The first value that means disabled returns true, and a value that allows private mode
        // does not stop later views from being checked. For Chrome, Brave and Edge only 1 counts
        // as disabled, so 0 or 2 pass; for Firefox any non-zero value does.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var subKey = baseKey.OpenSubKey(policyRoot);
                    var value = subKey?.GetValue(policyValueName);
                    // A string value such as "1" is converted as well. A non-numeric value makes
                    // Convert.ToInt32 throw, and that view is then skipped by the catch.
                    if (value is not null && isDisabledValue(Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture)))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Ignore unavailable keys or locked registry views.
                }
            }
        }

        return false;
    }

    private static bool IsFirefox(PrivateBrowserCandidate candidate)
    {
        return string.Equals(candidate.ExecutableName, "firefox.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns <c>true</c> if a <c>policies.json</c> file in Firefox's install directory
    /// explicitly sets <c>DisablePrivateBrowsing</c> to <c>true</c>.
    /// </summary>
    internal static bool IsFirefoxPrivateDisabledByPoliciesFile(string firefoxExecutable)
    {
        // Assigned inside the first try but used by the second, so it is declared out here.
        string policiesPath;
        try
        {
            var firefoxDir = Path.GetDirectoryName(firefoxExecutable) ?? string.Empty;
            // For "C:\Program Files\Mozilla Firefox\firefox.exe" this is "C:\Program Files\Mozilla
            // Firefox\distribution\policies.json". A missing file means no restriction.
            policiesPath = Path.Combine(firefoxDir, "distribution", "policies.json");
            if (!File.Exists(policiesPath))
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }

        try
        {
            // The options accept trailing commas and skip comments, so such hand-edited files
            // still parse instead of being treated as corrupt.
            using var doc = System.Text.Json.JsonDocument.Parse(
                File.ReadAllText(policiesPath),
                new System.Text.Json.JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip
                });

            return ReadDisablePrivateBrowsingPolicy(doc.RootElement);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Conservatively treat unreadable/corrupt policy files as disabled to avoid false positives.
            return true;
        }
    }

    /// <summary>
    /// Returns the first candidate path that exists on disk. If none exists it falls back to App
    /// Paths, and returns null if both fail.
    /// </summary>
    private static string? ResolveExecutable(PrivateBrowserCandidate candidate)
    {
        foreach (var path in GetKnownPaths(candidate.ExecutableName))
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                return path;
            }
        }

        return FindInAppPathsRegistry(candidate.ExecutableName);
    }

    private static IEnumerable<string> GetKnownPaths(string executableName)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (string.Equals(executableName, "chrome.exe", StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe");
            yield return Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe");
            yield return Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe");
        }
        else if (string.Equals(executableName, "brave.exe", StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.Combine(programFiles, "BraveSoftware", "Brave-Browser", "Application", "brave.exe");
            yield return Path.Combine(programFilesX86, "BraveSoftware", "Brave-Browser", "Application", "brave.exe");
            yield return Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "Application", "brave.exe");
        }
        else if (string.Equals(executableName, "firefox.exe", StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.Combine(programFiles, "Mozilla Firefox", "firefox.exe");
            yield return Path.Combine(programFilesX86, "Mozilla Firefox", "firefox.exe");
            yield return Path.Combine(localAppData, "Mozilla Firefox", "firefox.exe");
        }
        else if (string.Equals(executableName, "msedge.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike the other browsers, Edge lists the 32-bit Program Files folder first.
            yield return Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe");
            yield return Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe");
            yield return Path.Combine(localAppData, "Microsoft", "Edge", "Application", "msedge.exe");
        }
    }

    /// <summary>
    /// The per-user registration is checked before the machine-wide one. Within each hive the
    /// 64-bit view is checked before the 32-bit view.
    /// </summary>
    private static string? FindInAppPathsRegistry(string executableName)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var subKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + executableName);
                    // GetValue(null) reads the key's default value, which holds the full
                    // executable path. A registered path is used only if that file still exists.
                    var path = subKey?.GetValue(null) as string;
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        return path;
                    }
                }
                catch
                {
                    // Ignore unavailable keys or locked registry views.
                }
            }
        }

        return null;
    }

    internal static bool ReadDisablePrivateBrowsingPolicy(System.Text.Json.JsonElement root)
    {
        // A root that is an array, string or other non-object means the policy is not set.
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return false;
        }

        foreach (var rootProp in root.EnumerateObject())
        {
            // Property names are matched case-insensitively. If several "policies" objects exist,
            // each is searched until one contains the key.
            if (!rootProp.Name.Equals("policies", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (rootProp.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }

            foreach (var policyProp in rootProp.Value.EnumerateObject())
            {
                if (!policyProp.Name.Equals("DisablePrivateBrowsing", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first matching DisablePrivateBrowsing entry decides the result. A whole
                // number is true when non-zero, so 1 gives true and 0 gives false. The JSON
                // literal true gives true, while false, a string such as "true", or a number like
                // 1.5 that TryGetInt32 rejects all give false.
                return policyProp.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.Number when policyProp.Value.TryGetInt32(out var numericValue) => numericValue != 0,
                    System.Text.Json.JsonValueKind.True => true,
                    _ => false
                };
            }
        }

        return false;
    }
}

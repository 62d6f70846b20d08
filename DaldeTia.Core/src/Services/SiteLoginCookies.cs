using System.Security.Cryptography;
using System.Text;

namespace DaldeTia.Core.Services;

/// <summary>
/// The cookies saved by the in-app login window: Netscape cookie text protected
/// with DPAPI (current user), decrypted only into a short-lived copy for yt-dlp.
/// </summary>
public static class SiteLoginCookies
{
    /// <summary>
    /// The first line Netscape-format cookie readers expect. ReadCookieLines drops it as a comment.
    /// </summary>
    private const string Header = "# Netscape HTTP Cookie File";
    /// <summary>
    /// HttpOnly cookies carry this prefix on their domain field, so these lines are real cookies
    /// even though they start with '#'.
    /// </summary>
    private const string HttpOnlyPrefix = "#HttpOnly_";

    public static string FilePath(AppPaths paths) => Path.Combine(paths.LocalDataDirectory, "site-login-cookies.bin");

    /// <summary>The sites (e.g. facebook.com) that have saved cookies; empty when the file is missing or unreadable.</summary>
    public static IReadOnlyList<string> SignedInSites(string file)
    {
        try
        {
            // Each site is listed once, case-insensitively, and the list is sorted.
            return File.Exists(file)
                ? ReadCookieLines(file).Select(SiteOf).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                   or PlatformNotSupportedException)
        {
            return [];
        }
    }

    /// <summary>Protects the plain-text cookie file an older version left behind, then deletes it.</summary>
    public static void MigrateLegacy(AppPaths paths)
    {
        var legacy = Path.Combine(paths.LocalDataDirectory, "site-login-cookies.txt");
        if (!File.Exists(legacy)) return;
        // An existing protected file wins. The legacy text is then deleted without being merged.
        if (!File.Exists(FilePath(paths))) WriteProtected(FilePath(paths), File.ReadAllText(legacy));
        File.Delete(legacy);
    }

    /// <summary>Replaces one site's saved cookies (e.g. "facebook.com") and keeps the other sites'.</summary>
    public static void SaveSite(
        string file, string site,
        IEnumerable<(string Domain, string Path, bool Secure, long ExpiresUnix, string Name, string Value)> cookies)
    {
        var kept = File.Exists(file) ? ReadCookieLines(file).Where(line => !SiteOf(line).Equals(site, StringComparison.OrdinalIgnoreCase)) : [];
        // Netscape fields, tab-separated: domain, a subdomain flag (TRUE when the domain starts
        // with '.'), path, secure, Unix expiry, name, value.
        var added = cookies.Select(c =>
            $"{c.Domain}\t{(c.Domain.StartsWith('.') ? "TRUE" : "FALSE")}\t{c.Path}\t{(c.Secure ? "TRUE" : "FALSE")}\t{c.ExpiresUnix}\t{c.Name}\t{c.Value}");
        // The header is written again on every save, and the text always ends with a newline.
        WriteProtected(file, string.Join("\n", [Header, .. kept, .. added]) + "\n");
    }

    /// <summary>Writes a decrypted copy of the protected cookie file for one yt-dlp run.</summary>
    public static TemporaryCookieFile CreateTemporaryFile(string file)
    {
        // A random name for each run, so concurrent attempts never share or delete each other's
        // copy.
        var path = Path.Combine(Path.GetTempPath(), "daldetia-cookies-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllBytes(path, ReadProtected(file));
        return new TemporaryCookieFile(path);
    }

    private static List<string> ReadCookieLines(string file) =>
        Encoding.UTF8.GetString(ReadProtected(file))
            .Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Length > 0 && (!line.StartsWith('#') || line.StartsWith(HttpOnlyPrefix, StringComparison.Ordinal)))
            .ToList();

    /// <summary>The site of a cookie line: the last two labels of its domain.</summary>
    private static string SiteOf(string line)
    {
        var domain = line.Split('\t')[0];
        if (domain.StartsWith(HttpOnlyPrefix, StringComparison.Ordinal)) domain = domain[HttpOnlyPrefix.Length..];
        // For example "#HttpOnly_.m.facebook.com" gives "facebook.com".
        return string.Join('.', domain.Trim('.').Split('.').TakeLast(2));
    }

    /// <summary>
    /// Only the same Windows user account can decrypt. No extra entropy is used, so Protect and
    /// Unprotect must both pass null.
    /// </summary>
    private static byte[] ReadProtected(string file) =>
        ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);

    private static void WriteProtected(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
    }
}

/// <summary>A decrypted cookie copy; disposing deletes it.</summary>
public sealed class TemporaryCookieFile(string path) : IDisposable
{
    public string Path { get; } = path;

    public void Dispose()
    {
        // Delete failures are swallowed so that disposing in a finally block never replaces the
        // attempt's own outcome.
        try { File.Delete(Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

using System.Security.Cryptography;

namespace DaldeTia.Core.Services;

/// <summary>
/// The cookies saved by the in-app login window: Netscape cookie text protected
/// with DPAPI (current user), decrypted only into a short-lived copy for yt-dlp.
/// </summary>
public static class SiteLoginCookies
{
    /// <summary>Writes a decrypted copy of the protected cookie file for one yt-dlp run.</summary>
    public static TemporaryCookieFile CreateTemporaryFile(string file)
    {
        var text = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
        var path = Path.Combine(Path.GetTempPath(), "daldetia-cookies-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllBytes(path, text);
        return new TemporaryCookieFile(path);
    }
}

/// <summary>A decrypted cookie copy; disposing deletes it.</summary>
public sealed class TemporaryCookieFile(string path) : IDisposable
{
    public string Path { get; } = path;

    public void Dispose()
    {
        try { File.Delete(Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

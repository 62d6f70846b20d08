namespace DaldeTia.Core.Services;

public static class InputValidator
{
    /// <summary>Accepts an absolute http/https link with a host; a bare "host/path" gets https://.</summary>
    public static bool TryNormalizeHttpUrl(string input, out Uri uri)
    {
        uri = null!;
        var text = input?.Trim() ?? string.Empty;
        // Whitespace inside the text rejects the input; it is not encoded.
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return false;
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0 || text.IndexOfAny(['/', '?', '#']) < schemeEnd) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("http" or "https")
            || string.IsNullOrEmpty(parsed.Host))
        {
            return false;
        }

        uri = parsed;
        return true;
    }
}

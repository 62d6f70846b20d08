namespace DaldeTia.Core.Services;

/// <summary>Technical details the user may copy: every line with its credentials masked.</summary>
public static class DiagnosticSanitizer
{
    public static string Sanitize(IEnumerable<string> lines) =>
        string.Join(Environment.NewLine, lines.Select(LogLineParsers.RedactCredentials));
}

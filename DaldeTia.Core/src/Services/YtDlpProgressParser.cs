/*
 * Turns the SELVEZO_PROGRESS lines requested by YtDlpArgumentBuilder into a DownloadProgress,
 * returning false for any other line or one with fewer than five fields.
 */
using System.Globalization;
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public sealed class YtDlpProgressParser
{
    private const string Prefix = "SELVEZO_PROGRESS:";

    /// <summary>
    /// Reads "SELVEZO_PROGRESS:downloaded|total|estimate|speed|eta"; "NA" fields are null.
    /// </summary>
    public bool TryParseProgressLine(string line, out DownloadProgress progress)
    {
        progress = null!;
        if (!line.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var fields = line[Prefix.Length..].Split('|');
        if (fields.Length < 5) return false;

        var downloaded = Read(fields[0]);
        // The exact total wins; the estimate is used only when the total is NA or unparsable.
        var total = Read(fields[1]) ?? Read(fields[2]);
        var eta = Read(fields[4]);
        // A percentage needs both counts and a positive total, and is capped at 100: 50 of 200
        // bytes gives 25, while an estimate below the bytes done gives 100.
        double? percent = downloaded is { } done && total is > 0 ? Math.Min(100, done * 100 / total.Value) : null;
        progress = new DownloadProgress(
            percent,
            (long?)downloaded,
            (long?)total,
            Read(fields[3]),
            eta is { } seconds ? TimeSpan.FromSeconds(seconds) : null);
        return true;
    }

    private static double? Read(string field) =>
        double.TryParse(field.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
}

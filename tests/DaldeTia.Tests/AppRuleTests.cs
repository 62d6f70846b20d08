/*
 * Checks two app rules that need no WPF. The first is how a HistoryRow reports its file and
 * location for a download whose file is present, missing, or never written. The second is how a
 * policies.json file in the distribution folder beside a Firefox executable decides whether
 * private windows are turned off. Each case builds its own files in a fresh temp folder.
 */
using DaldeTia.Core.Models;

namespace DaldeTia.Tests;

/// <summary>The app's own rules that run without WPF: history rows and the Firefox private-mode policy.</summary>
public sealed class AppRuleTests
{
    [Fact]
    public void HistoryRowMarksAFileThatIsGone()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var present = Path.Combine(folder, "present.mp4");
        File.WriteAllText(present, "");
        var entry = new HistoryEntry("https://a", "A", folder, OutputKind.Mp4, DateTimeOffset.Now, true, present);

        var kept = new HistoryRow(entry);
        // This is the same entry pointing at a file that was never created. The row must be marked
        // missing, and its location must carry the not-found text.
        var gone = new HistoryRow(entry with { OutputFilePath = Path.Combine(folder, "gone.mp4") });
        // A failed entry with no output file does not count as missing. Its location falls back to
        // the destination folder.
        var failed = new HistoryRow(entry with { OutputFilePath = null, Success = false });

        Assert.False(kept.IsMissing);
        Assert.True(gone.IsMissing);
        Assert.Contains("Không tìm thấy file", gone.Location);
        Assert.False(failed.IsMissing);
        Assert.Equal(folder, failed.Location);
    }

    /// <summary>
    /// The cases show four things. With no file, private windows stay on. Comments and trailing
    /// commas are accepted. A value of 0 does not disable private windows. A file that cannot be
    /// parsed counts as disabled.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("{ \"policies\": { \"DisablePrivateBrowsing\": true } }", true)]
    [InlineData("{ \"policies\": { \"DisablePrivateBrowsing\": 0, }, // comment\n }", false)]
    [InlineData("{ \"policies\": ", true)]
    public void FirefoxPoliciesFileCanDisablePrivateWindows(string? policies, bool disabled)
    {
        var firefox = Path.Combine(Directory.CreateTempSubdirectory().FullName, "firefox.exe");
        if (policies is not null)
        {
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(firefox)!, "distribution"));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(firefox)!, "distribution", "policies.json"), policies);
        }

        Assert.Equal(disabled, PrivateBrowserSearchService.IsFirefoxPrivateDisabledByPoliciesFile(firefox));
    }
}

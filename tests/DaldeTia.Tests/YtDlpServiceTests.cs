using DaldeTia.Core.Models;
using DaldeTia.Core.Services;

namespace DaldeTia.Tests;

/// <summary>The analyze and download jobs through YtDlpService, ExternalProcessRunner and Debian's yt-dlp.</summary>
[Collection("engines")]
public sealed class YtDlpServiceTests(EngineFixture engines)
{
    [Fact]
    public async Task AnalyzeReadsTheTitleAndDurationOfTheServedPage()
    {
        var service = new YtDlpService(new ExternalProcessRunner(), engines.Paths());

        var analysis = await service.AnalyzeAsync(engines.Url("page.html"));

        Assert.Equal("Test Clip", analysis.Title);
        Assert.Equal(TimeSpan.FromSeconds(3), analysis.Duration);
    }

    [Fact]
    public async Task AnalyzeRejectsTextThatIsNotALink()
    {
        var service = new YtDlpService(new ExternalProcessRunner(), engines.Paths());

        var error = await Assert.ThrowsAsync<DownloaderException>(() => service.AnalyzeAsync("not a link"));

        Assert.Equal(AppErrorCategory.InvalidLink, error.Category);
    }
}

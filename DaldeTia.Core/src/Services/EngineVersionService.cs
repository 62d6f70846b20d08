using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>Which engines are present and the version each one reports.</summary>
public sealed class EngineVersionService
{
    private readonly IExternalProcessRunner _runner;
    private readonly EnginePaths _paths;

    public EngineVersionService(IExternalProcessRunner runner, EnginePaths paths)
    {
        _runner = runner;
        _paths = paths;
    }

    public async Task<EngineVersionInfo> GetVersionsAsync(CancellationToken cancellationToken = default) => new(
        File.Exists(_paths.YtDlp),
        await ReadFirstLineAsync(_paths.YtDlp, "--version", cancellationToken).ConfigureAwait(false),
        File.Exists(_paths.Ffmpeg),
        await ReadFirstLineAsync(_paths.Ffmpeg, "-version", cancellationToken).ConfigureAwait(false),
        File.Exists(_paths.Ffprobe),
        await ReadFirstLineAsync(_paths.Ffprobe, "-version", cancellationToken).ConfigureAwait(false));

    private async Task<string?> ReadFirstLineAsync(string executable, string argument, CancellationToken cancellationToken)
    {
        if (!File.Exists(executable)) return null;
        var result = await _runner.RunAsync(executable, [argument], cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ExitCode == 0
            ? result.StandardOutput.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim()
            : null;
    }
}

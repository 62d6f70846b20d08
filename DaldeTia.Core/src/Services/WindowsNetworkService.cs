/*
 * Runs the system's ipconfig /flushdns through the injected process runner and turns the exit code
 * into a success flag plus a Vietnamese message.
 */
namespace DaldeTia.Core.Services;

public sealed class WindowsNetworkService
{
    private readonly IExternalProcessRunner _runner;

    public WindowsNetworkService(IExternalProcessRunner runner)
    {
        _runner = runner;
    }

    public async Task<(bool Success, string Message)> FlushDnsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _runner.RunAsync(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), ["/flushdns"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // On a non-zero exit, the non-blank stdout lines, then stderr lines, go through
        // DiagnosticSanitizer before being joined onto the message.
        return result.ExitCode == 0
            ? (true, "Đã flush DNS.")
            : (false, "Flush DNS thất bại: " + DiagnosticSanitizer.Sanitize(
                result.StandardOutput.Concat(result.StandardError).Where(line => !string.IsNullOrWhiteSpace(line))));
    }
}

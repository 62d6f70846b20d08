/*
 * Abstracts running an external program asynchronously and returning its result.
 */
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public interface IExternalProcessRunner
{
    /// <summary>
    /// Optional callbacks receive stdout and stderr text, and the token allows cancellation.
    /// </summary>
    Task<ProcessRunResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        Action<string>? onStdout = null,
        Action<string>? onStderr = null,
        CancellationToken cancellationToken = default);
}

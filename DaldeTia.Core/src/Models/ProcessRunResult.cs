/*
 * Immutable result pairing an exit code with standard output and error string lists.
 */
namespace DaldeTia.Core.Models;

public sealed record ProcessRunResult(int ExitCode, IReadOnlyList<string> StandardOutput, IReadOnlyList<string> StandardError);

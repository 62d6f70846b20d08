/*
 * Holds each tool's presence and version, plus whether auto-update is on and when a check last
 * ran, unset by default.
 */
namespace DaldeTia.Core.Models;

public sealed record EngineVersionInfo(
    bool YtDlpPresent,
    string? YtDlpVersion,
    bool FfmpegPresent,
    string? FfmpegVersion,
    bool FfprobePresent,
    string? FfprobeVersion);

public sealed record EngineUpdateState(
    bool AutoUpdateEnabled = true,
    DateTimeOffset? LastCheckUtc = null);

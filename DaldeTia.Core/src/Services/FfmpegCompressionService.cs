using System.Globalization;
using System.Text.Json;
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public sealed record HevcCompressionOutcome(bool Success, bool Replaced, bool AlreadyHevc, string? Details);

/// <summary>
/// Re-encodes a finished video to H.265 beside the original and swaps it in only
/// when smaller, through a backup that <see cref="TryRecoverBackup"/> can put back.
/// </summary>
public sealed class FfmpegCompressionService
{
    public const string Stage = "compress-hevc";
    private const string BackupSuffix = ".selvezo-original";
    private static readonly string[] HardwareEncoders = ["hevc_nvenc", "hevc_qsv", "hevc_amf"];

    private readonly IExternalProcessRunner _runner;
    private readonly EnginePaths _paths;

    public FfmpegCompressionService(IExternalProcessRunner runner, EnginePaths paths)
    {
        _runner = runner;
        _paths = paths;
    }

    public async Task<HevcCompressionOutcome> CompressHevcAsync(
        string file, CompressionMode mode, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var probe = await _runner.RunAsync(_paths.Ffprobe,
            ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=codec_name:format=duration", "-of", "json", file],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (probe.ExitCode != 0)
        {
            return new(false, false, false, "Không đọc được video để nén H.265: " + DiagnosticSanitizer.Sanitize(probe.StandardError));
        }

        using var info = JsonDocument.Parse(string.Join('\n', probe.StandardOutput));
        var codec = info.RootElement.TryGetProperty("streams", out var streams) && streams.GetArrayLength() > 0
            && streams[0].TryGetProperty("codec_name", out var name) ? name.GetString() : null;
        if (codec is null) return new(true, false, false, null);
        if (codec == "hevc") return new(true, false, true, null);
        var seconds = info.RootElement.TryGetProperty("format", out var format)
            && format.TryGetProperty("duration", out var duration)
            && double.TryParse(duration.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value : 0;

        var encoders = mode switch
        {
            CompressionMode.HevcCpu => ["libx265"],
            CompressionMode.HevcGpu => HardwareEncoders,
            _ => [.. HardwareEncoders, "libx265"],
        };
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!,
            Path.GetFileNameWithoutExtension(file) + ".hevc-tmp" + Path.GetExtension(file));
        var failures = new List<string>();
        try
        {
            foreach (var encoder in encoders)
            {
                progress?.Report(new DownloadProgress(0, null, null, null, null, Stage));
                var result = await _runner.RunAsync(_paths.Ffmpeg,
                    ["-hide_banner", "-nostdin", "-y", "-v", "error", "-i", file, "-map", "0:v:0", "-map", "0:a?",
                        "-c:v", encoder, .. QualityArguments(encoder), "-c:a", "copy", "-tag:v", "hvc1",
                        "-progress", "pipe:1", "-nostats", temporary],
                    onStdout: line =>
                    {
                        if (seconds > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                            && long.TryParse(line.AsSpan(12), out var micros) && micros >= 0)
                        {
                            progress?.Report(new DownloadProgress(
                                Math.Min(100, micros / 10_000d / seconds), null, null, null, null, Stage));
                        }
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                if (result.ExitCode != 0 || !File.Exists(temporary))
                {
                    failures.Add(encoder + ": " + DiagnosticSanitizer.Sanitize(result.StandardError.TakeLast(3)));
                    continue;
                }

                if (new FileInfo(temporary).Length >= new FileInfo(file).Length) return new(true, false, false, null);

                var backup = file + BackupSuffix;
                File.Move(file, backup, overwrite: true);
                File.Move(temporary, file);
                File.Delete(backup);
                return new(true, true, false, null);
            }
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }

        return new(false, false, false, "Không nén H.265 được:" + Environment.NewLine + string.Join(Environment.NewLine, failures));
    }

    /// <summary>Puts the original back when a crash left only its backup; true when the file exists.</summary>
    public static bool TryRecoverBackup(string file)
    {
        var backup = file + BackupSuffix;
        if (!File.Exists(file) && File.Exists(backup)) File.Move(backup, file);
        return File.Exists(file);
    }

    private static string[] QualityArguments(string encoder) => encoder switch
    {
        "libx265" => ["-crf", "28", "-preset", "medium"],
        "hevc_nvenc" => ["-cq", "28"],
        "hevc_qsv" => ["-global_quality", "28"],
        _ => ["-rc", "cqp", "-qp_i", "28", "-qp_p", "28"],
    };
}

using System.IO.Compression;

namespace DaldeTia.Core.Services;

public sealed record FfmpegRelease(string Version, long? SizeBytes);

public sealed record FfmpegDownloadProgress(long ReceivedBytes, long? TotalBytes);

public sealed record FfmpegInstallResult(bool Success, string Message, string? Directory);

/// <summary>
/// Installs gyan.dev's FFmpeg essentials build: the zip is downloaded beside the
/// install folder, unpacked into a staging folder, and only a complete set of
/// files is moved in.
/// </summary>
public sealed class FfmpegInstaller
{
    private const string ArchiveName = "ffmpeg-release-essentials.zip";

    // Zip entry (by the end of its path) → installed file name.
    private static readonly (string Entry, string File)[] ArchiveFiles =
    [
        ("/bin/ffmpeg.exe", "ffmpeg.exe"),
        ("/bin/ffprobe.exe", "ffprobe.exe"),
        ("/LICENSE", "ffmpeg-LICENSE.txt"),
        ("/README.txt", "ffmpeg-README.txt"),
    ];

    private readonly HttpClient _http;

    public FfmpegInstaller(HttpClient http, string installDirectory)
    {
        _http = http;
        InstallDirectory = installDirectory;
    }

    public string InstallDirectory { get; }

    public static HttpClient CreateHttpClient() => new() { BaseAddress = new Uri("https://www.gyan.dev/ffmpeg/builds/") };

    public static string DefaultInstallDirectory() => Path.Combine(new AppPaths().LocalDataDirectory, "ffmpeg");

    public static bool IsComplete(string directory) =>
        File.Exists(Path.Combine(directory, "ffmpeg.exe")) && File.Exists(Path.Combine(directory, "ffprobe.exe"));

    /// <summary>The folder of a picked ffmpeg.exe that has ffprobe.exe beside it; else null and the problem.</summary>
    public static string? ValidateExisting(string ffmpegExecutable, out string? problem)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(ffmpegExecutable))!;
        problem = !File.Exists(ffmpegExecutable)
            || !string.Equals(Path.GetFileName(ffmpegExecutable), "ffmpeg.exe", StringComparison.OrdinalIgnoreCase)
                ? "Hãy chọn đúng tệp ffmpeg.exe."
                : !File.Exists(Path.Combine(directory, "ffprobe.exe"))
                    ? "Không thấy ffprobe.exe bên cạnh ffmpeg.exe. Hãy chọn thư mục FFmpeg có đủ cả hai tệp."
                    : null;
        return problem is null ? directory : null;
    }

    public async Task<FfmpegRelease> GetLatestReleaseAsync(CancellationToken cancellationToken)
    {
        var version = (await _http.GetStringAsync("release-version", cancellationToken).ConfigureAwait(false)).Trim();
        if (version.Length == 0) throw new InvalidDataException("gyan.dev không trả về số phiên bản FFmpeg.");

        using var head = new HttpRequestMessage(HttpMethod.Head, ArchiveName);
        using var response = await _http.SendAsync(head, cancellationToken).ConfigureAwait(false);
        return new FfmpegRelease(version, response.IsSuccessStatusCode ? response.Content.Headers.ContentLength : null);
    }

    public async Task<FfmpegInstallResult> InstallAsync(
        FfmpegRelease release, IProgress<FfmpegDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(InstallDirectory))!;
        Directory.CreateDirectory(parent);
        var staging = Path.Combine(parent, "ffmpeg-download-" + Guid.NewGuid().ToString("N"));
        var archive = staging + ".zip";
        try
        {
            await DownloadAsync(archive, progress, cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(staging);
            using (var zip = ZipFile.OpenRead(archive))
            {
                foreach (var (suffix, file) in ArchiveFiles)
                {
                    var entry = zip.Entries.FirstOrDefault(e =>
                        ("/" + e.FullName.Replace('\\', '/')).EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
                    if (entry is null) return new(false, "Gói FFmpeg tải về thiếu " + suffix.TrimStart('/') + ".", null);
                    cancellationToken.ThrowIfCancellationRequested();
                    entry.ExtractToFile(Path.Combine(staging, file));
                }
            }

            await File.WriteAllTextAsync(Path.Combine(staging, "ffmpeg-source.txt"),
                $"FFmpeg {release.Version} (essentials build, GPLv3)\nTải từ: {new Uri(_http.BaseAddress!, ArchiveName)}\n"
                + "Mã nguồn: https://ffmpeg.org/download.html\n", cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(InstallDirectory);
            foreach (var file in Directory.GetFiles(staging))
            {
                File.Move(file, Path.Combine(InstallDirectory, Path.GetFileName(file)), overwrite: true);
            }

            return new(true, "Đã cài FFmpeg " + release.Version + ".", InstallDirectory);
        }
        catch (InvalidDataException)
        {
            return new(false, "Tệp FFmpeg tải về bị hỏng. Hãy thử tải lại.", null);
        }
        finally
        {
            try
            {
                File.Delete(archive);
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private async Task DownloadAsync(string archive, IProgress<FfmpegDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(ArchiveName, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = File.Create(archive);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            progress?.Report(new FfmpegDownloadProgress(received, total));
        }
    }
}

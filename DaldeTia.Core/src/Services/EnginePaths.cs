namespace DaldeTia.Core.Services;

/// <summary>Where the engines live: yt-dlp (and Deno) in the engine folder, FFmpeg in its own folder.</summary>
public sealed class EnginePaths
{
    public EnginePaths(string engineDirectory, string ffmpegDirectory)
    {
        EngineDirectory = engineDirectory;
        FfmpegDirectory = ffmpegDirectory;
    }

    public string EngineDirectory { get; }
    public string YtDlp => Path.Combine(EngineDirectory, "yt-dlp.exe");
    public string Deno => Path.Combine(EngineDirectory, "deno.exe");
    public string? DenoIfPresent => File.Exists(Deno) ? Deno : null;

    public string FfmpegDirectory { get; set; }
    public string Ffmpeg => Path.Combine(FfmpegDirectory, "ffmpeg.exe");
    public string Ffprobe => Path.Combine(FfmpegDirectory, "ffprobe.exe");
    public bool FfmpegAvailable => FfmpegInstaller.IsComplete(FfmpegDirectory);
}

/*
 * Shared xUnit collection fixture that builds a temporary engine layout linked to the yt-dlp,
 * ffmpeg and ffprobe found on PATH. It makes short test clips with ffmpeg and serves them from an
 * HttpListener on a loopback port. Tests register more responses with Serve, get EnginePaths with
 * or without the ffmpeg folder, and take fresh subfolders from NewDirectory. Requests are answered
 * from the in-memory files table, and fixed paths give a 403 reply or a response that never comes.
 * Dispose stops the listener and deletes the temp root.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DaldeTia.Core.Services;

namespace DaldeTia.Tests;

/// <summary>
/// A temporary engine folder whose yt-dlp.exe, ffmpeg.exe and ffprobe.exe point at
/// Debian's programs, clips made by ffmpeg, and a loopback HTTP server serving them.
/// </summary>
public sealed class EngineFixture : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Maps a path without its leading slash to the response body and content type. Serve can add
    /// entries after the listener has started.
    /// </summary>
    private readonly Dictionary<string, (byte[] Body, string Type)> files = new();

    public EngineFixture()
    {
        Root = Directory.CreateTempSubdirectory("daldetia-tests-").FullName;
        EngineDirectory = Directory.CreateDirectory(Path.Combine(Root, "engines")).FullName;
        FfmpegDirectory = Directory.CreateDirectory(Path.Combine(Root, "ffmpeg")).FullName;
        // Each engine entry is a symbolic link to the program on PATH, named with the .exe suffix
        // the app expects.
        File.CreateSymbolicLink(Path.Combine(EngineDirectory, "yt-dlp.exe"), Which("yt-dlp"));
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            // yt-dlp looks for the bare names inside --ffmpeg-location, the app for the .exe ones.
            File.CreateSymbolicLink(Path.Combine(FfmpegDirectory, tool + ".exe"), Which(tool));
            File.CreateSymbolicLink(Path.Combine(FfmpegDirectory, tool), Which(tool));
        }

        // Three seconds of a generated test pattern plus a sine tone, with AAC audio. -shortest
        // ends the clip with the shorter input.
        var video = "-f lavfi -i testsrc2=size=640x360:rate=25:duration=3 -f lavfi -i sine=duration=3 -shortest -c:a aac";
        // The H.264 clip uses a high 4M bitrate so that an H.265 re-encode can come out smaller.
        // The hvc1 tag on the second clip marks it as HEVC.
        Serve("clip.mp4", MakeClip("clip.mp4", video + " -c:v libx264 -b:v 4M"), "video/mp4");
        Serve("hevc.mp4", MakeClip("hevc.mp4", video + " -c:v libx265 -tag:v hvc1"), "video/mp4");
        Serve("tone.m4a", MakeClip("tone.m4a", "-f lavfi -i sine=duration=3 -c:a aac"), "audio/mp4");
        // The page carries VideoObject JSON-LD with a name, a three-second duration and a content
        // URL that points back at the clip.mp4 served here. The analyze test reads its title and
        // duration from this metadata.
        Serve("page.html", Encoding.UTF8.GetBytes(
            "<html><head><title>Clip page</title><script type=\"application/ld+json\">{\"@context\":\"https://schema.org\"," +
            "\"@type\":\"VideoObject\",\"name\":\"Test Clip\",\"duration\":\"PT3S\",\"contentUrl\":\"" + Url("clip.mp4") +
            "\"}</script></head><body></body></html>"), "text/html");
        Serve("empty.html", Encoding.UTF8.GetBytes("<html><body>nothing here</body></html>"), "text/html");

        listener.Prefixes.Add(Url(""));
        listener.Start();
        // The accept loop runs in the background and is not awaited.
        _ = ServeAsync();
    }

    public string Root { get; }
    public string EngineDirectory { get; }
    public string FfmpegDirectory { get; }
    /// <summary>
    /// Auto-property initializers run before the constructor body, so the port is already chosen
    /// when the constructor builds URLs.
    /// </summary>
    public int Port { get; } = FreePort();

    /// <summary>
    /// Without ffmpeg, the path points at a "no-ffmpeg" folder that is never created.
    /// </summary>
    public EnginePaths Paths(bool withFfmpeg = true) =>
        new(EngineDirectory, withFfmpeg ? FfmpegDirectory : Path.Combine(Root, "no-ffmpeg"));

    public string Url(string path) => $"http://127.0.0.1:{Port}/{path}";

    public string NewDirectory() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public void Serve(string path, byte[] body, string type) => files[path] = (body, type);

    public long FileLength(string path) => files[path].Body.Length;

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free port, which is then released.
    /// Tests also use this to get an address where nothing listens.
    /// </summary>
    public static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    /// <summary>
    /// Starts the tool and fails the calling test when it exits nonzero, naming the command in the
    /// message. It returns the trimmed standard output and reads and discards the error output.
    /// </summary>
    public static string Run(string tool, string arguments)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tool, arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + " " + arguments);
        return output.Trim();
    }

    public void Dispose()
    {
        listener.Close();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    private byte[] MakeClip(string name, string arguments)
    {
        var file = Path.Combine(Root, name);
        Run("ffmpeg", $"-v error -y {arguments} \"{file}\"");
        return File.ReadAllBytes(file);
    }

    /// <summary>
    /// Splits on ':' as a Unix PATH. First throws when no directory holds the tool, which stops the
    /// fixture from being built.
    /// </summary>
    private static string Which(string tool) =>
        Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(dir => Path.Combine(dir, tool)).First(File.Exists);

    private async Task ServeAsync()
    {
        // Each request is handled in its own task, so the stalling path does not block other
        // requests.
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        try
        {
            // Any path starting with "forbidden", such as forbidden.mp4, gets a 403 with no body.
            // "stall" waits forever and never answers. An unknown path gets a 404.
            if (path.StartsWith("forbidden", StringComparison.Ordinal)) context.Response.StatusCode = 403;
            else if (path == "stall") await Task.Delay(Timeout.Infinite);
            else if (!files.TryGetValue(path, out var file)) context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentType = file.Type;
                context.Response.ContentLength64 = file.Body.Length;
                // A HEAD request gets the headers and the length but no body.
                if (context.Request.HttpMethod != "HEAD") await context.Response.OutputStream.WriteAsync(file.Body);
            }

            // Closing sends the response. Errors from a client that has already gone away are
            // swallowed.
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { }
    }
}

/// <summary>
/// Test classes marked with the "engines" collection share one fixture instance.
/// </summary>
[CollectionDefinition("engines")]
public sealed class EngineCollection : ICollectionFixture<EngineFixture>;

using System.Text.Json;
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>
/// Runs yt-dlp to analyze a link or download it. A download walks the recovery attempts in order
/// and maps each failure to a category and a Vietnamese message.
/// </summary>
public sealed class YtDlpService
{
    // A run with zero parsed progress lines and zero FINAL files is almost
    // certainly stuck in DNS/connect/handshake. Two such attempts are enough to
    // show an offline message; normal failed downloads keep their existing path.
    public static readonly TimeSpan DefaultPreDownloadTimeout = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan DefaultStreamDiscoveryDelay = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// 200 MiB. A destination with less free space is refused before any attempt starts.
    /// </summary>
    public const long MinimumFreeBytes = 200L * 1024 * 1024;

    /// <summary>
    /// The first pre-download timeout moves on to the next attempt. From the second one on, a
    /// timeout alone ends the download.
    /// </summary>
    private const int MaxPreDownloadTimeouts = 2;
    /// <summary>
    /// With the default 15 s retry delay, the pauses before the three resumes are 15, 30 and 60 s.
    /// </summary>
    private const int MaxNetworkResumes = 3;
    /// <summary>
    /// A locked file is retried once, after a third of the retry delay (5 s by default).
    /// </summary>
    private const int MaxFileLockRetries = 1;

    // Serializes FFmpeg runs so two concurrent encodes can't thrash the CPU.
    private readonly SemaphoreSlim _compressionGate = new(1, 1);

    private readonly IExternalProcessRunner _runner;
    private readonly EnginePaths _paths;
    private readonly YtDlpArgumentBuilder _arguments;
    private readonly YtDlpJsonParser _jsonParser;
    private readonly YtDlpProgressParser _progressParser;
    private readonly TimeSpan _preDownloadTimeout;
    private readonly TimeSpan _streamDiscoveryDelay;
    private readonly TimeSpan _retryDelay;
    private readonly Func<CancellationToken, Task<bool>> _internetProbe;

    public YtDlpService(
        IExternalProcessRunner runner,
        EnginePaths paths,
        YtDlpArgumentBuilder? arguments = null,
        YtDlpJsonParser? jsonParser = null,
        YtDlpProgressParser? progressParser = null,
        TimeSpan? preDownloadTimeout = null,
        TimeSpan? streamDiscoveryDelay = null,
        TimeSpan? retryDelay = null,
        Func<CancellationToken, Task<bool>>? internetProbe = null)
    {
        _runner = runner;
        _paths = paths;
        _arguments = arguments ?? new YtDlpArgumentBuilder();
        _jsonParser = jsonParser ?? new YtDlpJsonParser();
        _progressParser = progressParser ?? new YtDlpProgressParser();
        _preDownloadTimeout = preDownloadTimeout ?? DefaultPreDownloadTimeout;
        _streamDiscoveryDelay = streamDiscoveryDelay ?? DefaultStreamDiscoveryDelay;
        _retryDelay = retryDelay ?? DefaultRetryDelay;
        _internetProbe = internetProbe ?? NetworkProbe.CanResolveReferenceHostAsync;
        // The timeout must be positive, because zero would cancel every run at once. The delays
        // may be zero, which makes pauses immediate.
        if (_preDownloadTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(preDownloadTimeout));
        if (_streamDiscoveryDelay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(streamDiscoveryDelay));
        if (_retryDelay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(retryDelay));
    }

    public async Task<MediaAnalysis> AnalyzeAsync(
        string url,
        BrowserSessionSource? browserSession = null,
        CancellationToken cancellationToken = default)
    {
        if (!InputValidator.TryNormalizeHttpUrl(url, out var uri))
        {
            throw new DownloaderException(
                AppErrorCategory.InvalidLink,
                ErrorCategorizer.ToVietnameseMessage(AppErrorCategory.InvalidLink));
        }

        EnsureYtDlp();
        var result = await _runner.RunAsync(
            _paths.YtDlp,
            _arguments.BuildAnalyzeArguments(uri.AbsoluteUri, browserSession, _paths.DenoIfPresent),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            throw CreateProcessException(result);
        }

        // Takes the last line starting with '{', so any other lines printed before the JSON are
        // ignored.
        var jsonLine = result.StandardOutput.LastOrDefault(line => line.TrimStart().StartsWith('{'));
        if (string.IsNullOrWhiteSpace(jsonLine))
        {
            throw new DownloaderException(
                AppErrorCategory.VideoNotFound,
                "Không nhận được thông tin video từ website.");
        }

        try
        {
            return _jsonParser.ParseAnalysis(jsonLine);
        }
        catch (JsonException ex)
        {
            throw new DownloaderException(
                AppErrorCategory.Unknown,
                "Không đọc được thông tin video.",
                ex.Message);
        }
    }

    public async Task<DownloadResult> DownloadAsync(
        DownloadRequest request,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike AnalyzeAsync, a missing engine here is returned as a failed result rather than
        // thrown.
        if (!File.Exists(_paths.YtDlp))
            return DownloadResult.Fail(AppErrorCategory.EngineMissing,
                ErrorCategorizer.ToVietnameseMessage(AppErrorCategory.EngineMissing));

        // Without FFmpeg, yt-dlp cannot merge separate video+audio streams; we then ask it
        // for a single combined file instead (see YtDlpArgumentBuilder.BuildFormatSelector).
        var ffmpegDir = _paths.FfmpegAvailable ? _paths.FfmpegDirectory : null;

        try
        {
            // Created first so that its drive and free space can be read. A failure here ends in
            // the catch blocks below.
            Directory.CreateDirectory(request.DestinationDirectory);
            var free = GetFreeBytes(request.DestinationDirectory);
            // When free space is unknown (null), the download is never blocked.
            if (free is { } freeBytes && freeBytes < MinimumFreeBytes)
            {
                return DownloadResult.Fail(AppErrorCategory.DiskFull,
                    $"Ổ đĩa lưu chỉ còn {freeBytes / (1024 * 1024)} MB trống. Hãy giải phóng dung lượng hoặc chọn thư mục khác.");
            }

            if (IsFatVolume(request.DestinationDirectory))
            {
                // A status-only report: every number is null and the last field tells the UI what
                // to show.
                progress?.Report(new DownloadProgress(null, null, null, null, null, "fat32-note"));
            }

            var attempts = Http403RecoveryPlanner.BuildAttempts(request);
            var accumulatedDiagnostics = new List<string>();
            // Two budgets run side by side and never share a counter: the time
            // window (preDownloadTimeouts) targets a website that authorises the
            // media URL but then stops answering it, while networkResumes allows
            // up to three gap-free resumes after transient dropped connections.
            var preDownloadTimeouts = 0;
            var networkResumes = 0;
            var fileLockRetries = 0;
            var resuming = false;
            // Set once any attempt of the current target produces progress or a
            // finished file. Lets a network drop after real progress resume the
            // download masking ordinary outages (yt-dlp resumes from the retained
            // partial piece) while an attempt that never progressed keeps the old
            // hard-stop behavior and the guided offline message.
            var attemptEverProgressed = false;
            AppErrorCategory? lastCategory = null;

            // Each pass runs one attempt. A resume or file-lock retry decrements index, so the
            // same attempt runs again.
            for (var index = 0; index < attempts.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var attempt = attempts[index];

                if (lastCategory is AppErrorCategory.AccessRequired or AppErrorCategory.RateLimited
                    && attempt.BrowserSession is null && attempt.UrlOverride is null && attempt.CookiesFile is null)
                {
                    // Once the site asks for verification or throttles, only an
                    // attempt that carries a browser session, cookies or a URL
                    // override can still help.
                    continue;
                }
                // A resume keeps the progress flag and skips the retry notice, because the same
                // attempt is continuing.
                if (!resuming)
                {
                    attemptEverProgressed = false;
                    if (index > 0)
                    {
                        progress?.Report(new DownloadProgress(null, null, null, null, null, "access-retry:" + attempt.Name));
                    }
                }
                resuming = false;

                var execution = await RunDownloadAttemptAsync(
                    request, attempt, ffmpegDir, progress, cancellationToken).ConfigureAwait(false);
                // OR-ed so that a resumed run with no new progress still counts the earlier
                // progress.
                attemptEverProgressed |= execution.SawProgress;
                if (execution.Result.ExitCode == 0)
                {
                    return await FinishSuccessfulDownloadAsync(
                        request, execution.FinalFiles, ffmpegDir is not null, progress, cancellationToken).ConfigureAwait(false);
                }

                // In playlist mode keep the items that did download when only some
                // failed. A run where every item failed has nothing to keep and
                // falls through to a genuine failure below.
                if (request.AllowPlaylist && !execution.TimedOutBeforeProgress && execution.FinalFiles.Count > 0)
                {
                    return await FinishPartialPlaylistAsync(
                        request, execution, ffmpegDir is not null, progress, cancellationToken).ConfigureAwait(false);
                }

                // Counted across all attempts of this download, not per attempt.
                if (execution.TimedOutBeforeProgress) preDownloadTimeouts++;

                // StandardError already holds the lines for this attempt, so read
                // them directly instead of counting on the bounded
                // accumulatedDiagnostics window.
                var errorLines = ErrorCategorizer.SelectErrorLines(execution.StandardError);
                var errorText = string.Join(Environment.NewLine, errorLines);
                // Internal SELVEZO_ status lines stay out of the technical details,
                // except the pre-download timeout marker.
                var rawDiagnostics = DiagnosticSanitizer.Sanitize(
                    execution.StandardError.Where(l => !l.StartsWith("SELVEZO_", StringComparison.Ordinal)
                        || l.StartsWith("SELVEZO_PRE_DOWNLOAD_TIMEOUT", StringComparison.Ordinal)));
                if (!string.IsNullOrWhiteSpace(rawDiagnostics))
                {
                    accumulatedDiagnostics.Add("[" + attempt.Name + "] " + rawDiagnostics);
                }

                var category = ErrorCategorizer.Categorize(errorText);
                // Running out of space on a FAT volume that still has more than the minimum free
                // means one file hit the filesystem's size limit.
                if (category == AppErrorCategory.DiskFull && IsFatVolume(request.DestinationDirectory)
                    && GetFreeBytes(request.DestinationDirectory) is { } freeBytesAfterFailure
                    && freeBytesAfterFailure > MinimumFreeBytes)
                {
                    category = AppErrorCategory.FileTooLargeForFilesystem;
                }
                // Access, disk, FFmpeg and format errors are real causes. They are never written
                // off as a broken impersonation or cookie mechanism.
                var attemptUnavailable = category is not AppErrorCategory.AccessRequired
                    and not AppErrorCategory.DiskFull
                    and not AppErrorCategory.FileTooLargeForFilesystem
                    and not AppErrorCategory.FfmpegFailed
                    and not AppErrorCategory.UnsupportedFormat
                    && IsRecoveryAttemptUnavailable(ErrorCategorizer.StripVolatileText(errorText), attempt);
                // Override recovery is a last resort for a direct URL the site denies.
                // Never suppress a terminal DRM/geo error with it.
                var urlOverrideFailure = attempt.UrlOverride is not null
                    && category is not (AppErrorCategory.DrmProtected or AppErrorCategory.GeoRestricted);
                // The first failure always sets lastCategory. Note that && binds tighter than ||.
                if (!attemptUnavailable && !urlOverrideFailure || lastCategory is null)
                {
                    // An unavailable recovery attempt or a URL override failure
                    // must not replace the earlier, more meaningful cause.
                    lastCategory = category;
                }

                // A network failure after real progress resumes the same attempt
                // (yt-dlp continues from the partial file), up to MaxNetworkResumes
                // times with a growing pause.
                if (category == AppErrorCategory.Network && attemptEverProgressed
                    && networkResumes < MaxNetworkResumes)
                {
                    networkResumes++;
                    progress?.Report(new DownloadProgress(
                        null, null, null, null, null, $"network-retry:{networkResumes}"));
                    // The pause doubles with each resume: 15, 30, 60 s with the default delay.
                    await Task.Delay(
                        _retryDelay * Math.Pow(2, networkResumes - 1), cancellationToken)
                        .ConfigureAwait(false);
                    resuming = true;
                    // Cancels the loop's increment. resuming stays set for exactly one pass.
                    index--;
                    continue;
                }

                // Another yt-dlp run may still hold the lock on a .part file; the
                // lock is transient, so retry once after a short pause.
                if (category == AppErrorCategory.FileLocked && fileLockRetries < MaxFileLockRetries)
                {
                    fileLockRetries++;
                    progress?.Report(new DownloadProgress(null, null, null, null, null, "file-retry"));
                    await Task.Delay(_retryDelay / 3, cancellationToken).ConfigureAwait(false);
                    resuming = true;
                    index--;
                    continue;
                }

                // Only a cookies-file attempt or a different browser session can change how the
                // site sees the user.
                var hasCookieAttemptLeft = attempts.Skip(index + 1).Any(a => a.CookiesFile is not null ||
                    a.BrowserSession is { } browser && browser != attempt.BrowserSession);
                // Rate limits: pause before the next session attempt so the resend
                // does not land inside the same throttle window.
                if (category == AppErrorCategory.RateLimited && hasCookieAttemptLeft)
                {
                    // Two thirds of the retry delay, 10 s by default.
                    await Task.Delay(_retryDelay * 2 / 3, cancellationToken).ConfigureAwait(false);
                }
                var fallbackAttemptLeft = attempts.Skip(index + 1).Any(a => a.UrlOverride is not null);
                var terminalSiteError = category is AppErrorCategory.DrmProtected
                    or AppErrorCategory.PaidOrParentalRestricted or AppErrorCategory.DiskFull
                    or AppErrorCategory.UnsupportedSite or AppErrorCategory.UnsupportedFormat
                    or AppErrorCategory.FileTooLargeForFilesystem;
                // Moves to the next attempt on a first pre-download timeout, on a 403, on access,
                // rate or geo errors while a session attempt remains, on a URL override for
                // non-terminal errors, or when a recovery mechanism is broken. The last attempt
                // never continues; every other case ends here with a failure.
                if (index + 1 < attempts.Count
                    && ((execution.TimedOutBeforeProgress && preDownloadTimeouts < MaxPreDownloadTimeouts
                            || category == AppErrorCategory.HttpForbidden
                            || (category is AppErrorCategory.AccessRequired or AppErrorCategory.RateLimited
                                or AppErrorCategory.GeoRestricted) && hasCookieAttemptLeft)
                        || fallbackAttemptLeft && !terminalSiteError
                        || attemptUnavailable))
                {
                    continue;
                }

                var details = string.Join(Environment.NewLine + Environment.NewLine,
                    accumulatedDiagnostics.TakeLast(6));
                if (execution.TimedOutBeforeProgress)
                {
                    // Whole seconds, at least 1; 90 with the default timeout.
                    var seconds = Math.Max(1, (int)Math.Round(_preDownloadTimeout.TotalSeconds));
                    return DownloadResult.Fail(
                        AppErrorCategory.Network,
                        $"Website không cung cấp luồng tải trong {seconds} giây. Chương trình đã dừng thử này để tránh treo vô hạn.",
                        details) with { Offline = !IsNetworkAvailable() };
                }

                // A recorded earlier cause takes precedence over this attempt's category.
                var finalCategory = lastCategory ?? category;
                // A network failure counts as offline when no interface is up, or
                // when the error looks like an outage and the reference-host probe
                // also fails.
                var offline = finalCategory == AppErrorCategory.Network
                    && (!IsNetworkAvailable() || ErrorCategorizer.LooksOffline(errorText)
                        && !(await _internetProbe(cancellationToken).ConfigureAwait(false)));
                return DownloadResult.Fail(finalCategory, ErrorCategorizer.ToVietnameseMessage(finalCategory),
                    details) with { Offline = offline };
            }

            // Reached when the remaining attempts were all skipped by the access check at the top
            // of the loop. With no recorded category, the result is treated as access blocked.
            var consideredAccessBlocked = lastCategory ?? AppErrorCategory.HttpForbidden;
            return DownloadResult.Fail(
                consideredAccessBlocked,
                ErrorCategorizer.ToVietnameseMessage(consideredAccessBlocked),
                string.Join(Environment.NewLine + Environment.NewLine,
                    accumulatedDiagnostics.TakeLast(6)));
        }
        catch (OperationCanceledException)
        {
            // Covers the caller's cancellation during a run, a pause or a retry.
            return DownloadResult.Fail(AppErrorCategory.Cancelled,
                ErrorCategorizer.ToVietnameseMessage(AppErrorCategory.Cancelled));
        }
        catch (UnauthorizedAccessException ex)
        {
            return DownloadResult.Fail(AppErrorCategory.Unknown,
                "Không có quyền ghi vào thư mục đã chọn.", ex.Message);
        }
        catch (IOException ex) when (IsDiskFull(ex))
        {
            // A real file path with ERROR_FILE_TOO_LARGE is a FAT32-style filesystem
            // limit; genuine space exhaustion remains the disk-full category.
            var fileTooLarge = IsFatVolume(request.DestinationDirectory)
                && GetFreeBytes(request.DestinationDirectory) is { } freeBytes
                && freeBytes > MinimumFreeBytes;
            var category = fileTooLarge
                ? AppErrorCategory.FileTooLargeForFilesystem
                : AppErrorCategory.DiskFull;
            return DownloadResult.Fail(category,
                ErrorCategorizer.ToVietnameseMessage(category), ex.Message);
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            // ArgumentException is not caught here, so it reaches the caller instead of becoming
            // an Unknown result.
            return DownloadResult.Fail(AppErrorCategory.Unknown,
                ErrorCategorizer.ToVietnameseMessage(AppErrorCategory.Unknown), ex.Message);
        }
    }

    private async Task<DownloadAttemptExecution> RunDownloadAttemptAsync(
        DownloadRequest request,
        DownloadAttempt attempt,
        string? ffmpegDirectory,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        TemporaryCookieFile? cookieCopy = null;
        // Only the in-app login cookies go through a decrypted temporary copy, and yt-dlp receives
        // the copy's path.
        if (attempt.CookiesFile?.Length > 0)
        {
            try
            {
                cookieCopy = SiteLoginCookies.CreateTemporaryFile(attempt.CookiesFile);
                attempt = attempt with { CookiesFile = cookieCopy.Path };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidDataException
                                       or System.Security.Cryptography.CryptographicException
                                       or PlatformNotSupportedException)
            {
                // A cookie that cannot be decrypted fails this attempt only and
                // lets the other recovery paths continue.
                var message = "ERROR: SELVEZO: the saved in-app login cookies could not be decrypted ("
                    + ex.GetType().Name + ").";
                // Exit code 1 with the message as stderr makes the loop categorize this like any
                // yt-dlp failure. It records neither progress nor a timeout.
                return new DownloadAttemptExecution(
                    new ProcessRunResult(1, [], [message]),
                    [],
                    [message],
                    false,
                    false);
            }
        }

        try
        {
            return await RunDownloadProcessAsync(
                request, attempt, ffmpegDirectory, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The decrypted copy is deleted after every run, whether it succeeded, failed or was
            // cancelled.
            cookieCopy?.Dispose();
        }
    }

    private async Task<DownloadAttemptExecution> RunDownloadProcessAsync(
        DownloadRequest request,
        DownloadAttempt attempt,
        string? ffmpegDirectory,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The watchdog cancels the run when no download progress shows up within
        // the pre-download timeout; printed file, title and extraction lines
        // restart that timeout, the first progress row disarms it.
        var finalFiles = new List<string>();
        var stderr = new List<string>();
        // An int so that Interlocked and Volatile can be used, because the output callbacks and
        // the timer touch it from other threads.
        var sawDownloadProgress = 0;
        using var watchdogCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        void ResetPreDownloadTimeout()
        {
            // Once progress has been seen, the watchdog stays disarmed.
            if (Volatile.Read(ref sawDownloadProgress) != 0) return;
            try
            {
                if (!watchdogCts.IsCancellationRequested)
                {
                    // An already fired timeout is left fired, never re-armed.
                    watchdogCts.CancelAfter(_preDownloadTimeout);
                }
            }
            catch (ObjectDisposedException) { }
        }

        try
        {
            watchdogCts.CancelAfter(_preDownloadTimeout);
            progress?.Report(new DownloadProgress(
                null, null, null, null, null, "prepare-connect:" + attempt.Name));
            // A one-shot timer: after the discovery delay with no progress, the stage shown moves
            // from connecting to finding the stream.
            using var streamStageTimer = new Timer(_ =>
            {
                if (Volatile.Read(ref sawDownloadProgress) == 0
                    && !watchdogCts.IsCancellationRequested)
                {
                    progress?.Report(new DownloadProgress(
                        null, null, null, null, null, "prepare-stream:" + attempt.Name));
                }
            }, null, _streamDiscoveryDelay, Timeout.InfiniteTimeSpan);

            var result = await _runner.RunAsync(
                _paths.YtDlp,
                _arguments.BuildDownloadArguments(request, ffmpegDirectory, attempt, _paths.DenoIfPresent),
                onStdout: line =>
                {
                    if (_progressParser.TryParseProgressLine(line, out var downloadProgress))
                    {
                        // Only the first progress row disarms the watchdog and stops the stage
                        // timer.
                        if (Interlocked.Exchange(ref sawDownloadProgress, 1) == 0)
                        {
                            try { watchdogCts.CancelAfter(Timeout.InfiniteTimeSpan); }
                            catch (ObjectDisposedException) { }
                            streamStageTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                        }
                        progress?.Report(downloadProgress);
                    }
                    else if (TryReadPrint(line, "SELVEZO_FILE:", out var finalFile))
                    {
                        ResetPreDownloadTimeout();
                        // Records only existing files inside the destination, once each and
                        // case-insensitively. The list keeps print order, so the last entry is the
                        // primary file.
                        if (IsUnderDirectory(finalFile, request.DestinationDirectory))
                        {
                            lock (finalFiles)
                            {
                                if (!finalFiles.Contains(
                                        finalFile, StringComparer.OrdinalIgnoreCase))
                                    finalFiles.Add(finalFile);
                            }
                        }
                    }
                    else if (TryReadPrint(line, "SELVEZO_TITLE:", out var title))
                    {
                        ResetPreDownloadTimeout();
                        // An empty or "NA" title is not reported.
                        if (title.Length > 0 && !title.Equals("NA", StringComparison.Ordinal))
                        {
                            progress?.Report(new DownloadProgress(null, null, null, null, null, "title:" + title));
                        }
                    }
                    else if (line.StartsWith("SELVEZO_EXTRACTED:", StringComparison.Ordinal))
                    {
                        ResetPreDownloadTimeout();
                    }
                },
                onStderr: line =>
                {
                    lock (stderr)
                    {
                        stderr.Add(line);
                    }
                    // In playlist mode an item error means yt-dlp is still working
                    // through the queue, so the timeout restarts instead of firing.
                    if (request.AllowPlaylist
                        && line.StartsWith("ERROR:", StringComparison.Ordinal))
                    {
                        ResetPreDownloadTimeout();
                    }
                },
                cancellationToken: watchdogCts.Token).ConfigureAwait(false);

            var stderrSnapshot = Snapshot(stderr);
            // A run whose callbacks captured no stderr keeps the runner's own
            // captured stderr.
            return new DownloadAttemptExecution(
                result,
                Snapshot(finalFiles),
                stderrSnapshot.Count > 0 ? stderrSnapshot : result.StandardError,
                TimedOutBeforeProgress: false,
                SawProgress: Volatile.Read(ref sawDownloadProgress) != 0);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && watchdogCts.IsCancellationRequested)
        {
            // Only a watchdog timeout lands here. A caller cancellation propagates to
            // DownloadAsync.
            var seconds = Math.Max(1, (int)Math.Round(_preDownloadTimeout.TotalSeconds));
            var marker = $"SELVEZO_PRE_DOWNLOAD_TIMEOUT: no download progress within {seconds} seconds ({attempt.Name}).";
            lock (stderr) stderr.Add(marker);
            progress?.Report(new DownloadProgress(null, null, null, null, null, "prepare-timeout:" + attempt.Name));
            return new DownloadAttemptExecution(
                new ProcessRunResult(124, [], [marker]),
                Snapshot(finalFiles), Snapshot(stderr),
                TimedOutBeforeProgress: true, SawProgress: false);
        }
    }

    internal static bool TryReadPrint(string line, string prefix, out string value)
    {
        value = string.Empty;
        if (!line.StartsWith(prefix, StringComparison.Ordinal)) return false;
        // Both `%(filepath)j` (quoted JSON) and `%(filepath)s` (raw) are emitted; a
        // non-quoted value after the prefix is taken literally (real paths can
        // start with a digit, so no numeric guess).
        var raw = line[prefix.Length..].Trim();
        if (raw.StartsWith('"'))
        {
            // A quoted value must be a valid JSON string; otherwise the line is not read as a
            // print.
            try { value = JsonSerializer.Deserialize<string>(raw) ?? string.Empty; }
            catch (JsonException) { return false; }
        }
        else value = raw;
        value = value.Trim();
        return true;
    }

    internal static bool IsUnderDirectory(string file, string directory)
    {
        try
        {
            // File.Exists also rejects a printed path whose file is no longer there.
            return PathUtil.IsInside(file, directory) && File.Exists(file);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return false;
        }
    }

    private static bool IsNetworkAvailable()
    {
        // When interface state cannot be read, the network counts as available, so this alone
        // never marks a result offline.
        try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        catch (System.Net.NetworkInformation.NetworkInformationException) { return true; }
    }

    private static IReadOnlyList<string> Snapshot(List<string> items)
    {
        lock (items)
        {
            // Copies under the same lock the callbacks take, so callers never enumerate a list
            // that is still growing.
            return items.ToArray();
        }
    }

    private async Task<DownloadResult> FinishPartialPlaylistAsync(
        DownloadRequest request,
        DownloadAttemptExecution execution,
        bool ffmpegAvailable,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Post-processing (H.265 compression) still applies to the items that
        // did download; report success for what we have plus a clear note that
        // some items in the playlist could not be downloaded, with the sanitized
        // error names so a user can see which ones and why.
        var result = await FinishSuccessfulDownloadAsync(
            request, execution.FinalFiles, ffmpegAvailable, progress, cancellationToken).ConfigureAwait(false);
        // A failed post-processing result is returned as is, without the partial note.
        if (!result.Success) return result;

        var failedItems = DiagnosticSanitizer.Sanitize(
            ErrorCategorizer.SelectErrorLines(execution.StandardError));
        // The count is of surviving output files, not of playlist items.
        return result with
        {
            UserMessage = $"Đã tải {result.OutputFiles.Count} mục; một số mục trong playlist bị lỗi và đã bỏ qua.",
            TechnicalDetails = string.Join(
                Environment.NewLine,
                new[] { result.TechnicalDetails, failedItems }.Where(s => !string.IsNullOrWhiteSpace(s))),
            Partial = true
        };
    }

    /// <summary>
    /// User-facing status appended to a successful download when no FFmpeg is
    /// available to merge/convert. Distinguishes matching by *kind*, not by
    /// comparing the requested format string (which is built from FFmpeg-aware
    /// logic and would misalign for non-FFmpeg selectors).
    /// </summary>
    public static string NoFfmpegMessage(OutputKind kind) =>
        kind == OutputKind.Mp3
            ? "Tải xong ở định dạng âm thanh gốc (chưa có FFmpeg nên chưa chuyển sang MP3)."
            : "Tải xong bản một tệp có sẵn (chưa có FFmpeg nên không ghép được bản chất lượng cao hơn).";

    /// <summary>
    /// Applies H.265 compression to every finished video and returns their final
    /// paths in the same order as <paramref name="finalFiles"/>.
    /// </summary>
    private async Task<DownloadResult> FinishSuccessfulDownloadAsync(
        DownloadRequest request,
        IReadOnlyList<string> finalFiles,
        bool ffmpegAvailable,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The last printed file is the primary output. It is null when nothing was printed.
        var finalFile = finalFiles.Count == 0 ? null : finalFiles[^1];
        if (!ffmpegAvailable)
        {
            return DownloadResult.Ok(finalFile) with
            {
                OutputFiles = finalFiles,
                UserMessage = NoFfmpegMessage(request.OutputKind)
            };
        }

        // Compression applies only to MP4 output with a compression mode set and at least one
        // file.
        if (request.OutputKind != OutputKind.Mp4 || request.CompressionMode == CompressionMode.None || finalFile is null)
        {
            return DownloadResult.Ok(finalFile) with { OutputFiles = finalFiles };
        }

        var notes = new List<string>();
        var compressedAny = false;
        var failedAny = false;
        var alreadyHevc = 0;
        var skippedByUser = false;

        // An app close or the cancel button while waiting here must stop waiting
        // and keep the already-downloaded, well-formed source file.
        var gateEntered = false;
        try
        {
            await _compressionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Set only after WaitAsync returns, so Release runs only for a gate that is actually
            // held.
            gateEntered = true;
            var compressor = new FfmpegCompressionService(_runner, _paths);
            foreach (var item in finalFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var outcome = await compressor.CompressHevcAsync(item, request.CompressionMode, progress, cancellationToken).ConfigureAwait(false);
                    compressedAny |= outcome.Replaced;
                    failedAny |= !outcome.Success;
                    if (outcome.AlreadyHevc) alreadyHevc++;
                    if (!string.IsNullOrWhiteSpace(outcome.Details)) notes.Add(outcome.Details);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any other error marks this item failed and moves on to the next one.
                    // Cancellation still ends the loop.
                    failedAny = true;
                    notes.Add(ex.Message);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation becomes a skip. Any other cancellation propagates to
            // DownloadAsync.
            skippedByUser = true;
            notes.Add("Đã bỏ qua nén H.265 vì bạn đã dừng; giữ nguyên file gốc.");
        }
        finally
        {
            if (gateEntered) _compressionGate.Release();
        }

        // Only items for which TryRecoverBackup returns true are reported as outputs, in their
        // original order.
        var outputFiles = finalFiles.Where(FfmpegCompressionService.TryRecoverBackup).ToList();
        var details = notes.Count == 0 ? null : string.Join(Environment.NewLine, notes);
        if (outputFiles.Count == 0)
        {
            return DownloadResult.Fail(AppErrorCategory.FfmpegFailed,
                "Đã tải xong nhưng không còn thấy file sau bước nén H.265. Hãy xem “Chi tiết” và kiểm tra thư mục lưu.", details);
        }

        // Priority: a user skip, then any replaced file, then any failure, then all files already
        // H.265, otherwise the H.265 result was not smaller.
        var message = skippedByUser
            ? "Tải xuống hoàn tất; đã bỏ qua nén H.265."
            : compressedAny
                ? "Tải xuống và tối ưu H.265 hoàn tất."
                : failedAny
                    ? "Tải xuống hoàn tất; không nén H.265 được nên giữ nguyên file gốc."
                    : alreadyHevc == finalFiles.Count
                        ? "Tải xuống hoàn tất (file đã là H.265)."
                        : "Tải xuống hoàn tất; bản H.265 không nhỏ hơn nên giữ nguyên file gốc.";

        // The primary file is the last one that survived.
        return new DownloadResult(
            true,
            outputFiles[^1],
            AppErrorCategory.None,
            message,
            details)
        { OutputFiles = outputFiles };
    }

    /// <summary>Available bytes in the destination drive; <see langword="null"/> when unknowable.</summary>
    private static long? GetFreeBytes(string directory) => GetDrive(directory)?.AvailableFreeSpace;

    /// <summary>
    /// Whether the destination's drive carries a FAT-family filesystem.
    /// </summary>
    private static bool IsFatVolume(string directory)
    {
        var format = GetDrive(directory)?.DriveFormat;
        // Matches FAT12, FAT16 and FAT32, but not exFAT.
        return format is not null && format.StartsWith("FAT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The local fixed/removable drive of a destination, or <see langword="null"/> when unknowable.</summary>
    private static DriveInfo? GetDrive(string directory)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null; // UNC shares and extended-length namespace paths report no free bytes.
            }

            var drive = new DriveInfo(root);
            // A drive that is not ready gives null, so free space and format count as unknown.
            return drive.IsReady ? drive : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a failed attempt was a recovery attempt (impersonation or
    /// cookies) whose own mechanism is unsupported or broken, so it never counts
    /// as the definitive reason a download failed.
    /// </summary>
    private static bool IsRecoveryAttemptUnavailable(string errorText, DownloadAttempt attempt)
    {
        if (attempt.ImpersonateBrowser && ContainsAny(errorText,
                "impersonate", "impersonation", "curl_cffi", "no impersonate target", "unsupported impersonation"))
        {
            return true;
        }

        // Needs a cookie word and a failure word together. "failed to decrypt cookies" matches,
        // but a line that only mentions cookies does not.
        if ((attempt.BrowserSession is not null || attempt.CookiesFile is not null)
            && ContainsAny(errorText, "cookie", "cookies", "dpapi")
            && ContainsAny(errorText, "error", "failed", "could not",
                "unable", "locked", "decrypt", "not found"))
        {
            return true;
        }

        return false;
    }

    private static bool ContainsAny(string value, params string[] needles) =>
        needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    private void EnsureYtDlp()
    {
        if (!File.Exists(_paths.YtDlp))
        {
            throw new DownloaderException(
                AppErrorCategory.EngineMissing,
                ErrorCategorizer.ToVietnameseMessage(AppErrorCategory.EngineMissing));
        }
    }

    private static DownloaderException CreateProcessException(ProcessRunResult result)
    {
        var details = DiagnosticSanitizer.Sanitize(result.StandardError);
        // Only the selected error lines decide the category. The details keep all the sanitized
        // stderr.
        var category = ErrorCategorizer.Categorize(string.Join(Environment.NewLine,
            ErrorCategorizer.SelectErrorLines(result.StandardError)));
        return new DownloaderException(
            category,
            ErrorCategorizer.ToVietnameseMessage(category),
            details);
    }

    /// <summary>
    /// One attempt's outcome: the process result, the files found in the destination, the stderr
    /// lines, and the two flags the attempt loop reads.
    /// </summary>
    private sealed record DownloadAttemptExecution(
        ProcessRunResult Result,
        IReadOnlyList<string> FinalFiles,
        IReadOnlyList<string> StandardError,
        bool TimedOutBeforeProgress,
        bool SawProgress);

    /// <summary>
    /// True when the process failed because the destination filesystem ran out
    /// of space (ERROR_HANDLE_DISK_FULL / ERROR_DISK_FULL). Checking the Win32
    /// error code rather than a message string keeps this correct on any system locale.
    /// </summary>
    private static bool IsDiskFull(IOException ex)
    {
        // The low 16 bits of the HResult hold the Win32 code. For example 0x80070070 gives 0x70,
        // which is 112.
        var code = ex.HResult & 0xFFFF;
        return code == 39 || code == 112;
    }
}

namespace DaldeTia.Core.Services;

/// <summary>Cập nhật yt-dlp theo cơ chế native của chính yt-dlp và luôn có đường lui an toàn.</summary>
public sealed class YtDlpUpdateService
{
    private static readonly SemaphoreSlim UpdateGate = new(1, 1);
    private readonly IExternalProcessRunner processRunner;
    private readonly EnginePaths enginePaths;
    private static int updating;
    private const string BackupMarker = ".selvezo-backup-";

    public YtDlpUpdateService(IExternalProcessRunner runner, EnginePaths paths)
    {
        processRunner = runner;
        enginePaths = paths;
    }

    public static bool IsUpdating => Volatile.Read(ref updating) == 1;
    public static event EventHandler? UpdatingChanged;

    public async Task<(bool Success, string Message)> UpdateAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout means a second caller gets a failure message at once instead of queueing
        // behind the running update.
        if (!await UpdateGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return (false, "yt-dlp đang được cập nhật ở nơi khác; vui lòng đợi.");
        }

        // This is set only after the gate is taken, so IsUpdating is 1 exactly while one caller
        // holds the gate.
        Volatile.Write(ref updating, 1);
        try
        {
            // Nâng cấp yt-dlp hai bước đồng bộ (sao lưu → tải → nghiệm thu): detach, vì bước sao lưu bằng hệ thống
            // tệp đồng bộ chặn worker của pool, và lối thoát IsUpdating phải đúng về mặt tất định (không trễ theo pool).
            return await Task.Run(async () =>
            {
                // This is raised on a thread-pool thread, so subscribers that touch UI must
                // marshal back themselves.
                UpdatingChanged?.Invoke(null, EventArgs.Empty);
                return await UpdateCoreAsync(cancellationToken).ConfigureAwait(false);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref updating, 0);
            UpdateGate.Release();
            UpdatingChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Dọn đường lùi cập nhật sau khi mất điện/khóa máy giữa chừng. Chỉ chạy
    /// khi không có lần cập nhật nào đang diễn ra trong tiến trình hiện tại.
    /// </summary>
    public static void RecoverInterruptedUpdate(EnginePaths paths)
    {
        if (IsUpdating)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(paths.YtDlp);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }

            var backups = new DirectoryInfo(directory)
                .EnumerateFiles(Path.GetFileName(paths.YtDlp) + BackupMarker + "*")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();
            if (backups.Count == 0)
            {
                return;
            }

            // Backup không cũ hơn một engine dùng được là phần sót của lần cập nhật đã ổn định (xem UpdateCoreAsync).
            var engineUsable = LooksLikeEngine(paths.YtDlp);
            var engineWritten = engineUsable ? File.GetLastWriteTimeUtc(paths.YtDlp) : DateTime.MaxValue;
            // Backups are scanned newest first, and the first usable one that predates the engine
            // is restored. If the engine is unusable, engineWritten is DateTime.MaxValue, so any
            // backup that passes LooksLikeEngine qualifies.
            var backup = backups.FirstOrDefault(b => LooksLikeEngine(b.FullName) && b.LastWriteTimeUtc < engineWritten);
            var restored = false;
            if (backup is not null)
            {
                try
                {
                    File.Copy(backup.FullName, paths.YtDlp, overwrite: true);
                    restored = true;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
            else
            {
                // No backup qualifies, but the engine itself passes the check. The backups are
                // then only leftovers, so they get deleted without copying anything.
                restored = engineUsable;
            }

            // If the copy failed, or neither engine nor backup is usable, every backup stays so a
            // later call can try again.
            if (!restored)
            {
                return;
            }

            // This also deletes the backup that was just restored from.
            foreach (var leftover in backups)
            {
                try { leftover.Delete(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Backup chỉ là lớp tự phục hồi, cập nhật phải không làm hỏng lần chạy hiện tại.
        }
    }

    /// <summary>Nhận diện bằng chữ ký MZ PE mà không phụ thuộc vào hậu tố trong tên backup.</summary>
    private static bool LooksLikeEngine(string file)
    {
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Files under 1 MiB (1,048,576 bytes) are rejected, so a truncated copy with a valid
            // MZ header does not count as an engine.
            if (stream.Length < 1024 * 1024)
            {
                return false;
            }

            Span<byte> signature = stackalloc byte[2];
            return stream.Read(signature) == 2 && signature[0] == 'M' && signature[1] == 'Z';
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private async Task<(bool Success, string Message)> UpdateCoreAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(enginePaths.YtDlp))
        {
            return (false, "Không tìm thấy yt-dlp.exe.");
        }

        var backup = $"{enginePaths.YtDlp}{BackupMarker}{Guid.NewGuid():N}";
        var keepBackup = false;
        try
        {
            // The copy must exist before "-U" rewrites the executable, otherwise a failed update
            // leaves nothing to fall back to.
            File.Copy(enginePaths.YtDlp, backup, overwrite: true);
            var update = await processRunner.RunAsync(enginePaths.YtDlp, ["-U"], cancellationToken: cancellationToken).ConfigureAwait(false);
            if (update.ExitCode != 0)
            {
                throw new InvalidOperationException(DiagnosticSanitizer.Sanitize([.. update.StandardError, .. update.StandardOutput]));
            }

            // A zero exit from "-U" is not enough. The new binary must also run and print a
            // non-empty version.
            var version = await processRunner.RunAsync(enginePaths.YtDlp, ["--version"], cancellationToken: cancellationToken).ConfigureAwait(false);
            if (version.ExitCode != 0 || !version.StandardOutput.Any(line => !string.IsNullOrWhiteSpace(line)))
            {
                throw new InvalidOperationException("Bản yt-dlp mới không vượt qua kiểm tra phiên bản.");
            }

            var newVersion = version.StandardOutput.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim();
            return (true, string.IsNullOrWhiteSpace(newVersion) ? "Đã cập nhật yt-dlp." : "yt-dlp " + newVersion);
        }
        catch (OperationCanceledException)
        {
            // keepBackup becomes true only when the old engine could not be copied back.
            keepBackup = !RestoreBackup(backup);
            throw;
        }
        catch (Exception exception)
        {
            keepBackup = !RestoreBackup(backup);
            return (false, "Cập nhật yt-dlp thất bại; đã giữ lại engine cũ. " + exception.Message);
        }
        finally
        {
            // There are up to 4 delete attempts with 250 ms sleeps between failures. That blocks
            // this thread for about one second at most.
            for (var attempt = 0; !keepBackup && attempt < 4 && File.Exists(backup); attempt++)
            {
                try { File.Delete(backup); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Trend Micro/Windows có thể còn giữ handle vài trăm mili giây.
                    Thread.Sleep(250);
                }
            }

            // Vẫn không xoá được: đánh dấu backup mới hơn engine để RecoverInterruptedUpdate chỉ dọn, không hạ cấp.
            try { if (!keepBackup && File.Exists(backup)) File.SetLastWriteTimeUtc(backup, DateTime.UtcNow); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Trả về true khi trạng thái đã ổn định: engine mới giữ nguyên, hoặc engine cũ được phục hồi.</summary>
    private bool RestoreBackup(string backup)
    {
        // With no backup file, the current engine is left as it is and counted as settled.
        if (!File.Exists(backup))
        {
            return true;
        }

        try
        {
            File.Copy(backup, enginePaths.YtDlp, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Giữ .selvezo-backup-* để lần chạy sau RecoverInterruptedUpdate có thể thử tiếp.
            return false;
        }
    }
}

/*
 * Holds one download's state, title, status text and cancellation source for the UI, raising
 * PropertyChanged for each bound property it changes. The main window sets the state and final
 * status, while Report turns stage-tagged progress into Vietnamese status text or a new title.
 * Once the job is no longer queued or running, Report ignores further reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;

namespace DaldeTia;

/// <summary>One download of this run: its state, title and a Vietnamese status.</summary>
public sealed class DownloadJob : INotifyPropertyChanged
{
    private JobState state;
    private string title;
    private string status = "Đang đọc thông tin video…";

    public DownloadJob(string url)
    {
        // The URL is shown as the title until analysis or a "title" stage supplies the real one.
        title = url;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public CancellationTokenSource Cancellation { get; } = new();

    public bool IsActive => state is JobState.Queued or JobState.Running;

    public string StateText => state switch
    {
        JobState.Queued => "Đang chờ",
        JobState.Running => "Đang tải",
        JobState.Completed => "Hoàn tất",
        JobState.Failed => "Lỗi",
        _ => "Đã dừng",
    };

    public JobState State
    {
        get => state;
        set
        {
            state = value;
            // StateText and IsActive are derived from state, so their bindings are refreshed along
            // with State.
            Changed(nameof(State), nameof(StateText), nameof(IsActive));
        }
    }

    public string Title
    {
        get => title;
        set
        {
            title = value;
            Changed(nameof(Title));
        }
    }

    public string Status
    {
        get => status;
        set
        {
            status = value;
            Changed(nameof(Status));
        }
    }

    /// <summary>Shows a progress report; a late report after the end is ignored.</summary>
    public void Report(DownloadProgress progress)
    {
        // Reports are posted asynchronously and can arrive after the final state is set; this
        // check keeps them from overwriting the result.
        if (!IsActive)
        {
            return;
        }

        // Stage is "name" or "name:detail"; splitting at the first colon keeps any later colons in
        // the detail, such as a title "A: B".
        var parts = progress.Stage.Split(':', 2);
        var detail = parts.Length > 1 ? parts[1] : string.Empty;
        if (parts[0] == "title")
        {
            Title = detail;
            return;
        }

        // An unknown stage keeps the current status.
        Status = parts[0] switch
        {
            "download" => DescribeDownload(progress),
            "prepare-connect" => "Đang kết nối website…",
            "prepare-stream" => "Đang chờ website cung cấp luồng tải…",
            "prepare-timeout" => "Website không cung cấp luồng tải; đang thử cách khác…",
            "access-retry" => "Website từ chối truy cập; đang thử cách khác (" + detail + ")…",
            "network-retry" => "Mất kết nối; đang tải tiếp (lần " + detail + ")…",
            "file-retry" => "File đang bị khóa; đang thử lại…",
            "fat32-note" => "Lưu ý: ổ FAT32 không chứa được file lớn hơn 4 GB.",
            FfmpegCompressionService.Stage => $"Đang nén H.265… {progress.Percent ?? 0:0}%",
            _ => Status,
        };
    }

    private static string DescribeDownload(DownloadProgress progress)
    {
        // For example, 42.5%, 2,097,152 B/s and a 75 s ETA give "Đang tải 42.5% · 2 MB/s · còn
        // 1:15".
        var parts = new List<string> { progress.Percent is { } percent ? $"Đang tải {percent:0.#}%" : "Đang tải…" };
        if (progress.BytesPerSecond is { } speed)
        {
            parts.Add($"{speed / (1024 * 1024):0.##} MB/s");
        }
        if (progress.Eta is { } eta)
        {
            parts.Add("còn " + eta.ToString(eta.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss"));
        }
        return string.Join(" · ", parts);
    }

    private void Changed(params string[] names)
    {
        foreach (var name in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

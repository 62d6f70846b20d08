using System.Globalization;
using System.IO;
using DaldeTia.Core.Models;

namespace DaldeTia;

/// <summary>
/// One row of the History list: a persisted <see cref="HistoryEntry"/> plus
/// the "is the file still there?" check.
/// </summary>
/// <remarks>
/// The existence check is done once per row when the row is built, not per
/// cell render.
/// <para>
/// <see cref="IsMissing"/> is only a suspicion: the drive that holds the file
/// may simply be disconnected. That is why the UI never claims the file is
/// gone — it warns and asks the user to reconnect the drive.
/// </para>
/// </remarks>
public sealed class HistoryRow
{
    public HistoryRow(HistoryEntry entry)
    {
        Entry = entry;
        // Checked once here; a row built while a drive is disconnected stays marked missing until
        // the rows are built again.
        IsMissing = CheckMissing(entry.OutputFilePath);
    }

    public HistoryEntry Entry { get; }

    public string Title => Entry.Title;

    public string Kind => Entry.OutputKind.ToString().ToUpperInvariant();

    /// <summary>
    /// Fixed day/month/year in local time, whatever the system culture.
    /// </summary>
    public string Time => Entry.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The folder shown in the list (the entry's own folder on disk).</summary>
    public string Folder => Path.GetDirectoryName(Entry.OutputFilePath ?? string.Empty) is { Length: > 0 } dir
        ? dir
        : Entry.DestinationDirectory;

    public bool IsMissing { get; }

    /// <summary>Tooltip text: full file path plus the offline warning when needed.</summary>
    public string Location => IsMissing
        ? Entry.OutputFilePath + "\n(Không tìm thấy file — có thể ổ đĩa chưa được cắm)"
        : Entry.OutputFilePath ?? Entry.DestinationDirectory;

    /// <summary>True when a file path is set and no file is there.</summary>
    internal static bool CheckMissing(string? path) => !string.IsNullOrEmpty(path) && !File.Exists(path);
}

/*
 * Saves each adapter's current IPv4 DNS settings to a JSON backup, then applies or restores DNS
 * servers by running an elevated PowerShell script. Apply picks one connected adapter and backs up
 * its settings before the script runs. Restore first builds plans from the backups, then runs one
 * script for every plan and removes only the backups it used. Both paths share the unreadable-file
 * set that LoadBackups refills, and SaveBackups depends on that set, so a load must come before
 * any save.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;
using Microsoft.Win32;

namespace DaldeTia;

internal sealed class WindowsDnsService
{
    /// <summary>
    /// Only SaveBackups uses these options, writing indented camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private AppPaths _paths;
    /// <summary>
    /// Holds the backup files the last LoadBackups call could not read. The comparison ignores case
    /// because Windows paths are case-insensitive.
    /// </summary>
    private readonly HashSet<string> _unreadableBackups;

    public WindowsDnsService(AppPaths paths)
    {
        _paths = paths;
        _unreadableBackups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public ApplyPreview? PreviewApply(DnsProfile profile)
    {
        var adapter = GetPreferredAdapter();
        if (adapter is null) return null;

        // For an automatic adapter the text is the DHCP label, followed by the servers it
        // currently reports, if any. For a static adapter it is just the server list.
        var current = adapter.Automatic
            ? "tự động (DHCP)" + (adapter.Servers.Count > 0 ? ": " + string.Join(", ", adapter.Servers) : string.Empty)
            : string.Join(", ", adapter.Servers);
        return new ApplyPreview(adapter.InterfaceName, current, DnsProfileCatalog.GetIpv4Servers(profile));
    }

    public async Task<Outcome> ApplyAsync(DnsProfile profile)
    {
        var adapter = GetPreferredAdapter();
        if (adapter is null) return new Outcome(false, "Không tìm thấy card mạng đang kết nối Internet.");

        // ApplyAsync stops if any candidate file was unreadable, so an unread backup is never
        // taken as empty and later overwritten.
        var backups = LoadBackups().ToList();
        if (_unreadableBackups.Count > 0)
            return new Outcome(false, "File lưu DNS cũ đang bị khóa; chưa thay đổi gì. Hãy thử lại sau ít phút.");
        // The first backup of an adapter is never replaced, so applying twice still keeps the
        // settings from before the first change.
        if (!backups.Any(b => SameAdapter(b, adapter)))
        {
            backups.Add(new DnsBackup(
                adapter.InterfaceIndex,
                adapter.InterfaceGuid,
                adapter.InterfaceName,
                adapter.Automatic,
                adapter.Servers,
                DateTimeOffset.UtcNow));
            // The backup is written before the elevated script changes anything. If this save
            // throws, the exception reaches the caller and no DNS change is made.
            SaveBackups(backups);
        }

        var exitCode = await RunElevatedAsync(
            DnsCommandBuilder.BuildScript(adapter.InterfaceIndex, DnsCommandBuilder.ServersFor(profile)));
        // Null means the elevation request was cancelled, which is reported apart from a non-zero
        // exit code.
        if (exitCode is null)
            return new Outcome(false, "Đã hủy yêu cầu quyền Administrator.");

        // Any profile other than Google is named Cloudflare in this message.
        var name = profile == DnsProfile.Google ? "Google DNS" : "Cloudflare DNS";
        return exitCode == 0
            ? new Outcome(true, $"Đã áp dụng {name} cho {adapter.InterfaceName}.")
            : new Outcome(false, $"Không thể áp dụng {name} (mã {exitCode}).");
    }

    public IReadOnlyList<RestorePlan> PlanRestore(out IReadOnlyList<string> problems)
    {
        var plans = new List<RestorePlan>();
        var warnings = new List<string>();
        foreach (var backup in LoadBackups())
        {
            var label = string.IsNullOrWhiteSpace(backup.InterfaceName) ? "card mạng cũ" : backup.InterfaceName;
            var adapter = FindAdapter(backup);
            // The backup is skipped but left in the file, because RestoreAsync removes only the
            // entries that have a plan.
            if (adapter is null)
            {
                warnings.Add($"Card mạng “{label}” không còn trên máy; giữ lại bản lưu.");
                continue;
            }

            // Servers stays null for an automatic backup, and the plan treats null as a return to
            // DHCP.
            IReadOnlyList<IPAddress>? servers = null;
            if (!backup.Automatic && !DnsCommandBuilder.TryParseBackupServers(backup.Servers, out servers))
            {
                warnings.Add($"Bản lưu DNS của “{label}” không đọc được; không thay đổi card này.");
                continue;
            }

            plans.Add(new RestorePlan(
                backup.InterfaceGuid,
                backup.InterfaceIndex,
                adapter.InterfaceIndex,
                adapter.InterfaceName,
                servers));
        }

        problems = warnings;
        return plans;
    }

    public async Task<Outcome> RestoreAsync(IReadOnlyList<RestorePlan> plans)
    {
        if (plans.Count == 0) return new Outcome(true, "Không có cấu hình DNS cũ cần khôi phục.");

        // All the plans run in a single elevated script, so the user confirms elevation only once.
        var exitCode = await RunElevatedAsync(
            DnsCommandBuilder.BuildScript(plans.Select(p => (p.InterfaceIndex, p.Servers)).ToList()));
        if (exitCode is null)
            return new Outcome(false, "Đã hủy yêu cầu quyền Administrator.");
        if (exitCode != 0)
            return new Outcome(false, $"Không thể khôi phục DNS (mã {exitCode}).");

        // The backups are reloaded from disk before removal, and only entries that match a
        // restored plan are dropped.
        try
        {
            SaveBackups(LoadBackups()
                .Where(b => !plans.Any(p => SameEntry(b, p.BackupGuid, p.BackupIndex)))
                .ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // DNS is already restored at this point, so a failure to save the cleanup still counts
            // as success, with a note added to the message.
            return new Outcome(true,
                "Đã khôi phục DNS trước đó cho " + string.Join(", ", plans.Select(p => p.AdapterName)) +
                " (chưa dọn được file lưu cũ).");
        }

        return new Outcome(true, "Đã khôi phục DNS trước đó cho " + string.Join(", ", plans.Select(p => p.AdapterName)) + ".");
    }

    private static async Task<int?> RunElevatedAsync(string script)
    {
        // The runas verb needs UseShellExecute. The script goes in through -EncodedCommand, and
        // the full path selects the system copy of Windows PowerShell.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + DnsCommandBuilder.Encode(script),
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.SystemDirectory
        };
        try
        {
            using var process = Process.Start(startInfo);
            // If no process object comes back, the run counts as failed with exit code 1.
            if (process is null) return 1;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return null;
        }
    }

    private static AdapterInfo? GetPreferredAdapter()
    {
        foreach (var (nic, properties) in NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => (nic: n, properties: n.GetIPProperties()))
            .Where(x => x.properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
            .OrderBy(x => x.nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 ? 0 : 1)
            .ToList())
        {
            var ipv4 = properties.GetIPv4Properties();
            if (ipv4 is null) continue;

            var servers = properties.DnsAddresses
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .ToList();
            // Automatic comes from the registry, not from DnsAddresses. The reported servers are
            // IPv4 only.
            return new AdapterInfo(ipv4.Index, nic.Id, nic.Name, !HasStaticDns(nic.Id), servers);
        }
        return null;
    }

    private static AdapterInfo? FindAdapter(DnsBackup backup)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPv4InterfaceProperties? ipv4;
            // Every adapter is checked whatever its state, and one whose properties throw is
            // skipped.
            try { ipv4 = nic.GetIPProperties().GetIPv4Properties(); }
            catch (NetworkInformationException) { continue; }
            if (ipv4 is null) continue;
            var match = string.IsNullOrWhiteSpace(backup.InterfaceGuid)
                ? ipv4.Index == backup.InterfaceIndex
                : SameGuid(nic.Id, backup.InterfaceGuid);
            // Only the index and name are used from this result, so Automatic and Servers are
            // placeholders.
            if (match) return new AdapterInfo(ipv4.Index, nic.Id, nic.Name, true, Array.Empty<string>());
        }
        return null;
    }

    /// <summary>
    /// The GUID is compared when the backup has one. Otherwise the interface index is used.
    /// </summary>
    private static bool SameAdapter(DnsBackup backup, AdapterInfo adapter) =>
        string.IsNullOrWhiteSpace(backup.InterfaceGuid)
            ? backup.InterfaceIndex == adapter.InterfaceIndex
            : SameGuid(backup.InterfaceGuid, adapter.InterfaceGuid);

    /// <summary>
    /// A backup without a GUID matches only a GUID-less key with the same index. A backup with a
    /// GUID matches by GUID alone.
    /// </summary>
    private static bool SameEntry(DnsBackup backup, string guid, int index) =>
        string.IsNullOrWhiteSpace(backup.InterfaceGuid)
            ? string.IsNullOrWhiteSpace(guid) && backup.InterfaceIndex == index
            : SameGuid(backup.InterfaceGuid, guid);

    /// <summary>
    /// Braces are removed and case is ignored, so "{AB-CD}" equals "ab-cd".
    /// </summary>
    private static bool SameGuid(string? a, string? b) =>
        string.Equals(a?.Trim('{', '}'), b?.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);

    private static bool HasStaticDns(string interfaceGuid)
    {
        // Đọc trực tiếp NameServer static thay vì dựa vào NetworkInterface.DnsAddresses: server lấy DNS
        // từ DNS client cache/DHCP, không phải lúc nào cũng biến chọn DNS tĩnh.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{interfaceGuid}");
            // A missing key, a missing value or a blank NameServer means no static DNS. A read
            // error also returns false, so the adapter is treated as automatic.
            return !string.IsNullOrWhiteSpace(key?.GetValue("NameServer") as string);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return false; }
    }

    private string BackupPath => Path.Combine(_paths.LocalDataDirectory, "dns-backup-v3.json");
    private string PreviousBackupPath => Path.Combine(_paths.LocalDataDirectory, "dns-backup-v2.json");

    private List<DnsBackup> LoadBackups()
    {
        _unreadableBackups.Clear();
        var backups = new List<DnsBackup>();
        // Files are read newest first, and the first entry for an adapter wins. A v3 entry
        // therefore overrides the same adapter's entry in the v2 file or the DnsBackupFile.
        var candidates = new[] { BackupPath, PreviousBackupPath, _paths.DnsBackupFile };
        foreach (var file in candidates)
        {
            try
            {
                if (!File.Exists(file)) continue;
                foreach (var backup in DnsCommandBuilder.ParseBackups(File.ReadAllText(file)))
                {
                    if (!backups.Any(existing => SameEntry(existing, backup.InterfaceGuid, backup.InterfaceIndex)))
                        backups.Add(backup);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Không xem file khóa/quyền là bản lưu rỗng: lần apply sau sẽ coi như chưa lưu gì và ghi đè DNS cũ.
                _unreadableBackups.Add(file);
            }
        }
        return backups;
    }

    /// <summary>
    /// SaveBackups refuses to write while the primary file is known to be unreadable. Otherwise a
    /// save would drop entries that were never loaded.
    /// </summary>
    private void SaveBackups(IReadOnlyList<DnsBackup> backups)
    {
        if (_unreadableBackups.Contains(BackupPath))
            throw new IOException("File lưu DNS cũ đang bị khóa; chưa thay đổi gì. Hãy thử lại sau.");
        Directory.CreateDirectory(_paths.LocalDataDirectory);
        // An empty list deletes the primary file instead of writing an empty envelope.
        if (backups.Count == 0)
        {
            TryDelete(BackupPath);
        }
        else
        {
            // The data is written to a temp file and then moved over the target, so a failed write
            // leaves the existing backup in place.
            var tempFile = BackupPath + ".tmp";
            File.WriteAllText(tempFile, JsonSerializer.Serialize(new BackupEnvelope<IReadOnlyList<DnsBackup>>(backups), Json));
            File.Move(tempFile, BackupPath, overwrite: true);
        }

        // Once a save succeeds, the v2 file and the DnsBackupFile are deleted, because their
        // entries are now merged into the primary file. A file that could not be read is kept.
        foreach (var stale in new[] { PreviousBackupPath, _paths.DnsBackupFile })
        {
            if (!_unreadableBackups.Contains(stale)) TryDelete(stale);
        }
    }

    private static void TryDelete(string file)
    {
        // A failed delete is ignored, and the file is simply read again on the next load.
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record AdapterInfo(int InterfaceIndex, string InterfaceGuid, string InterfaceName, bool Automatic, IReadOnlyList<string> Servers);
    public sealed record ApplyPreview(string AdapterName, string CurrentDns, IReadOnlyList<string> NewServers);
    /// <summary>
    /// BackupGuid and BackupIndex identify the saved entry that RestoreAsync removes.
    /// InterfaceIndex is the adapter's current index, which the script targets.
    /// </summary>
    public sealed record RestorePlan(string BackupGuid, int BackupIndex, int InterfaceIndex, string AdapterName, IReadOnlyList<IPAddress>? Servers)
    {
        public string Description => AdapterName + ": " + (Servers is null ? "DNS tự động (DHCP)" : string.Join(", ", Servers));
    }
    public sealed record Outcome(bool Success, string Message);
}

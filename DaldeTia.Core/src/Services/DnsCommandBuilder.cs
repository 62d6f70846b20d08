using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>The elevated PowerShell scripts that set or reset DNS, and the backup file's reading.</summary>
public static class DnsCommandBuilder
{
    private static readonly JsonSerializerOptions BackupJson = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<IPAddress> ServersFor(DnsProfile profile) =>
        DnsProfileCatalog.GetIpv4Servers(profile).Select(IPAddress.Parse).ToList();

    public static string BuildScript(int interfaceIndex, IReadOnlyList<IPAddress>? servers) =>
        BuildScript([(interfaceIndex, servers)]);

    /// <summary>
    /// Sets each interface's servers, or resets it to DHCP when its servers are null,
    /// then clears the DNS cache; the script exits 1 when a step fails.
    /// </summary>
    public static string BuildScript(IReadOnlyList<(int InterfaceIndex, IReadOnlyList<IPAddress>? Servers)> interfaces)
    {
        var script = new StringBuilder("$ErrorActionPreference = 'Stop'\ntry {\n");
        foreach (var (index, servers) in interfaces)
        {
            script.Append("  Set-DnsClientServerAddress -InterfaceIndex ").Append(index).Append(servers is null
                ? " -ResetServerAddresses\n"
                : " -ServerAddresses " + string.Join(",", servers.Select(server => $"'{server}'")) + "\n");
        }

        return script.Append("  Clear-DnsClientCache\n} catch {\n  exit 1\n}\nexit 0\n").ToString();
    }

    /// <summary>Base64 of the script's UTF-16LE bytes, for powershell -EncodedCommand.</summary>
    public static string Encode(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    public static bool TryParseBackupServers(IReadOnlyList<string>? servers, [NotNullWhen(true)] out IReadOnlyList<IPAddress>? parsed)
    {
        var addresses = (servers ?? []).Select(server => IPAddress.TryParse(server, out var address)
            && address.AddressFamily == AddressFamily.InterNetwork ? address : null).ToList();
        parsed = addresses.Count > 0 && addresses.All(address => address is not null) ? addresses! : null;
        return parsed is not null;
    }

    /// <summary>Reads the backup envelope, or an older file's bare list or single backup.</summary>
    public static IReadOnlyList<DnsBackup> ParseBackups(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            root = root.EnumerateObject()
                .FirstOrDefault(p => p.Name.Equals(nameof(BackupEnvelope<object>.Backups), StringComparison.OrdinalIgnoreCase))
                .Value is { ValueKind: JsonValueKind.Array } list ? list : root;
        }

        return root.ValueKind switch
        {
            JsonValueKind.Array => root.Deserialize<List<DnsBackup>>(BackupJson) ?? [],
            JsonValueKind.Object => [root.Deserialize<DnsBackup>(BackupJson)!],
            _ => [],
        };
    }
}

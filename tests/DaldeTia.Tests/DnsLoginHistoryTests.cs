/*
 * Exercises the non-UI services behind DNS switching, saved site logins and the download history.
 * The DnsCommandBuilder tests check the generated PowerShell text and its encoding. They also
 * check backup parsing across three JSON shapes and the IPv4-only rule for backup servers. The
 * login and history tests each use a fresh temp AppPaths folder, so they share no files. Two fixed
 * backups, one static and one DHCP, are the shared test data.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using DaldeTia.Core.Models;
using DaldeTia.Core.Services;

namespace DaldeTia.Tests;

/// <summary>The core classes behind DNS switching, the site login status and the history list.</summary>
public sealed class DnsLoginHistoryTests
{
    /// <summary>
    /// Static holds interface index 7 with one fixed server. Dhcp holds index 9 with no servers and
    /// the DHCP flag set.
    /// </summary>
    private static readonly DnsBackup Static = new(7, "{A1}", "Wi-Fi", false, ["192.168.1.1"], DateTimeOffset.UnixEpoch);
    private static readonly DnsBackup Dhcp = new(9, "", "Ethernet", true, [], DateTimeOffset.UnixEpoch);

    [Fact]
    public void ScriptsSetServersResetToDhcpAndExitNonZeroOnFailure()
    {
        var apply = DnsCommandBuilder.BuildScript(12, DnsCommandBuilder.ServersFor(DnsProfile.Cloudflare));
        // A null server list for an interface means "reset to DHCP" rather than "set these
        // servers". Index 9 must therefore produce -ResetServerAddresses.
        var restore = DnsCommandBuilder.BuildScript([(7, [IPAddress.Parse("192.168.1.1")]), (9, null)]);

        Assert.Contains("Set-DnsClientServerAddress -InterfaceIndex 12 -ServerAddresses '1.1.1.1','1.0.0.1'", apply);
        Assert.Contains("Set-DnsClientServerAddress -InterfaceIndex 7 -ServerAddresses '192.168.1.1'", restore);
        Assert.Contains("Set-DnsClientServerAddress -InterfaceIndex 9 -ResetServerAddresses", restore);
        Assert.Contains("Clear-DnsClientCache", restore);
        // The script must set Stop so that any failing cmdlet jumps into the catch block and ends
        // with exit code 1. A script with no failure reaches exit 0.
        Assert.Matches(@"\$ErrorActionPreference = 'Stop'\ntry \{[^}]*\} catch \{\s*exit 1\s*\}\nexit 0", restore);
        // Encode must be Base64 over UTF-16LE text, because decoding it that way has to return the
        // script unchanged.
        Assert.Equal(apply, Encoding.Unicode.GetString(Convert.FromBase64String(DnsCommandBuilder.Encode(apply))));
    }

    [Fact]
    public void BackupsAreReadFromTheEnvelopeAndTheOlderShapes()
    {
        // The indented, camel-case envelope is the current shape. The next two lines feed in a
        // bare array and a single object, and both must still parse.
        var written = JsonSerializer.Serialize(new BackupEnvelope<IReadOnlyList<DnsBackup>>([Static, Dhcp]),
            new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        Assert.Equal(Comparable([Static, Dhcp]), Comparable(DnsCommandBuilder.ParseBackups(written)));
        Assert.Equal(Comparable([Static]), Comparable(DnsCommandBuilder.ParseBackups(JsonSerializer.Serialize(new[] { Static }))));
        Assert.Equal(Comparable([Dhcp]), Comparable(DnsCommandBuilder.ParseBackups(JsonSerializer.Serialize(Dhcp))));
    }

    [Fact]
    public void BackupServersMustAllBeIpv4()
    {
        Assert.True(DnsCommandBuilder.TryParseBackupServers(["10.0.0.1", "8.8.4.4"], out var servers));
        Assert.Equal(2, servers.Count);
        Assert.False(DnsCommandBuilder.TryParseBackupServers([], out _));
        // One IPv6 address makes the whole list fail, and so does an empty list or a host name.
        Assert.False(DnsCommandBuilder.TryParseBackupServers(["10.0.0.1", "fe80::1"], out _));
        Assert.False(DnsCommandBuilder.TryParseBackupServers(["dns.local"], out _));
    }

    [Fact]
    public void NoSavedLoginMeansNoSignedInSite()
    {
        var paths = new AppPaths(Directory.CreateTempSubdirectory().FullName);

        Assert.Empty(SiteLoginCookies.SignedInSites(SiteLoginCookies.FilePath(paths)));
    }

    [Fact]
    public async Task HistoryGivesBackTheEntriesNewestFirst()
    {
        var store = new HistoryStore(new AppPaths(Directory.CreateTempSubdirectory().FullName));
        var first = new HistoryEntry("https://a", "A", "/d", OutputKind.Mp4, DateTimeOffset.UnixEpoch, true, "/d/a.mp4");
        var second = first with { Url = "https://b", Title = "B", OutputKind = OutputKind.Mp3, Success = false, OutputFilePath = null };

        Assert.Empty(await store.LoadAsync());
        await store.AddAsync(first);
        await store.AddAsync(second);

        // The entry added last comes back first.
        Assert.Equal([second, first], await store.LoadAsync());
    }

    // Records compare their Servers lists by reference; compare their text instead.
    private static IEnumerable<string> Comparable(IEnumerable<DnsBackup> backups) =>
        backups.Select(b => (b with { Servers = [] }) + string.Join(",", b.Servers));
}

namespace DaldeTia.Core.Services;

/// <summary>An adapter's DNS before the app changed it: automatic (DHCP) or its static servers.</summary>
public sealed record DnsBackup(
    int InterfaceIndex,
    string InterfaceGuid,
    string InterfaceName,
    bool Automatic,
    IReadOnlyList<string> Servers,
    DateTimeOffset SavedAt);

/// <summary>The shape of the DNS backup file.</summary>
public sealed record BackupEnvelope<T>(T Backups);

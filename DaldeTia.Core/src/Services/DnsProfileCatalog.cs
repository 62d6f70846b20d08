using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public static class DnsProfileCatalog
{
    public static IReadOnlyList<string> GetIpv4Servers(DnsProfile profile) => profile switch
    {
        DnsProfile.Cloudflare => ["1.1.1.1", "1.0.0.1"],
        _ => ["8.8.8.8", "8.8.4.4"],
    };
}

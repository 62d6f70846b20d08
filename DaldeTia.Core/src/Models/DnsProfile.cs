/*
 * Selects one of two DNS profiles; Google is the default.
 */
namespace DaldeTia.Core.Models;

public enum DnsProfile
{
    Google = 0,
    Cloudflare = 1,
}

using System.Net;
using System.Net.Sockets;

namespace DaldeTia.Core.Services;

public static class NetworkProbe
{
    private const string ReferenceHost = "www.google.com";

    /// <summary>Whether a well-known host name resolves, i.e. DNS and the Internet answer.</summary>
    public static async Task<bool> CanResolveReferenceHostAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Only SocketException is turned into false. A cancelled token surfaces as
            // OperationCanceledException. Resolving proves only that DNS answers; no connection is
            // made.
            var addresses = await Dns.GetHostAddressesAsync(ReferenceHost, cancellationToken).ConfigureAwait(false);
            return addresses.Length > 0;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}

using System.Net;
using System.Net.Sockets;

namespace Dordator.Client.Runtime;

/// <summary>Reachability checks of a connection's route.</summary>
internal static class ConnectionDiagnostics
{
    /// <summary>
    /// True when a TCP connection to <paramref name="port"/> on one of
    /// <paramref name="addresses"/> (the addresses of <paramref name="host"/>) opens within
    /// <paramref name="timeout"/>.
    /// </summary>
    internal static async Task<bool> ProbeAsync(IPAddress[] addresses, string host, int port, TimeSpan timeout,
        CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        foreach (var address in addresses)
        {
            using var client = new TcpClient(address.AddressFamily);
            try
            {
                await client.ConnectAsync(address, port, deadline.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
            catch (SocketException) { }
        }
        return false;
    }
}

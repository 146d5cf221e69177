/*
 * Chooses the local port Mihomo will listen on by probing real TCP and UDP binds. Select derives
 * the bind address from the config's allow-LAN flag and tries the preferred port. It then either
 * reports the failure or walks through ports 1025 to 65535 with wraparound, skipping ports the
 * config already uses and the controller port. Occupied tells a busy port apart from a merely
 * denied one by consulting the system's active listener tables. The bind delegate defaults to Bind
 * and can be replaced by the caller.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Service;

internal static class MixedPortSelection
{
    private const int MinFallbackPort = 1025;

    public static int Select(JsonObject config, int preferred, int controller, RewriteRoute rewrite, bool allowFallback,
        CancellationToken ct = default, Func<IPAddress, int, int>? bind = null)
    {
        bind ??= Bind;
        var allowLan = config[CoreConfigurationPolicy.AllowLan]?.GetValue<bool>() ?? false;
        // With LAN access, the wildcard address is used (IPv6 dual-stack where supported);
        // otherwise only IPv4 loopback is probed.
        var address = allowLan ? (Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any) : IPAddress.Loopback;
        try { return bind(address, preferred); }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
        {
            // Without fallback, the preferred port must work. The failure is classed as occupied
            // when another listener is found, and as an allocation failure otherwise.
            if (!allowFallback)
            {
                if (Occupied(ex.SocketErrorCode, address, preferred))
                    throw new ConnectionFailureException(DiagnosticFailureCode.LocalPortOccupied, "用户配置的 Mihomo 监听端口已被其他进程占用。", ex.NativeErrorCode, null);
                throw new ConnectionFailureException(DiagnosticFailureCode.LocalPortAllocationFailed, "用户配置的 Mihomo 监听端口不可用。", ex.NativeErrorCode, ex);
            }
        }
        catch (SocketException)
        {
            // Socket errors other than AccessDenied and AddressAlreadyInUse are not treated as
            // port conflicts, so the preferred port is returned unchanged.
            return preferred;
        }

        var excluded = CoreConfigurationPolicy.RuntimeListenerPorts(config, rewrite);
        excluded.Add(controller);
        var candidate = preferred;
        var wildcardLoopbackVerified = false;
        try
        {
            // There are 64,511 attempts, one for each port from 1025 to 65535. For example,
            // preferred 7890 tries 7891 through 65535, then 1025 through 7889. The preferred port
            // itself is skipped when the walk comes back to it.
            for (var attempt = 1; attempt <= 65_536 - MinFallbackPort; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                candidate = NextCandidate(candidate);
                if (candidate == preferred || excluded.Contains(candidate)) continue;
                try { return bind(address, candidate); }
                catch (SocketException skip) when (skip.SocketErrorCode == SocketError.AddressAlreadyInUse) { }
                catch (SocketException skip) when (skip.SocketErrorCode == SocketError.AccessDenied)
                {
                    // On the first AccessDenied, binding port 0 lets the system pick a port, which
                    // confirms the address itself is usable. If that bind throws, the outer catch
                    // reports an allocation failure; if it succeeds, denied ports are simply
                    // skipped.
                    if (!wildcardLoopbackVerified)
                    {
                        bind(address, 0);
                        wildcardLoopbackVerified = true;
                    }
                }
            }
        }
        catch (SocketException ex)
        {
            throw new ConnectionFailureException(DiagnosticFailureCode.LocalPortAllocationFailed,
                "无法为 Mihomo 分配可用的本地监听端口。", ex.NativeErrorCode, ex);
        }
        throw new ConnectionFailureException(DiagnosticFailureCode.LocalPortAllocationFailed,
            "无法为 Mihomo 分配可用的本地监听端口。");
    }

    /// <summary>
    /// Ports below 1025 jump straight to 1025, and 65535 wraps to 1025. For example, 80 gives 1025,
    /// 8000 gives 8001, and 65535 gives 1025.
    /// </summary>
    internal static int NextCandidate(int port) => port is >= MinFallbackPort and not 65_535 ? port + 1
        : MinFallbackPort;

    /// <summary>
    /// Bind is only a probe: both sockets are disposed on return, so the port is free again
    /// afterward. TCP and UDP must both bind for the port to count, since a mixed listener needs
    /// both.
    /// </summary>
    private static int Bind(IPAddress address, int port)
    {
        using var stream = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        using var datagram = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        if (address.Equals(IPAddress.IPv6Any))
        {
            // Dual mode makes an IPv6 wildcard bind cover IPv4 as well.
            stream.DualMode = true;
            datagram.DualMode = true;
        }
        stream.ExclusiveAddressUse = true;
        datagram.ExclusiveAddressUse = true;
        var endpoint = new IPEndPoint(address, port);
        stream.Bind(endpoint);
        datagram.Bind(endpoint);
        // The requested port is returned as given, so a probe of port 0 returns 0.
        return endpoint.Port;
    }

    internal static bool IsLoopbackPortOccupied(SocketException error, int port)
        => Occupied(error.SocketErrorCode, IPAddress.Loopback, port);

    private static bool Occupied(SocketError error, IPAddress address, int port)
    {
        if (error == SocketError.AddressAlreadyInUse) return true;
        // AccessDenied alone does not prove a conflict. A TCP or UDP listener on the same port
        // must be found with an overlapping address: either side is a wildcard, the addresses are
        // equal, or the listener is an IPv4-mapped form of the address.
        if (error != SocketError.AccessDenied) return false;
        try
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            return properties.GetActiveTcpListeners().Any(endpoint =>
                endpoint.Port == port && (address.Equals(IPAddress.IPv6Any)
                    || address.Equals(IPAddress.Any) || endpoint.Address.Equals(address)
                    || endpoint.Address.Equals(IPAddress.Any) || endpoint.Address.Equals(IPAddress.IPv6Any)
                    || endpoint.Address.IsIPv4MappedToIPv6 && endpoint.Address.MapToIPv4().Equals(address)))
                || properties.GetActiveUdpListeners().Any(endpoint =>
                    endpoint.Port == port && (address.Equals(IPAddress.IPv6Any)
                        || address.Equals(IPAddress.Any) || endpoint.Address.Equals(address)
                        || endpoint.Address.Equals(IPAddress.Any) || endpoint.Address.Equals(IPAddress.IPv6Any)
                        || endpoint.Address.IsIPv4MappedToIPv6 && endpoint.Address.MapToIPv4().Equals(address)));
        }
        catch (NetworkInformationException) { return false; }
    }
}

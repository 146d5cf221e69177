/*
 * Queries the Windows IP helper TCP and UDP endpoint tables and decodes their raw rows into
 * Endpoint records holding local address, port, protocol and owning process ID. Read lists
 * listening TCP sockets and UDP sockets, while ConnectedLoopbackOwner finds the owner of an
 * established loopback connection between a client port and a server port. Both go through
 * ReadTables, which sizes, fetches and copies each native table, then ParseRows, which filters row
 * by row.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Dordator.Shared;

/// <summary>
/// Reads the native TCP/UDP endpoint tables so we can figure out what process is actually
/// listening on a port.
/// </summary>
public static class WindowsListenerTable
{
    private const uint Success = 0;
    private const uint InsufficientBuffer = 122;
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    /// <summary>
    /// Width of the state DWORD ahead of the local address in IPv4 TCP rows; IPv4 UDP and all IPv6
    /// rows start with the address.
    /// </summary>
    private const int MetadataSize = 4;

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", ExactSpelling = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order, uint family, uint tableClass, uint reserved);

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedUdpTable", ExactSpelling = true)]
    private static extern uint GetExtendedUdpTable(nint table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order, uint family, uint tableClass, uint reserved);

    [DllImport("iphlpapi.dll", EntryPoint = "GetTcpTable2", ExactSpelling = true)]
    private static extern uint GetTcpTable2(nint table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order);

    [DllImport("iphlpapi.dll", EntryPoint = "GetTcp6Table2", ExactSpelling = true)]
    private static extern uint GetTcp6Table2(nint table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order);

    /// <summary>
    /// Listener mode: TCP rows are kept only in the LISTEN state, UDP rows have no state, and a
    /// null processId keeps every owner.
    /// </summary>
    public static IReadOnlyList<Endpoint> Read(int? processId, bool tcpOnly = false) =>
        ReadTables(processId, tcpOnly, null, null);

    /// <summary>
    /// Finds the process owning the established loopback connection between the server port and the
    /// client port. Falls back to GetTcpTable2 if the extended table fails or has no matching row.
    /// </summary>
    public static int? ConnectedLoopbackOwner(int serverPort, int clientPort)
    {
        // Only Win32Exception is swallowed; an InvalidDataException from a malformed table still
        // reaches the caller, and a failure in the fallback is not caught.
        try
        {
            var owner = ReadTables(null, true, serverPort, clientPort).FirstOrDefault();
            if (owner != null) return owner.ProcessId;
        }
        catch (Win32Exception)
        {
        }
        return ConnectedLoopbackOwnerFromTcpTable2(serverPort, clientPort);
    }

    /// <summary>
    /// GetTcpTable2 rows are four bytes longer than extended rows, which ParseRows handles through
    /// tcpTable2.
    /// </summary>
    internal static int? ConnectedLoopbackOwnerFromTcpTable2(int serverPort, int clientPort)
        => ReadTables(null, true, serverPort, clientPort, tcpTable2: true)
            ?.FirstOrDefault()?.ProcessId;

    private static IReadOnlyList<Endpoint> ReadTables(
        int? processId, bool tcpOnly, int? serverPort, int? clientPort, bool tcpTable2 = false)
    {
        var result = new List<Endpoint>();
        // Order is IPv4 before IPv6 and TCP before UDP; in connection mode the first table with a
        // match returns early, so later tables are never queried.
        foreach (var ipv6 in new[] { false, true })
        {
            foreach (var udp in new[] { false, true })
            {
                if (ipv6 && !Socket.OSSupportsIPv6) continue;
                if (udp && tcpOnly) continue;

                // Fetch captures size, and each native call overwrites it with the byte count the
                // table needs.
                var size = 0u;
                uint Fetch(nint buffer)
                {
                    if (tcpTable2)
                        return ipv6 ? GetTcp6Table2(buffer, ref size, false) : GetTcpTable2(buffer, ref size, false);
                    return udp
                        ? GetExtendedUdpTable(buffer, ref size, false, (uint)(ipv6 ? AfInet6 : AfInet), 1, 0)
                        : GetExtendedTcpTable(buffer, ref size, false, (uint)(ipv6 ? AfInet6 : AfInet), serverPort != null ? 4u : 3u, 0);
                }

                // A null buffer makes the native call report only the required size, with an
                // insufficient-buffer status.
                var status = Fetch(0);
                for (var attempt = 0;; attempt++)
                {
                    // Attempts 0 to 3 allow four allocations; a size under the 4-byte row count or
                    // over 16 MiB also throws.
                    if (status != InsufficientBuffer || size is < 4 or > 16 * 1024 * 1024 || attempt >= 4)
                        throw new Win32Exception((int)status, L.ListenerTableQueryFailed());

                    var capacity = checked((int)size);
                    var buffer = Marshal.AllocHGlobal(capacity);
                    try
                    {
                        status = Fetch(buffer);
                        // The table grew between calls: finally frees this buffer and the next
                        // pass allocates the new size.
                        if (status == InsufficientBuffer) continue;
                        if (status != Success) throw new Win32Exception((int)status, L.ListenerTableQueryFailed());
                        if (size > capacity) throw new InvalidDataException(L.ListenerTableWrongSize());
                        var bytes = new byte[checked((int)size)];
                        Marshal.Copy(buffer, bytes, 0, bytes.Length);
                        result.AddRange(ParseRows(bytes, ipv6, udp, processId, serverPort, clientPort, tcpTable2));
                        if (serverPort != null && result.Count != 0) return result;
                        break;
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
            }
        }
        return result;
    }

    public static IReadOnlyList<Endpoint> Parse(byte[] bytes, bool ipv6, bool udp, int? processId) =>
        ParseRows(bytes, ipv6, udp, processId, null, null);

    private static IReadOnlyList<Endpoint> ParseRows(
        byte[] bytes, bool ipv6, bool udp, int? processId, int? serverPort, int? clientPort,
        bool tcpTable2 = false)
    {
        var rowSize = udp ? (ipv6 ? 28 : 12) : (ipv6 ? 56 : 24);
        var actualRowSize = ipv6 ? 20 : (udp ? 4 : 8);
        var addressOffset = (!ipv6 && !udp) ? MetadataSize : 0;
        // Taken before the widening, because TcpTable2 rows keep the PID in place and append four
        // bytes after it.
        var pidOffset = rowSize - 4;
        if (tcpTable2) rowSize += 4;
        if (bytes.Length < 4) throw new InvalidDataException(L.ListenerTableTooShort());
        var count = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        // Example: a 100-byte IPv4 TCP buffer holds (100 - 4) / 24 = 4 rows, so a count of 5
        // throws.
        if (count > (uint)((bytes.Length - 4) / rowSize)) throw new InvalidDataException(L.ListenerTableTooShort());
        var result = new List<Endpoint>();
        for (var i = 0; i < count; i++)
        {
            var row = bytes.AsSpan(4 + i * rowSize, rowSize);
            var pid = BinaryPrimitives.ReadInt32LittleEndian(row[pidOffset..]);
            if (processId != null && pid != processId.Value) continue;
            // State is at offset 0 in IPv4 rows and 48 in IPv6 rows; connection mode wants 5
            // (established).
            if (!udp && BinaryPrimitives.ReadUInt32LittleEndian(row[(ipv6 ? 48 : 0)..]) != (serverPort != null ? 5u : (uint)MIB_TCP_STATE.LISTEN)) continue;
            // Ports sit in network byte order in the low two bytes of their DWORD.
            var port = BinaryPrimitives.ReadUInt16BigEndian(row[actualRowSize..]);
            if (serverPort != null)
            {
                if (port != serverPort.Value || pid <= 0) continue;
                // Remote port is at 16 (IPv4) or 44 (IPv6); the remote address at 12 or 24 must be
                // loopback too.
                var remoteOffset = ipv6 ? actualRowSize + 24 : 16;
                if (BinaryPrimitives.ReadUInt16BigEndian(row[remoteOffset..]) != clientPort ||
                    !IsLoopback(new IPAddress(row.Slice(ipv6 ? 24 : 12, ipv6 ? 16 : 4))))
                    continue;
            }
            // IPv6 rows carry the scope ID right after the 16-byte address.
            var address = ipv6
                ? new IPAddress(row[..16], BinaryPrimitives.ReadUInt32LittleEndian(row[16..]))
                : new IPAddress(row.Slice(addressOffset, 4));
            if (serverPort == null || IsLoopback(address))
                result.Add(new(address, port, udp, pid));
        }
        return result;
    }

    private static bool IsLoopback(IPAddress address) =>
        address.Equals(IPAddress.Loopback) ||
        address.Equals(IPAddress.IPv6Loopback) ||
        (address.IsIPv4MappedToIPv6 && address.MapToIPv4().Equals(IPAddress.Loopback));

    private enum MIB_TCP_STATE : uint { LISTEN = 2 }
    public sealed record Endpoint(IPAddress Address, int Port, bool Udp, int ProcessId);
}

/*
 * Turns operating-system network and power notifications into Changed events for the connection
 * logic. Start subscribes to managed address and availability changes, native route changes and
 * suspend/resume callbacks. Network signals queue a ReadNetwork on the thread pool, which reads
 * the connected default routes through ReadSnapshot and publishes only when the result differs
 * from the last one. All state sits behind one gate lock, and Changed handlers run while that lock
 * is held. Registrations that fail with platform errors are skipped rather than failing Start, and
 * StopNotifications releases whatever was actually registered.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;

namespace Dordator.Client.Runtime;

/// <summary>Publishes native network and power callbacks as connection environment events.</summary>
internal sealed class ConnectionEnvironmentMonitor : IConnectionEnvironment
{
    private readonly object gate = new();
    /// <summary>
    /// The subscribed flags record which managed handlers StopNotifications must remove.
    /// </summary>
    private bool started, disposed, addressSubscribed, availabilitySubscribed;
    /// <summary>
    /// previous is the last published snapshot; lastAvailable is the last available one and
    /// survives outages, so a later recovery can be compared with it.
    /// </summary>
    private PhysicalNetworkSnapshot? previous;
    private PhysicalNetworkSnapshot? lastAvailable;
    /// <summary>
    /// Zero means no native registration is held.
    /// </summary>
    private nint routeNotification, powerNotification;
    /// <summary>
    /// The delegates are kept in fields so they stay reachable while native code holds pointers to
    /// them.
    /// </summary>
    private RouteCallback? routeCallback;
    private PowerCallback? powerCallback;
    /// <summary>
    /// Null until the first suspend or resume, and reset to null on stop.
    /// </summary>
    private bool? suspended;
    public event Action<ConnectionEnvironmentEvent>? Changed;
    public Task DelayAsync(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
    /// <summary>
    /// These init properties let a caller replace the snapshot reader and every subscribe and
    /// unregister step at construction.
    /// </summary>
    internal Func<PhysicalNetworkSnapshot> SnapshotReader { get; init; } = ReadSnapshot;
    internal Action<bool> AddressNotifications { get; init; }
    internal Action<bool> AvailabilityNotifications { get; init; }
    internal Func<RouteCallback, nint> RegisterRoute { get; init; } = callback =>
    {
        // Family 0 covers IPv4 and IPv6 routes, and false skips an initial callback because Start
        // reads the network itself.
        uint result = NotifyRouteChange2(0, callback, nint.Zero, false, out var handle);
        if (result != success) throw new Win32Exception((int)result);
        return handle;
    };
    internal Func<PowerCallback, nint> RegisterPower { get; init; } = callback =>
    {
        var subscription = new PowerSubscription { Callback = callback };
        // The flag marks the recipient as a callback structure; the handle is kept for
        // PowerUnregisterSuspendResumeNotification.
        uint result = PowerRegisterSuspendResumeNotification(deviceNotifyCallroutine, in subscription, out var handle);
        if (result != success) throw new Win32Exception((int)result);
        return handle;
    };
    internal Action<nint> UnregisterRoute { get; init; } = handle => _ = CancelMibChangeNotify2(handle);
    internal Action<nint> UnregisterPower { get; init; } = handle => _ = PowerUnregisterSuspendResumeNotification(handle);
    public ConnectionEnvironmentMonitor()
    {
        // Assigned in the constructor because these lambdas refer to instance handlers.
        AddressNotifications = subscribe =>
        {
            if (subscribe) NetworkChange.NetworkAddressChanged += AddressChanged;
            else NetworkChange.NetworkAddressChanged -= AddressChanged;
        };
        AvailabilityNotifications = subscribe =>
        {
            if (subscribe) NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;
            else NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
        };
    }
    public void Start()
    {
        try
        {
            // Each registration goes through TryRegister, so an unavailable platform feature is
            // simply left unsubscribed; started is set first so the closing ReadNetwork is not
            // skipped.
            lock (gate) { if (started || disposed) return; started = true; addressSubscribed = SubscribeManaged(AddressNotifications); availabilitySubscribed = SubscribeManaged(AvailabilityNotifications); routeCallback = (_, _, _) => QueueRead(); TryRegister(() => routeNotification = RegisterRoute(routeCallback)); powerCallback = PowerChanged; TryRegister(() => powerNotification = RegisterPower(powerCallback)); }
            // Runs outside the lock block but takes gate itself, publishing the first snapshot.
            ReadNetwork();
        }
        catch
        {
            // Any other failure undoes what was registered; disposed stays false, so Start can run
            // again.
            StopNotifications();
            throw;
        }
    }
    private static bool TryRegister(Action subscribe)
    {
        try
        {
            subscribe();
            return true;
        }
        catch (Exception error) when (EnvironmentUnavailable(error))
        {
            // Only the exception types in EnvironmentUnavailable are absorbed; anything else
            // propagates.
            return false;
        }
    }
    private static bool SubscribeManaged(Action<bool> subscribe)
    {
        // If adding the handler fails, it tries to remove it; when that removal also fails, the
        // handler counts as subscribed so StopNotifications tries again.
        if (TryRegister(() => subscribe(true))) return true;
        return !TryRegister(() => subscribe(false));
    }
    private static bool EnvironmentUnavailable(Exception error) =>
        error is Win32Exception or InvalidOperationException or NotSupportedException or UnauthorizedAccessException or SecurityException or DllNotFoundException or EntryPointNotFoundException;
    private void AddressChanged(object? sender, EventArgs args) => QueueRead();
    private void AvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args) => QueueRead();
    /// <summary>
    /// Callback threads return at once; the read takes the lock and raises events on a pool thread.
    /// </summary>
    private void QueueRead() => ThreadPool.QueueUserWorkItem(_ => ReadNetwork());
    private uint PowerChanged(nint context, uint type, nint setting)
    {
        try
        {
            // Other power event types are acknowledged and ignored.
            if (type is not (suspend or resumeSuspend or resumeAutomatic)) return success;
            lock (gate)
            {
                var value = type == suspend;
                // Repeated states are dropped: if resumeSuspend and then resumeAutomatic both
                // arrive, the second finds suspended already false and returns.
                if (!started || disposed || suspended is { } current && current == value) return success;
                suspended = value;
                // On resume the network is re-read first, so any Network event comes before
                // Resumed; gate is reentrant, so the nested lock is fine.
                if (!value) ReadNetwork();
                Changed?.Invoke(new(value ? ConnectionEnvironmentKind.Suspended : ConnectionEnvironmentKind.Resumed, false, false));
            }
            return success;
        }
        catch (Exception)
        {
            // Exceptions are not let out into the native caller; a non-success code is returned
            // instead.
            return 31;
        }
    }
    private void ReadNetwork()
    {
        lock (gate)
        {
            // Queued reads that run after stop or dispose return here.
            if (!started || disposed) return;
            PhysicalNetworkSnapshot current;
            try
            {
                current = SnapshotReader();
            }
            catch (Exception error) when (EnvironmentUnavailable(error))
            {
                // A failed read leaves previous unchanged, so the next signal compares with the
                // old state.
                return;
            }
            if (current == previous) return;
            // Example: available on snapshot A, then unavailable, then available on B gives
            // recovered true; returning to A gives false, and so does the very first available
            // snapshot.
            bool recovered = current.Available && lastAvailable is not null && current != lastAvailable;
            if (current.Available) lastAvailable = current;
            previous = current;
            Changed?.Invoke(new(ConnectionEnvironmentKind.Network, current.Available, recovered));
        }
    }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // Set under the lock so queued reads and power callbacks stop before the handles are
            // released.
            disposed = true;
        }
        StopNotifications();
    }
    private void StopNotifications()
    {
        nint route, power;
        RouteCallback? routeRoot;
        PowerCallback? powerRoot;
        bool address, availability;
        // State is cleared and the handles are taken under the lock, so a second call finds
        // nothing to release.
        lock (gate)
        {
            started = false;
            previous = null;
            lastAvailable = null;
            suspended = null;
            address = addressSubscribed; addressSubscribed = false;
            availability = availabilitySubscribed; availabilitySubscribed = false;
            route = routeNotification; routeNotification = nint.Zero;
            power = powerNotification; powerNotification = nint.Zero;
            routeRoot = routeCallback; powerRoot = powerCallback;
        }
        // Nested finally blocks make each release run even if an earlier one throws.
        try
        {
            try
            {
                if (address) AddressNotifications(false);
            }
            finally
            {
                if (availability) AvailabilityNotifications(false);
            }
        }
        finally
        {
            try
            {
                if (route != nint.Zero) UnregisterRoute(route);
            }
            finally
            {
                try
                {
                    if (power != nint.Zero) UnregisterPower(power);
                }
                finally
                {
                    // Keep the native callbacks alive until both registrations are cancelled.
                    GC.KeepAlive(routeRoot); GC.KeepAlive(powerRoot);
                }
            }
        }
    }
    /// <summary>
    /// Builds one candidate per connected, up adapter that owns a non-loopback IPv4 or IPv6 default
    /// route.
    /// </summary>
    internal static PhysicalNetworkSnapshot ReadSnapshot()
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        var candidates = new List<PhysicalNetworkCandidate>();
        uint result = GetIpForwardTable2(0, out var table);
        if (result != success) throw new Win32Exception((int)result);
        try
        {
            int count = Marshal.ReadInt32(table);
            // Counts outside this range raise InvalidOperationException, which ReadNetwork treats
            // as unavailable and skips.
            if (count is < 0 or > 100_000) throw new InvalidOperationException("Native route table returned an invalid entry count.");
            // The documented output is a packed variable-size row array beginning at +8:
            // Count occupies the first four bytes, followed by four padding bytes.
            for (int index = 0; index < count; index++)
            {
                // Rows are read at a stride of Marshal.SizeOf<ForwardRow>(), which is 104.
                var row = Marshal.PtrToStructure<ForwardRow>(table + 8 + index * Marshal.SizeOf<ForwardRow>());
                // Only default routes (prefix length 0) are kept.
                if (row.PrefixLength != 0 || row.Family is not (ipv4 or ipv6) || row.Loopback != 0) continue;
                var family = row.Family == ipv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
                foreach (var adapter in interfaces)
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up || !adapter.Supports(row.Family == ipv4 ? NetworkInterfaceComponent.IPv4 : NetworkInterfaceComponent.IPv6)) continue;
                    var properties = adapter.GetIPProperties();
                    // The adapter is matched to the route by its per-family interface index.
                    long index2 = row.Family == ipv4 ? properties.GetIPv4Properties().Index : properties.GetIPv6Properties().Index;
                    if (index2 != row.InterfaceIndex) continue;
                    var rows = new IpInterfaceRow { Family = row.Family, Luid = row.Luid };
                    result = GetIpInterfaceEntry(ref rows);
                    if (result != success) throw new Win32Exception((int)result);
                    // The native interface row supplies the connected flag and an interface metric
                    // that is added to the route metric.
                    if (rows.Connected == 0) continue;
                    var next = row.Family == ipv4 ? BitConverter.GetBytes(row.NextHopV4) : new byte[16];
                    if (row.Family == ipv6)
                    {
                        _ = BitConverter.TryWriteBytes(next.AsSpan(0, 8), row.NextHopV6A);
                        _ = BitConverter.TryWriteBytes(next.AsSpan(8, 8), row.NextHopV6B);
                    }
                    string gateway = new IPAddress(next).ToString();
                    // Sorted, distinct addresses joined with '|' make the string independent of
                    // the order the adapter reports them in; IPv4 gets prefix 0, which
                    // AddressIdentity leaves unchanged.
                    string[] addresses = [.. properties.UnicastAddresses
                        .Where(x => x.Address.AddressFamily == family)
                        .Select(x => AddressIdentity(x.Address, family == AddressFamily.InterNetworkV6 ? x.PrefixLength : 0)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
                    candidates.Add(new(row.Family, adapter.Id, adapter.Name, adapter.NetworkInterfaceType, (ulong)row.Metric + rows.Metric, gateway, string.Join('|', addresses)));
                }
            }
        }
        finally { FreeMibTable(table); }
        return PhysicalNetworkSnapshot.Create(candidates);
    }
    internal static string AddressIdentity(IPAddress address, int prefixLength)
    {
        // Non-IPv6 addresses and out-of-range prefixes come back as plain text.
        if (address.AddressFamily != AddressFamily.InterNetworkV6 || prefixLength is < 0 or > 128) return address.ToString();
        var bytes = address.GetAddressBytes();
        int whole = prefixLength / 8, partial = prefixLength % 8;
        // Example: 2001:db8:1234:5678::1 with prefix 60 gives whole 7 and partial 4; byte 7
        // becomes 0x70, bytes 8 to 15 are cleared, and the result is 2001:db8:1234:5670::/60.
        if (partial != 0) bytes[whole++] &= (byte)(0xff << 8 - partial);
        Array.Clear(bytes, whole, bytes.Length - whole);
        return new IPAddress(bytes) + "/" + prefixLength;
    }
    private const uint success = 0, suspend = 4, resumeSuspend = 7, resumeAutomatic = 18, deviceNotifyCallroutine = 2;
    private const ushort ipv4 = 2, ipv6 = 23;
    /// <summary>
    /// Winapi marshaling lets these delegates be passed to the native registration calls as
    /// function pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void RouteCallback(nint context, nint row, int kind);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate uint PowerCallback(nint context, uint type, nint setting);
    [StructLayout(LayoutKind.Sequential)] internal struct PowerSubscription { public PowerCallback Callback; public nint Context; }
    [StructLayout(LayoutKind.Explicit, Size = 104)] internal struct ForwardRow { // MIB_IPFORWARD_ROW2 on x64
        [FieldOffset(0)] public ulong Luid;
        [FieldOffset(8)] public uint InterfaceIndex;
        [FieldOffset(12)] public ushort Family;
        [FieldOffset(48)] public uint NextHopV4;
        [FieldOffset(52)] public ulong NextHopV6A;
        [FieldOffset(60)] public ulong NextHopV6B;
        [FieldOffset(40)] public byte PrefixLength;
        [FieldOffset(92)] public byte Loopback;
        [FieldOffset(84)] public uint Metric;
    }
    [StructLayout(LayoutKind.Explicit, Size = 168)] internal struct IpInterfaceRow { [FieldOffset(0)] public ushort Family; [FieldOffset(8)] public ulong Luid; [FieldOffset(148)] public uint Metric; [FieldOffset(156)] public byte Connected; } // MIB_IPINTERFACE_ROW on x64
    [DllImport("powrprof.dll", ExactSpelling = true)] private static extern uint PowerRegisterSuspendResumeNotification(uint flags, in PowerSubscription recipient, out nint handle);
    [DllImport("powrprof.dll", ExactSpelling = true)] private static extern uint PowerUnregisterSuspendResumeNotification(nint handle);
    [DllImport("iphlpapi.dll", ExactSpelling = true)] private static extern uint GetIpForwardTable2(ushort family, out nint table);
    [DllImport("iphlpapi.dll", ExactSpelling = true)] private static extern uint GetIpInterfaceEntry(ref IpInterfaceRow row);
    [DllImport("iphlpapi.dll", ExactSpelling = true)] private static extern void FreeMibTable(nint table);
    [DllImport("iphlpapi.dll", ExactSpelling = true)] private static extern uint NotifyRouteChange2(ushort family, RouteCallback callback, nint context, [MarshalAs(UnmanagedType.U1)] bool initial, out nint handle);
    [DllImport("iphlpapi.dll", ExactSpelling = true)] private static extern uint CancelMibChangeNotify2(nint handle);
}

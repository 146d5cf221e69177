/*
 * Works out which TCP and UDP endpoints a configuration should make a process listen on, then
 * polls that process's listener table until they all appear. Expected builds Endpoint records from
 * top-level port settings and a listener array. WaitAsync compares them with Read(processId)
 * through Matches. The mixed port is handled apart: it can end the wait at once, or be confirmed
 * by ConfirmLocalProxyAsync before its loopback endpoints become required. CheckDnsListener adds a
 * separate check that a DNS endpoint is owned on both protocols.
 */
using System.ComponentModel;
using System.Net;
using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Service;

internal static class InboundReadiness
{
    /// <summary>
    /// Record equality lets the HashSet in WaitAsync drop duplicate address, port and protocol
    /// triples.
    /// </summary>
    internal sealed record Endpoint(IPAddress Address, int Port, bool Udp);

    internal static IReadOnlyList<Endpoint> Expected(JsonObject configuration)
    {
        List<Endpoint> endpoints = [];
        // The ternary applies to the whole `?? false` result, so a missing or false flag binds the
        // top-level ports to loopback and a true flag binds them to any address.
        IPAddress listen = configuration[Messages.H()]?.GetValue<bool>() ?? false ? IPAddress.Any : IPAddress.Loopback;
        foreach (string key in new[] { Messages.h(), Messages.I(), Messages.i() })
        {
            // A missing, zero or negative port is skipped. A port such as 7890 adds a TCP
            // endpoint, and for every key except the second it also adds a UDP endpoint.
            if (configuration[key]?.GetValue<int>() is int port and > 0)
            {
                endpoints.Add(new(listen, port, false));
                if (key != Messages.I()) endpoints.Add(new(listen, port, true));
            }
        }
        // Without a listener array, only the top-level endpoints are returned.
        if (configuration[Messages.J()] is not JsonArray listeners) return endpoints;
        foreach (JsonObject item in listeners.OfType<JsonObject>())
        {
            // IPAddress.Parse throws on a malformed address, which aborts the whole computation.
            IPAddress address = IPAddress.Parse(item[Messages.j()].GetValue<string>()!);
            string type = item[Messages.K()].GetValue<string>()!;
            // Some types are UDP-only by type alone; others are UDP-only only when a nested flag
            // or value is set.
            bool udpOnly = type == Messages.k() || type == Messages.L() || type == Messages.l() || type == Messages.M()
                || type == Messages.m() && item[Messages.N()]?.GetValue<string>() == Messages.n()
                || type == Messages.O() && item[Messages.o()]?[Messages.P()]?.GetValue<bool>() == true
                || type == Messages.p() && item[Messages.Q()]?[Messages.P()]?.GetValue<bool>() == true;
            bool tcp = !udpOnly;
            // For three types, UDP is also added next to TCP when a flag is true.
            bool udp = udpOnly || (type == Messages.q() || type == Messages.R() || type == Messages.p()) && item[Messages.r()]?.GetValue<bool>() == true;
            // For two types, a non-empty array replaces both flags: an entry matching one prefix
            // enables TCP and an entry matching the other enables UDP, ignoring case.
            if ((type == Messages.S() || type == Messages.s()) && item[Messages.T()] is JsonArray { Count: > 0 } values)
            {
                tcp = values.Any(n => n?.GetValue<string>().StartsWith(Messages.Cy(), StringComparison.OrdinalIgnoreCase) == true);
                udp = values.Any(n => n?.GetValue<string>().StartsWith(Messages.r(), StringComparison.OrdinalIgnoreCase) == true);
            }
            // Ports are computed from a configuration holding only this listener, so they are tied
            // to its own address and protocols. The deep clone is needed because a JsonNode can
            // have only one parent.
            foreach (int port in CoreConfigurationPolicy.AdditionalInboundPorts(new() { [Messages.J()] = new JsonArray(item.DeepClone()) }))
            {
                if (tcp) endpoints.Add(new(address, port, false));
                if (udp) endpoints.Add(new(address, port, true));
            }
        }
        return endpoints;
    }

    /// <summary>
    /// A socket that also satisfies another required endpoint does not count, so the DNS endpoint
    /// must be owned on its own. The issue flags say which protocol is missing.
    /// </summary>
    internal static DnsListenerIssue? CheckDnsListener(IPEndPoint? dns, IReadOnlyList<Endpoint> required, IReadOnlyList<Endpoint> owned)
    {
        if (dns is null) return null;
        bool tcp = HasOwnedEndpoint(false);
        bool udp = HasOwnedEndpoint(true);
        return tcp && udp ? null : new(dns.ToString(), !tcp, !udp);

        bool HasOwnedEndpoint(bool listenerUdp)
        {
            Endpoint endpoint = new(dns.Address, dns.Port, listenerUdp);
            return owned.Any(actual => Matches(endpoint, actual) && !required.Any(other => Matches(other, actual)));
        }
    }

    internal static Task<DnsListenerIssue?> WaitAsync(IReadOnlyList<Endpoint> expected, int mixedPort, int processId, Func<bool> exited, CancellationToken ct, IPEndPoint? dns = null, bool allowLocalProxyProbe = false, bool mixedConnectionVerified = false)
    {
        // If the mixed port is expected and the process already listens on it on either protocol,
        // the wait succeeds at once.
        if (expected.Any(e => e.Port == mixedPort) && Read(processId).Any(e => e.Port == mixedPort)) return Task.FromResult<DnsListenerIssue?>(null);
        HashSet<Endpoint> required = expected.Where(e => e.Port != mixedPort).ToHashSet();
        // With nothing else required, the empty owned list means any DNS endpoint is reported as
        // missing on both protocols.
        if (required.Count == 0) return Task.FromResult(CheckDnsListener(dns, expected, []));
        return Task.Run<DnsListenerIssue?>(async () =>
        {
            using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bool mixedProbeInProgress = false;
            Task<bool>? mixedProbe = null;
            // An already verified mixed connection makes loopback TCP and UDP on that port
            // required.
            if (mixedConnectionVerified) { required.Add(new(IPAddress.Loopback, mixedPort, false)); required.Add(new(IPAddress.Loopback, mixedPort, true)); }
            while (!ct.IsCancellationRequested)
            {
                if (exited()) throw new InvalidOperationException(Messages.ClassExexereadysu());
                IReadOnlyList<Endpoint> actual = Read(processId);
                if (!mixedConnectionVerified && !required.Any(e => e.Port == mixedPort) && expected.Any(e => e.Port == mixedPort && actual.Any(a => Matches(e, a))))
                {
                    if (!actual.Any(e => e.Port == mixedPort && !e.Udp)) required.RemoveWhere(e => e.Port == mixedPort && e.Udp);
                    else if (mixedProbe is null)
                    {
                        // If probing is not allowed, the wait ends with an issue that has both
                        // protocols marked missing.
                        if (!allowLocalProxyProbe) return new("本地代理", true, true);
                        mixedProbeInProgress = true;
                        // The continue skips the delay for this pass. A probe that returns false
                        // clears mixedProbe, so a new probe starts on the next pass.
                        mixedProbe = Task.Run(() => ConfirmLocalProxyAsync(mixedPort, processId, ct), ct);
                        continue;
                    }
                }
                if (mixedProbe?.IsCompleted == true)
                {
                    mixedProbeInProgress = false;
                    // Result is read only after completion. A faulted or cancelled probe rethrows
                    // here, wrapped in an AggregateException.
                    if (mixedProbe.Result) { actual = Read(processId); if (actual.Any(e => e.Port == mixedPort)) { required.Add(new(IPAddress.Loopback, mixedPort, false)); required.Add(new(IPAddress.Loopback, mixedPort, true)); } }
                    mixedProbe = null;
                }
                DnsListenerIssue? dnsIssue = CheckDnsListener(dns, expected, actual);
                if ((!required.Any() || required.All(e => actual.Any(a => Matches(e, a)))) && dnsIssue is null) { source.Cancel(); return null; }
                // The loop polls every 100 ms. Cancellation returns the latest DNS issue instead
                // of throwing.
                try { await Task.Delay(100, ct); } catch (OperationCanceledException) when (ct.IsCancellationRequested || !mixedProbeInProgress) { return dnsIssue; }
            }
            // This is reached when cancellation is seen between passes. Only the DNS check is
            // repeated here.
            return CheckDnsListener(dns, expected, Read(processId));
        }, ct);
    }

    private static async Task<bool> ConfirmLocalProxyAsync(int port, int processId, CancellationToken ct)
    {
        // Returns false when another process already holds UDP on this port at loopback, any
        // address, or IPv4-mapped loopback.
        if (WindowsListenerTable.Read(null, false).Any(e => e.Port == port && e.Udp && e.ProcessId != processId && (e.Address.Equals(IPAddress.Loopback) || e.Address.Equals(IPAddress.Any) || e.Address.Equals(IPAddress.IPv6Any) || e.Address.IsIPv4MappedToIPv6 && e.Address.MapToIPv4().Equals(IPAddress.Loopback)))) return false;
        try { await LocalProxyConnection.VerifyAsync(port, processId, ct); return true; }
        catch (Exception ex) when (ex is ConnectionFailureException or IOException or Win32Exception or InvalidDataException) { return false; }
    }

    internal static bool Matches(Endpoint expected, Endpoint actual) => expected.Port == actual.Port && expected.Udp == actual.Udp &&
        (expected.Address.Equals(actual.Address) || expected.Address.Equals(IPAddress.Any) && actual.Address.Equals(IPAddress.IPv6Any));

    internal static IReadOnlyList<Endpoint> Read(int processId) => WindowsListenerTable.Read(processId, false).Select(e => new Endpoint(e.Address, e.Port, e.Udp)).ToArray();

    internal static IReadOnlyList<Endpoint> Parse(byte[] bytes, bool ipv6, bool udp, int processId)
        => WindowsListenerTable.Parse(bytes, ipv6, udp, processId).Select(e => new Endpoint(e.Address, e.Port, e.Udp)).ToArray();
}

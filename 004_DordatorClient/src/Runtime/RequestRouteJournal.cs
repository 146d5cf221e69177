/*
 * Records recent outgoing request attempts and later ties each one to the proxy chain that a
 * connection list reports for it. Begin queues an attempt, keeping at most 96 entries.
 * ConnectAsync, used as a connect callback, reads an attempt stored on the request options under
 * AttemptKey and records the socket's local endpoint on it. ObserveConnections matches reported
 * TCP connections to attempts by source address and port, destination and time window, and Finish
 * closes that window. Each Attempt is locked on itself whenever its mutable fields are read or
 * written, and the queue lock is always taken before any attempt lock.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

/// <summary>Keeps recent request attempts and matches them to the proxy chains reported for their connections.</summary>
internal sealed class RequestRouteJournal
{
    internal static readonly HttpRequestOptionsKey<Attempt> AttemptKey = new("DordatorRouteAttempt");
    private readonly Queue<Attempt> attempts = new();
    private long sequence;

    /// <summary>
    /// Because the increment happens before the value is returned, ids start at 1 and stay unique
    /// across threads.
    /// </summary>
    internal long NextRequest() { return Interlocked.Increment(ref sequence); }
    internal Attempt Begin(long id, string purpose, Uri uri, SubscriptionRoute route, string? named = null, int index = 0)
    {
        // A supplied named proxy takes precedence over the route kind, and its label is stripped
        // of control characters and cut to 100 characters.
        string entry = named != null ? R.NamedProxyPrefix + SafeLabel(named) : route.Kind == SubscriptionRouteKind.Direct ? R.RouteDirect : route.Kind == SubscriptionRouteKind.Local ? R.RouteLocal : R.RouteUpstream;
        Attempt result = new(id, purpose, uri, entry, index);
        lock (attempts)
        {
            while (attempts.Count >= 96) attempts.Dequeue();
            attempts.Enqueue(result);
        }
        return result;
    }

    internal static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, ct).ConfigureAwait(false);
            // The local endpoint is recorded only when the request carries an attempt; its port is
            // the key that ObserveConnections matches on.
            if (context.InitialRequestMessage.Options.TryGetValue(AttemptKey, out Attempt? attempt) && socket.LocalEndPoint is IPEndPoint source)
            { lock (attempt) { attempt.Source = source; } }
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }

    internal void ObserveConnections(JsonArray? connections)
    {
        if (connections == null || connections.Count == 0) return;
        // Only attempts that have a source but no chain yet are copied out, so the queue lock is
        // not held while the JSON is parsed.
        Attempt[] pending; lock (attempts) pending = [.. attempts.Where(a => { lock (a) return a.Source != null && a.Chain == null; })];
        if (pending.Length == 0) return;
        // Grouping by local port gives each connection its candidates directly; several attempts
        // can share a port when local ports are reused over time.
        var lookup = pending.ToLookup(a => a.Source!.Port);
        foreach (JsonObject connection in connections.OfType<JsonObject>())
        {
            if (connection["metadata"] is not JsonObject metadata || metadata["network"]?.ToString() != "tcp") continue;
            if (!int.TryParse(metadata["sourcePort"]?.ToString(), out int port) || !lookup.Contains(port)) continue;
            if (!IPAddress.TryParse(metadata["sourceIP"]?.ToString(), out IPAddress? address)) continue;
            if (!int.TryParse(metadata["destinationPort"]?.ToString(), out int destinationPort)) continue;
            if (!DateTimeOffset.TryParse(connection["start"]?.ToString(), out DateTimeOffset start)) continue;
            if (connection["chains"] is not JsonArray chains || chains.Count == 0) continue;
            // The host name is preferred and the destination IP is the fallback, compared
            // case-insensitively with the request's host.
            string? destination = metadata["host"]?.ToString(); if (string.IsNullOrEmpty(destination)) destination = metadata["destinationIP"]?.ToString();
            foreach (Attempt attempt in lookup[port])
            {
                lock (attempt)
                {
                    // Mapping both addresses to IPv6 lets an IPv4 source match its IPv4-mapped
                    // IPv6 form. The connection must start no earlier than the attempt and, once
                    // the attempt has finished, no later than its end. An unfinished attempt has
                    // an open window, and an attempt that already has a chain is skipped, so the
                    // first match wins.
                    if (attempt.Chain != null || attempt.Source == null || !address.MapToIPv6().Equals(attempt.Source.Address.MapToIPv6()) || attempt.Port != destinationPort || !string.Equals(destination, attempt.Host, StringComparison.OrdinalIgnoreCase) || start < attempt.Start || attempt.End is { } end && start > end) continue;
                    // At most 8 chain entries are joined, each cleaned like other labels, and a
                    // null entry is shown as R.Direct.
                    attempt.Chain = string.Join(R.RouteArrow, chains.Select(n => SafeLabel(n?.ToString() ?? R.Direct)).Take(8));
                    attempt.ViaTun = string.Equals(metadata["type"]?.ToString(), R.TunType, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }
    internal void Clear() { lock (attempts) attempts.Clear(); }
    private static string SafeLabel(string value) => string.Concat(value.Where(c => !char.IsControl(c)).Take(100));
    /// <summary>
    /// Attempts are listed newest first. Example: an attempt begun with index 2 has Number 3 and is
    /// shown as retry 2.
    /// </summary>
    internal string[] Lines(Func<string, string>? translate = null)
    { string T(string s) => translate?.Invoke(s) ?? s; lock (attempts) return [.. attempts.Reverse().Select(a => { lock (a) { string entry = a.Entry.StartsWith(R.NamedProxyPrefix, StringComparison.Ordinal) ? T(R.NamedProxy) + R.NamedProxySeparator + a.Entry[5..] : T(a.Entry), number = a.Number == 1 ? T(R.Initial) : T(R.Retry) + R.NamedProxySeparator + (a.Number - 1); return $"{a.Start:T} #{a.Id} {T(a.Purpose)} {a.Host} {number}→{entry} {T(a.Result)} {a.Milliseconds}ms" + (a.Chain == null ? T(R.ChainUnmatched) : (a.ViaTun ? R.TunChain : R.Chain) + a.Chain); } })]; }
    /// <summary>
    /// Named-proxy entries are replaced by a redaction value, and the chain is reduced to whether
    /// one was matched.
    /// </summary>
    internal object[] ForExport() { lock (attempts) return [.. attempts.Select(a => { lock (a) return new { attempt = a.Id, number = a.Number, purpose = a.Purpose, time = a.Start, host = a.Entry.StartsWith(R.NamedProxyPrefix, StringComparison.Ordinal) ? R.RedactedRequired : a.Entry, result = a.Result, ms = a.Milliseconds, chain = a.Chain != null, tun = a.ViaTun }; })]; }
    internal sealed class Attempt
    {
        internal readonly long Id;
        internal readonly int Number;
        internal readonly string Purpose;
        internal readonly string Host;
        internal readonly string Entry;
        internal readonly int Port;
        internal readonly DateTimeOffset Start;
        /// <summary>
        /// The stopwatch timestamp measures elapsed time without being affected by wall-clock
        /// changes, while Start is kept for display and matching.
        /// </summary>
        private readonly long started;
        internal string Result;
        internal long Milliseconds;
        internal IPEndPoint? Source;
        internal string? Chain;
        internal bool ViaTun;
        internal DateTimeOffset? End;
        public Attempt(long id, string purpose, Uri uri, string entry, int index) { Id = id; Number = index + 1; Purpose = purpose; Host = uri.IdnHost; Entry = entry; Port = uri.Port; Start = DateTimeOffset.UtcNow; started = System.Diagnostics.Stopwatch.GetTimestamp(); Result = R.Pending; }
        /// <summary>
        /// Setting End closes the time window that ObserveConnections uses for matching.
        /// </summary>
        internal void Finish(string result) { lock (this) { Result = result; End = DateTimeOffset.UtcNow; Milliseconds = (long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds; } }
    }
}

/*
 * Defines the nested state types ClientController uses for node detection, geo scheduling, node
 * selection and latency tracking. The three scope records bundle a profile, settings, account,
 * counter and revision values, and compare by value over all their members. NodeDetectionSession
 * holds one run's id, scope, target, options, cancellation source, core and configuration, plus
 * mutable run, cleanup and geo-plan state. LatencyState keeps the newest delay reading per
 * endpoint and test URL pair after a cutoff time, plus per-group test URLs read from a proxies
 * object.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private sealed partial record FolderSyncScope;
    private sealed record NodeDetectionScope(
        StoredProfile Profile, ClientSettings Settings, string AccountIdentity,
        long AuthenticationIntent, string InventoryRevision,
        long ConnectionGeneration, long Intent, ConnectionPhase Phase,
        string GeoRevision);
    private sealed record GeoSchedule(
        StoredProfile Profile, ClientSettings Settings, string Account, string AccountScope,
        object Backend, object Session, long Authentication, long Generation, TimeSpan Interval,
        DateTimeOffset NextAttempt, DateTimeOffset ObservedAt, bool Authenticated,
        bool Guest, string? Email);
    private sealed partial record NodeSelectionScope(
        string? ProfileId, string? ProfileRevision, string? Identity,
        long AuthenticationIntent, string? InventoryRevision,
        ConnectionPhase Phase, string Mode, long ConnectionGeneration);
    private sealed class NodeDetectionSession(
        Guid id, NodeDetectionScope scope,
        NodeInventoryTarget target, NodeDetectionOptions options,
        CancellationTokenSource cancellation, INodeDetectionCore core,
        string configuration)
    {
        internal Guid Id => id;
        internal NodeDetectionScope Scope => scope;
        internal NodeInventoryTarget Target => target;
        internal NodeDetectionOptions Options => options;
        internal CancellationTokenSource Cancellation => cancellation;
        internal INodeDetectionCore Core => core;
        internal string Configuration => configuration;
        internal Task? Run { get; set; }
        /// <summary>
        /// The semaphore starts with one free slot, so at most one caller holds Cleanup at a time.
        /// </summary>
        internal SemaphoreSlim Cleanup { get; } = new(1);
        internal bool Cleaned { get; set; }
        internal GeoRuntimePlan? GeoPlan { get; set; }
        /// <summary>
        /// Holds only 0 or 1; the Volatile read and Interlocked exchange let concurrent callers
        /// agree on a single first publisher.
        /// </summary>
        private int faultPublished;
        /// <summary>True once a fault of this run was published; a later cancel then does nothing.</summary>
        internal bool IsFaultPublished => Volatile.Read(ref faultPublished) != 0;
        /// <summary>Claims the one fault publication of this run: true for the first caller only.</summary>
        internal bool TakeFaultPublication() => Interlocked.Exchange(ref faultPublished, 1) == 0;
    }
    private sealed class LatencyState(string? fingerprint,
        LatencyPolicy policy, DateTimeOffset historyAfter)
    {
        public string? Fingerprint => fingerprint;
        public LatencyPolicy Policy => policy;
        public DateTimeOffset HistoryAfter => historyAfter;
        /// <summary>
        /// Keyed by the endpoint and test URL pair, so the same endpoint tested against two URLs
        /// keeps two readings; Record always stores Synthetic as false.
        /// </summary>
        public Dictionary<(string Endpoint, string TestUrl), (int Value,
            DateTimeOffset At, bool Synthetic)> Readings { get; } = [];
        /// <summary>
        /// Ordinal comparison makes group lookups exact and case-sensitive.
        /// </summary>
        public Dictionary<string, string> GroupUrls { get; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Takes one history sample of the core (its time and delay) for an endpoint. Samples from
        /// before HistoryAfter and unreadable ones are skipped; an older sample never replaces a
        /// newer reading.
        /// </summary>
        public void Record(string endpoint, string testUrl, JsonNode? sample)
        {
            // A sample whose time equals HistoryAfter is rejected as well, because the check is
            // less-than-or-equal; delay must read as an int.
            if (sample?["time"] is not JsonValue time || !time.TryGetValue<string>(out var text)
                || !DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var at)
                || at <= HistoryAfter || sample["delay"] is not JsonValue delay
                || !delay.TryGetValue<int>(out var value)) return;
            // Example: a known reading at 10:05 and a sample at 10:00 are skipped; a sample with
            // the same time as the known reading overwrites it.
            if (Readings.TryGetValue((endpoint, testUrl), out var known) && known.At > at) return;
            Readings[(endpoint, testUrl)] = (value, at, false);
        }
        /// <summary>
        /// A null group or one without its own URL falls back to the policy's test URL.
        /// </summary>
        public string TestUrl(string? group) =>
            group is not null && GroupUrls.TryGetValue(group, out var value)
                ? value : Policy.TestUrl;
        public void ReadGroups(JsonObject proxies)
        {
            // Clearing before the policy check drops stale group URLs even when group test URLs
            // are turned off.
            GroupUrls.Clear();
            if (!Policy.UseGroupTestUrl) return;
            foreach (var (group, node) in proxies)
            {
                // Only objects with an "all" array and a string "testUrl" are treated as groups.
                if (node is not JsonObject definition ||
                    definition["all"] is not JsonArray ||
                    definition["testUrl"] is not JsonValue urlNode ||
                    !urlNode.TryGetValue<string>(out var candidate)) continue;
                try
                {
                    var url = LatencySettingsValidation.TestUrl(candidate);
                    // A validated URL equal to the policy default is not stored, since TestUrl
                    // would return that default anyway.
                    if (url != Policy.TestUrl) GroupUrls[group] = url;
                }
                catch (InvalidDataException) { }
            }
        }
    }
}

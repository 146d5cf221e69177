using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Dordator.Client.Backend;
using Dordator.Client.Storage;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

// The per-profile latency state, its fingerprint and history import, and the quick panel's
// targets.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Hashes every input that changes how latency is measured, so stored latency results are
    /// dropped when any of them changes. The profile revision comes from the retained inventory
    /// metadata only when the same profile object and the same settings produced that inventory;
    /// otherwise it is recomputed from the profile.
    /// </summary>
    private string LatencyFingerprint(
        StoredProfile profile,
        ClientSettings? settings = null)
    {
        ClientSettings current = settings ?? Snapshot.Settings;
        string profileRevision = ReferenceEquals(inventoryProfile, profile)
            && inventorySettings == current
            ? inventoryMetadata switch
            {
                { } retained => retained.EffectiveRevision,
                null => OfflineNodeInventory.EffectiveRevision(
                    ProfileForLiveInventory(profile),
                    current)
            }
            : OfflineNodeInventory.EffectiveRevision(
                ProfileForLiveInventory(profile),
                current);
        // Anonymous-object member order fixes the JSON layout, so reordering or renaming these
        // members changes every fingerprint and discards all cached latency state once.
        byte[] document = JsonSerializer.SerializeToUtf8Bytes(new
        {
            profile = profileRevision,
            ipv6 = current.Ipv6,
            preferNodeIpv6 = current.PreferNodeIpv6,
            mode = current.Mode,
            dns = current.Dns,
            dnsEnabled = current.DnsEnabled,
            dnsMode = current.DnsMode,
            dnsNameservers = current.DnsNameservers,
            geoRuntime = geoRuntimeFingerprint,
            geoResources = Snapshot.GeoResources?.Revision ?? ""
        });
        // SHA-256 gives 32 bytes, so the fingerprint is always 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(document));
    }

    /// <summary>
    /// Returns the cached latency state for the profile, replacing it when the fingerprint or
    /// policy changed. The replaced state's running test is not cancelled here; callers compare
    /// state references to notice that their results are stale.
    /// </summary>
    private LatencyState LatencyFor(StoredProfile profile)
    {
        string fingerprint = LatencyFingerprint(profile);
        LatencyPolicy policy = LatencyPolicy.FromSettings(Snapshot.Settings);
        if (!latencyStates.TryGetValue(profile.Id, out LatencyState? state) ||
            state.Fingerprint != fingerprint ||
            state.Policy != policy)
        {
            InvalidateLatency(profile.Id, cancelCurrent: false);
            state = new LatencyState(
                fingerprint,
                policy,
                historyAfter: latencyHistoryAfter);
            latencyStates[profile.Id] = state;
        }
        return state;
    }

    private void InvalidateLatency(
        string profileId,
        bool cancelCurrent = true)
    {
        // Both the per-profile state and the automatic-latency schedule are dropped, so neither
        // can revive old results.
        latencyStates.Remove(profileId);
        automaticLatency.Invalidate(profileId);
        if (Snapshot.ProfileId == profileId)
        {
            if (cancelCurrent) testCancellation?.Cancel();
            // Testing markers are cleared only for the profile on screen, because they belong to
            // the current snapshot.
            testingNodes.Clear();
        }
    }

    /// <summary>
    /// Iterates over a copy because InvalidateLatency removes entries from latencyStates during the
    /// loop.
    /// </summary>
    private void SynchronizeLatencyProfiles()
    {
        foreach (KeyValuePair<string, LatencyState> pair in
            latencyStates.ToArray())
        {
            StoredProfile? profile = profiles.FirstOrDefault(
                candidate => candidate.Id == pair.Key);
            // A profile whose fingerprint can no longer be computed (unreadable inventory or
            // configuration) is invalidated rather than left holding results for an unknown
            // revision.
            try
            {
                if (profile is null ||
                    LatencyFingerprint(profile) != pair.Value.Fingerprint)
                    InvalidateLatency(pair.Key);
            }
            catch (Exception error) when (error is InvalidDataException or
                InvalidOperationException or JsonException or
                YamlDotNet.Core.YamlException)
            {
                InvalidateLatency(pair.Key);
            }
        }
        // Prepared-source hashes for deleted profiles are pruned so the dictionary does not
        // outgrow the profile list.
        foreach (string id in latencyPreparedSources.Keys.Where(
            id => profiles.All(profile => profile.Id != id)).ToArray())
            latencyPreparedSources.Remove(id);
    }

    /// <summary>
    /// Only the subscription-derived sections are hashed, so client-side edits elsewhere in the
    /// configuration do not invalidate latency history. A changed hash for the current profile
    /// drops its latency state without cancelling the running test.
    /// </summary>
    private void SetLatencySources(string configuration)
    {
        JsonObject root = JsonNode.Parse(configuration)!.AsObject();
        JsonObject subscriptionConfiguration = new();
        foreach (string field in new[]
        {
            "proxies", "proxy-groups", "proxy-providers", "rule-providers",
            "rules", "sub-rules", "script", "configuration", "hosts"
        })
        {
            // Fields that are absent are stored as null, so the hash also changes when a section
            // appears or disappears.
            subscriptionConfiguration[field] = root[field]?.DeepClone();
        }
        string source = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            subscriptionConfiguration.ToJsonString())));
        if (latencyPreparedSources.TryGetValue(Snapshot.ProfileId, out string? previous) &&
            previous != source)
            InvalidateLatency(Snapshot.ProfileId, cancelCurrent: false);
        latencyPreparedSources[Snapshot.ProfileId] = source;
        JsonArray proxies = root["proxies"] as JsonArray ?? new JsonArray();
        // Names are deduplicated with ordinal comparison, so names that differ only in case count
        // as separate targets.
        latencySourceNames = proxies.OfType<JsonObject>()
            .Select(proxy => proxy["name"]?.GetValue<string>())
            .OfType<string>()
            .Where(name => !configurationHelpers.Contains(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        latencyInventory = new JsonObject();
        latencyProviders = new JsonObject();
    }

    /// <summary>
    /// Latency results apply only while the token is live, this client owns the connection, and
    /// profile, generation and state object are all unchanged.
    /// </summary>
    private bool IsCurrentLatency(string profileId, LatencyState state,
        long generation, CancellationToken token) =>
        !token.IsCancellationRequested && ownsConnection &&
        Snapshot.ProfileId == profileId &&
        generation == Interlocked.Read(ref connectionGeneration) &&
        latencyStates.TryGetValue(profileId, out LatencyState? current) &&
        ReferenceEquals(current, state);

    private IReadOnlyList<NodeInventoryTarget> QuickPanelTargets(
        ClientRequest request)
    {
        // A quick panel may send 1 to 12 distinct, non-empty ids. Duplicates and empty ids reject
        // the whole request.
        if (request.NodeTargetIds is not { Count: >= 1 and <= 12 } ||
            request.NodeTargetIds.Any(string.IsNullOrEmpty) ||
            request.NodeTargetIds.Distinct(StringComparer.Ordinal).Count() !=
                request.NodeTargetIds.Count)
        {
            throw new InvalidOperationException("快速面板收到的节点列表无效。");
        }
        Dictionary<string, NodeInventoryTarget> targets = Snapshot
            .NodeInventoryTargets
            .ToDictionary(t => t.Id, StringComparer.Ordinal);
        HashSet<string>? members = null;
        if (request.Group is not null)
        {
            if (Snapshot.NodeGrouping?.Groups.Any(
                    g => g.Name == request.Group) != true)
                throw new InvalidOperationException("快速面板分组已变化。");
            members = GlobalNodePicker.Rows(Snapshot)
                .Where(n => n.Group == request.Group)
                .Select(n => n.TargetId)
                .ToHashSet(StringComparer.Ordinal);
        }
        else if (Snapshot.NodeGrouping?.Groups is { Count: > 0 } groups &&
            groups.Any(group => group.Name != LocalClientService.GlobalNodeName))
        {
            throw new InvalidOperationException("快速面板范围缺失。");
        }
        if (request.NodeTargetIds.Any(id => members is not null &&
                !members.Contains(id)))
            throw new InvalidOperationException(
                "快速面板节点已不属于当前范围。");
        // Ids missing from the snapshot still become targets, named by their id and with no
        // inventory data (a target has no group field).
        return request.NodeTargetIds.Select(id =>
            id is not null && targets.TryGetValue(id, out NodeInventoryTarget? t)
                ? t
                : new NodeInventoryTarget(id, id, null, "", false, false)).ToArray();
    }

    /// <summary>
    /// Imports delay history only for the policy test URL and the URLs of tracked groups. Samples
    /// under "extra" group keys follow their group URL; the "*" fallback is read only for the
    /// policy test URL.
    /// </summary>
    private void ImportLatencyHistory(LatencyState state, string id,
        JsonNode? adapter)
    {
        if (adapter is not JsonObject fields) return;
        void ApplyHistories(string url, JsonArray? array)
        {
            if (url != state.Policy.TestUrl && !state.GroupUrls.Any(
                    pair => pair.Value == url)) return;
            foreach (JsonNode? item in array ?? [])
            {
                if (item?["extra"] is not JsonObject extra) continue;
                foreach (KeyValuePair<string, string> pair in state.GroupUrls)
                {
                    if (pair.Value != url ||
                        extra[pair.Key] is not JsonObject group ||
                        group["history"] is not JsonArray histories)
                        continue;
                    foreach (JsonNode? sample in histories)
                        state.Record(id, url, sample);
                }
                if (url != state.Policy.TestUrl ||
                    extra["*"] is not JsonObject fallback ||
                    fallback["history"] is not JsonArray defaults) continue;
                foreach (JsonNode? sample in defaults)
                    state.Record(id, url, sample);
            }
        }
        if (fields["all-delay-history"] is JsonObject all)
        {
            foreach ((string url, JsonNode? node) in all)
                ApplyHistories(url, (node as JsonObject)?["history"] as JsonArray);
        }
        else if (state.HistoryAfter == DateTimeOffset.MinValue &&
            state.Policy.UseGroupTestUrl && state.Policy.DelayTimeoutMs == 10000 &&
            state.GroupUrls.Count == 0)
        {
            ApplyHistories(state.Policy.TestUrl, fields["history"] as JsonArray);
        }
    }

    private NodeItem LatencyNode(string name, string? group, string kind,
        bool selected, JsonObject all, LatencyState state)
    {
        string id = OfflineNodeInventory.TargetId(null, name);
        ImportLatencyHistory(state, id, all[name]);
        return new NodeItem(name, group, kind, null, selected,
            testingNodes.Contains(id));
    }
}

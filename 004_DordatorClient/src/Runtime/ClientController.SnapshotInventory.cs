using Dordator.Client.Backend;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// Publishes the latency state into every snapshot Set() builds: a run in progress shows as
    /// testing, and a new test is offered only while none runs and the settings give a policy.
    /// Each node and inventory target shows the current profile's reading for it (a synthetic
    /// reading as stale) and whether it is under test.
    /// </summary>
    private ClientSnapshot WithLatency(ClientSnapshot value)
    {
        bool running = testing || latencyRun is { IsCompleted: false };
        // A node's reading is the one under its group's test URL; a nested group's row takes the
        // delay of the member it resolves to when the rows are decorated again.
        LatencyState? state = latencyStates.GetValueOrDefault(value.ProfileId);
        (int? Raw, bool Stale) Reading(string id, string? group) =>
            state is not null && state.Readings.TryGetValue((id, state.TestUrl(group)), out var reading)
                ? (reading.Value, reading.Synthetic) : (null, false);
        NodeInventoryTarget Target(NodeInventoryTarget target)
        {
            var (raw, stale) = Reading(target.Id, null);
            return target with { RawDelayMs = raw, DelayMs = LatencyPolicy.Display(raw, target.DelayDivisor),
                IsLatencyStale = stale, IsTesting = testingNodes.Contains(target.Id) };
        }
        NodeItem Node(NodeItem node)
        {
            if (node.IsNestedGroup) return node;
            var id = node.TargetId ?? OfflineNodeInventory.TargetId(null, node.Name);
            var (raw, stale) = Reading(id, node.Group);
            return node with { RawDelayMs = raw, DelayMs = LatencyPolicy.Display(raw, node.DelayDivisor),
                IsLatencyStale = stale, IsTesting = testingNodes.Contains(id) };
        }
        return value with
        {
            NodeInventoryTargets = [.. value.NodeInventoryTargets.Select(Target)],
            Nodes = value.NodeGrouping is { } grouping
                ? NodeGroupSnapshot.DecorateNodes(value.Nodes.Select(Node), grouping, value.Phase) : [.. value.Nodes.Select(Node)],
            IsTestingLatency = running,
            IsOfflineLatency = offlineLatency is not null,
            CanTestLatency = !running && CanStartLatency(value)
        };
    }

    /// <summary>
    /// Awaits a latency test or inventory load, then publishes the state again: the run's own last
    /// publication is made while its task is unfinished, which WithLatency and WithNodeInventory
    /// read as still running.
    /// </summary>
    private async Task AwaitLatencyRunAsync(Task run)
    {
        try { await run; }
        finally
        {
            if (!disposing)
            {
                await operation.WaitAsync(CancellationToken.None);
                try { Set(Snapshot, false); } finally { operation.Release(); }
            }
        }
    }

    /// <summary>
    /// Publishes the node inventory (the loaded one, else the selected profile's built offline) and
    /// whether a load may start: only for a loaded client
    /// with a selected profile that is not stopping, recovering or restoring a portable import.
    /// </summary>
    private ClientSnapshot WithNodeInventory(ClientSnapshot value)
    {
        // What a completed load holds counts only for the profile and settings it was loaded for;
        // otherwise the selected profile's inventory is built offline (reusing what a connection
        // captured for it), and nothing of another profile is published.
        StoredProfile? profile = profiles.FirstOrDefault(p => p.Id == value.ProfileId
            && (!p.IsManaged || p.AccountScope == CurrentAccountScope));
        OfflineNodeInventory.Metadata? offline = OfflineInventory(profile, value);
        OfflineNodeInventory.Metadata? metadata = profile is not null && ReferenceEquals(inventoryProfile, profile)
            && inventorySettings == value.Settings ? inventoryMetadata : offline;
        bool loading = !testing && latencyRun is { IsCompleted: false };
        // Without a connection the rows and groups are the inventory's, each manual group on the
        // profile's saved choice; a connection publishes the core's own (RefreshNodesAsync).
        OfflineNodeInventory.Result? rows = ownsConnection || profile is null || metadata is null ? null
            : OfflineNodeInventory.Present(metadata, CurrentNodeSelections(profile, [.. metadata.Groups.Select(g => g.Item)]), false);
        return value with
        {
            Nodes = rows?.Rows ?? value.Nodes,
            NodeGrouping = rows?.Grouping ?? value.NodeGrouping,
            NodeInventoryTargets = metadata?.Targets ?? [],
            NodeInventoryProviders = metadata?.Providers ?? [],
            NodeInventoryRevision = metadata?.EffectiveRevision ?? "",
            HasHttpNodeSources = profile is not null && inventoryHasHttpSources,
            NodeInventoryLoadError = ReferenceEquals(inventoryFailureScope?.Profile, profile) ? inventoryLoadError : null,
            IsLoadingNodeInventory = loading,
            CanLoadNodeInventory = loaded && !disposing && !loading && value.ProfileId.Length > 0 &&
                !value.NeedsStopRetry && !value.RecoveryWaiting && !value.PortableRecoveryRequired &&
                value.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Connected or ConnectionPhase.Faulted
        };
    }

    /// <summary>
    /// The last inventory built offline (and whether its profile has HTTP node sources), kept while
    /// its profile, settings and captured inventory stay.
    /// </summary>
    private (StoredProfile Profile, ClientSettings Settings, OfflineNodeInventory.Metadata? Live, OfflineNodeInventory.Metadata? Built)? offlineInventory;

    /// <summary>
    /// The profile's inventory as <see cref="OfflineNodeInventory.Build"/> describes it, none for
    /// no profile or one whose configuration can't be read.
    /// </summary>
    private OfflineNodeInventory.Metadata? OfflineInventory(StoredProfile? profile, ClientSnapshot value)
    {
        if (profile is null) return null;
        var live = nodeInventoryCache.GetValueOrDefault(InventoryCacheKey(profile, value.AutomationAccountIdentity));
        if (offlineInventory is { } kept && ReferenceEquals(kept.Profile, profile) && kept.Settings == value.Settings
            && ReferenceEquals(kept.Live, live)) return kept.Built;
        OfflineNodeInventory.Metadata? built;
        try { built = OfflineNodeInventory.Build(profile, value.Settings, new Dictionary<string, string>(), live).Metadata; }
        catch (Exception error) when (IsNodeInventoryFailure(error)) { built = null; }
        inventoryHasHttpSources = ProfilePreparation.HasHttpNodeSources(profile, value.Settings);
        offlineInventory = (profile, value.Settings, live, built);
        return built;
    }

    /// <summary>
    /// What a failed panel request means for the session: the panel's refusal of the session is
    /// Authentication, a refusal for the account Forbidden, an unreachable panel Network (worth
    /// retrying), any other reply Service. Anything else is not a panel failure (null).
    /// </summary>
    private static (PanelFailureKind Kind, bool Retryable)? ClassifyPanelFailure(Exception error) => error switch
    {
        BackendException { Kind: BackendErrorKind.SessionExpired or BackendErrorKind.SessionInvalid } => (PanelFailureKind.Authentication, false),
        BackendException { Kind: BackendErrorKind.Forbidden } => (PanelFailureKind.Forbidden, false),
        BackendException { Kind: BackendErrorKind.Transport or BackendErrorKind.DiscoveryUnavailable } => (PanelFailureKind.Network, true),
        BackendException { Kind: BackendErrorKind.RateLimited } => (PanelFailureKind.Service, true),
        BackendException => (PanelFailureKind.Service, false),
        HttpRequestException or TimeoutException => (PanelFailureKind.Network, true),
        _ => null
    };

    /// <summary>
    /// The panel refused the session. Only a refusal of the session this client still holds, from
    /// the gateway it is bound to, ends the sign-in: the stored session is forgotten and the window
    /// shows the signed-out state. Any other failure kind changes nothing here.
    /// </summary>
    private async Task HandleServiceAuthenticationAsync(PanelFailureKind kind, bool current, bool bindingProven = true,
        string? binding = null)
    {
        if (kind != PanelFailureKind.Authentication || !current || !bindingProven) return;
        if (backend is not { } client || binding is not null && client.GatewayBinding != binding) return;
        accountSession = null;
        try
        {
            await client.LogoutAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The panel already refused the session; LogoutAsync forgets it locally either way.
        }
        ClearAccountDisplay(false);
        Set(Snapshot with { Notice = Dordator.Client.Localization.L.T("The sign-in has ended. Sign in again.") });
    }
}

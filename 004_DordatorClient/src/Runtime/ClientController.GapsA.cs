using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// Publishes the latency state into every snapshot Set() builds: a run in progress shows as
    /// testing, and a new test is offered only while none runs and the settings give a policy.
    /// </summary>
    private ClientSnapshot WithLatency(ClientSnapshot value)
    {
        bool running = testing || latencyRun is { IsCompleted: false };
        return value with
        {
            IsTestingLatency = running,
            IsOfflineLatency = offlineLatency is not null,
            CanTestLatency = !running && CanStartLatency(value)
        };
    }

    /// <summary>
    /// Publishes the loaded node inventory and whether a load may start: only for a loaded client
    /// with a selected profile that is not stopping, recovering or restoring a portable import.
    /// </summary>
    private ClientSnapshot WithNodeInventory(ClientSnapshot value)
    {
        OfflineNodeInventory.Metadata? metadata = inventoryMetadata;
        bool loading = !testing && latencyRun is { IsCompleted: false };
        return value with
        {
            NodeInventoryTargets = metadata?.Targets ?? value.NodeInventoryTargets,
            NodeInventoryProviders = metadata?.Providers ?? value.NodeInventoryProviders,
            NodeInventoryRevision = metadata?.EffectiveRevision ?? value.NodeInventoryRevision,
            NodeInventoryLoadError = inventoryLoadError,
            IsLoadingNodeInventory = loading,
            CanLoadNodeInventory = loaded && !disposing && !loading && value.ProfileId.Length > 0 &&
                !value.NeedsStopRetry && !value.RecoveryWaiting && !value.PortableRecoveryRequired &&
                value.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Connected or ConnectionPhase.Faulted
        };
    }
}

using Dordator.Client.Backend;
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

using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// The system proxy's ownership and the configuration fault stop that ClientController.StateAndConstruction.cs and
/// ClientController.cs call, on the state the controller keeps for the same things.
/// </summary>
public sealed partial class ClientController
{
    /// <summary>The connection generation that last connected (ConnectionEstablished, or a
    /// listener claimed again by the monitor); proxy observations of any other are dropped.</summary>
    private long successfulConnection;

    /// <summary>A system-proxy retry is running: the window shows it as SystemProxyRetryBusy.</summary>
    private bool retryingSystemProxy
    {
        get => Snapshot.SystemProxyRetryBusy;
        set { if (Snapshot.SystemProxyRetryBusy != value) Set(Snapshot with { SystemProxyRetryBusy = value }); }
    }

    /// <summary>The window offers a system-proxy retry (OfferSystemProxyRetry).</summary>
    private bool proxyRetryAvailable
    {
        get => Snapshot.OfferSystemProxyRetry;
        set { if (Snapshot.OfferSystemProxyRetry != value) Set(Snapshot with { OfferSystemProxyRetry = value }); }
    }

    /// <summary>The system proxy is this client's to manage: the user asked for it.</summary>
    private bool proxyManaged => Snapshot.Settings.SystemProxyEnabled;

    /// <summary>The mixed port the running connection listens on.</summary>
    private int? connectionMixedPort
    {
        get => Snapshot.ActiveMixedPort;
        set { if (Snapshot.ActiveMixedPort != value) Set(Snapshot with { ActiveMixedPort = value }); }
    }

    /// <summary>How long one system-proxy retry may take in all.</summary>
    private static readonly TimeSpan ProxyRetryTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The room an apply leaves inside the service request budget for the reply.</summary>
    private static readonly TimeSpan CopyBudget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Points the system proxy at the running connection again (or puts back the user's own
    /// setting), for the connection named by <paramref name="owner"/> (its generation and runtime
    /// revision); false when that connection is no longer current or the setting does not hold.
    /// </summary>
    private async Task<bool> ApplyProxyOwnershipToCurrentAsync(bool enable, string owner, CancellationToken ct)
    {
        long generation = Volatile.Read(ref connectionGeneration);
        if (owner != $"{generation:X16}:{runtimeRevision}" || !IsCurrentConnection(generation)) return false;
        int port = connectionMixedPort ?? Snapshot.EffectiveMixedPort;
        if (enable) await Task.Run(() => proxy.Enable(port, ct), ct);
        else await Task.Run(proxy.Disable, ct);
        SystemProxyObservation observed = await Task.Run(() => ReadProxyObservation(port), ct);
        lock (recoveryGate)
        {
            if (!IsCurrentConnection(generation)) return false;
            Set(WithProxyObservation(Snapshot, observed, observed != SystemProxyObservation.Active));
        }
        return observed == (enable ? SystemProxyObservation.Active : SystemProxyObservation.Inactive);
    }

    /// <summary>
    /// Stops a connection left running in an unknown state (a configuration change the core may or
    /// may not have taken) and shows why; the next connect starts from the stored configuration.
    /// </summary>
    private async Task StopForConfigurationFaultAsync(string message, CancellationToken ct)
    {
        await DisconnectAsync(ct).ConfigureAwait(false);
        Set(Snapshot with { Notice = message });
    }
}

using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

// The settings change flag and the system proxy guard that follows the settings while connected.
public sealed partial class ClientController
{
    /// <summary>True while ApplyClientSettingsAsync applies a settings change.</summary>
    private bool BlockingSettingsChange { get; set; }

    /// <summary>
    /// Makes the user's system proxy follow <paramref name="enabled"/> while this client's
    /// connection runs: on points it at the core's mixed port (recorded in the proxy journal),
    /// off puts back the user's own setting. Without a running connection nothing is changed; the
    /// next connect applies the settings. The snapshot then shows what the proxy setting holds.
    /// </summary>
    private async Task EnsureSystemProxyGuardAsync(bool enabled, CancellationToken ct)
    {
        if (!ownsConnection || Snapshot.Phase != ConnectionPhase.Connected || configurationApplyUnknown) return;
        if ((Snapshot.SystemProxyActive == true) == enabled) return;
        var port = Snapshot.EffectiveMixedPort;
        if (enabled) await Task.Run(() => proxy.Enable(port, ct), ct);
        else await Task.Run(proxy.Disable, ct);
        var observation = await Task.Run(() => ReadProxyObservation(port), ct);
        systemProxyFailures = 0;
        Set(WithProxyObservation(Snapshot, observation, enabled && observation != SystemProxyObservation.Active));
    }
}

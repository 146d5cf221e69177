using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

// The jobs of three members of ClientController.10.cs that were written against a bridge runtime
// that exists nowhere (that file is out of the build), done here on the project's own types.
public sealed partial class ClientController
{
    /// <summary>
    /// Reads the installed state of the TUN service into the snapshot, which the settings page
    /// shows. The read runs on the thread pool; the token only stops it before it starts.
    /// </summary>
    private async Task RefreshTunServiceAsync(CancellationToken ct)
    {
        if (service is not AdaptiveConnectionService adaptive) return;
        var info = await Task.Run(adaptive.ReadTunService, ct);
        Set(Snapshot with { TunService = info });
    }

    /// <summary>
    /// Prefers the ordinary route (system proxy, no TUN) while the TUN service cannot be used. The
    /// first override records the user's own toggles, so EndOrdinaryOverride restores them; the
    /// forced settings are not saved. A running connection gets the system proxy at once; TUN
    /// leaves it on the next connect (the window tells the user so).
    /// </summary>
    private async Task PreferOrdinaryProxyAsync(CancellationToken ct)
    {
        var preferred = Snapshot.Settings;
        ordinaryPreference ??= (preferred.TunEnabled, preferred.SystemProxyEnabled);
        ct.ThrowIfCancellationRequested();
        Set(Snapshot with { Settings = preferred with { TunEnabled = false, SystemProxyEnabled = true } });
        if (ownsConnection && Snapshot.Phase == ConnectionPhase.Connected && !configurationApplyUnknown
            && Snapshot.SystemProxyActive != true)
            await ApplyLiveSystemProxyAsync(true, ct);
    }

    /// <summary>
    /// Turns the system proxy on or off for the running core without restarting it: on points
    /// the user's proxy at the core's mixed port (recorded in the proxy journal, so it is put back
    /// after a crash), off puts back the user's own setting. The snapshot then shows what the
    /// proxy setting holds. A failure throws, and the caller rolls the settings back.
    /// </summary>
    private async Task ApplyLiveSystemProxyAsync(bool enabled, CancellationToken ct)
    {
        var port = Snapshot.EffectiveMixedPort;
        if (enabled) await Task.Run(() => proxy.Enable(port, ct), ct);
        else await Task.Run(proxy.Disable, ct);
        var observation = await Task.Run(() => ReadProxyObservation(port), ct);
        systemProxyFailures = 0;
        Set(WithProxyObservation(Snapshot, observation, enabled && observation != SystemProxyObservation.Active));
    }
}

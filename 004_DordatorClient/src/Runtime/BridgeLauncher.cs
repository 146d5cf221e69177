namespace Dordator.Client.Runtime;

// Stand-in: the launcher of the per-user bridge and tunnel processes that ClientController.TunAndProxySettings.cs
// was written against. In this project the service (001) runs the core and its TUN adapter and
// the client sets the system proxy itself (SystemProxyManager), so there is no bridge of the
// client's own to start or reload.

/// <summary>The client's bridge processes (stand-in, see the top of the file).</summary>
internal static class BridgeLauncher
{
    /// <summary>Starts the bridge of <paramref name="launch"/>: the service's core already carries its traffic.</summary>
    internal static Task StartBridgeAsync(ConnectionLaunch launch, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>Reloads a bridge's proxy and adapter options: there is no bridge to reload.</summary>
    internal static void Reload(string statePath, bool systemProxyEnabled, bool foreground, string? adapterName,
        int? routeAdapterIndex, int? adapterMetric, string? tunDevice, string? tunStack)
    {
    }

    /// <summary>The bridge process a launch needs: none beside the service's core.</summary>
    internal static ConnectionLaunch? BridgeCommand(ConnectionLaunch launch) => null;

    /// <summary>The tunnel process a launch needs: none, the service holds the TUN adapter.</summary>
    internal static ConnectionLaunch? TunnelCommand(ConnectionLaunch launch) => null;
}

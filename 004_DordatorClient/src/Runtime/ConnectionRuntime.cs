using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// This client's connection as the service runs it: a view that ClientController builds from its
/// fields and snapshot (CurrentRuntime, ActiveRuntime). Nothing here starts or stops a process.
/// </summary>
internal sealed record ConnectionRuntime(
    ConnectionLaunch Launch,
    ClientSettings Core,
    bool SystemProxyEnabled,
    string ProfileId,
    BridgeState? BridgeState,
    bool Healthy,
    string Revision)
{
    internal ConnectionLaunch Launcher => Launch;
    internal string RoutingSecret => Launch.RoutingSecret;
    internal string RoutingScope => Launch.RoutingScope;
    /// <summary>The service's core takes its mixed port only when it starts.</summary>
    internal bool PortRestartRequired => true;
    /// <summary>The controller port and LAN access, likewise, change only with a restart.</summary>
    internal bool RestartRequired => true;
}

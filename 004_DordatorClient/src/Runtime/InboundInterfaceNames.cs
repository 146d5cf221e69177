namespace Dordator.Client.Runtime;

/// <summary>Which interfaces the core takes traffic in on: loopback, LAN (AllowLan) and TUN.</summary>
internal static class InboundInterfaceNames
{
    /// <summary>True when a change of LAN access or TUN changes the interfaces the core listens on.</summary>
    internal static bool HasChanged(bool allowLan, bool tunEnabled, bool nextAllowLan, bool nextTunEnabled) =>
        allowLan != nextAllowLan || tunEnabled != nextTunEnabled;
}

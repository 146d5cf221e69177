using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>How a settings change reaches the running core.</summary>
internal static class CoreRuntimeSemantics
{
    /// <summary>
    /// The mode and the TUN toggle are named apart; every other change that reaches the core
    /// (ports, LAN access, DNS, rules, TUN options...) counts as rewriting the configuration. The
    /// system proxy toggle is none of them: it does not reach the core.
    /// </summary>
    internal static CoreRuntimeDifferences Differences(ClientSettings previous, ClientSettings next)
    {
        var differences = CoreRuntimeDifferences.None;
        if (previous.Mode != next.Mode) differences |= CoreRuntimeDifferences.Mode;
        if (previous.TunEnabled != next.TunEnabled) differences |= CoreRuntimeDifferences.Tun;
        if (!SettingsChangePolicy.SameCoreInputs(previous with
            {
                Mode = next.Mode, TunEnabled = next.TunEnabled, SystemProxyEnabled = next.SystemProxyEnabled
            }, next))
            differences |= CoreRuntimeDifferences.ModelRewriting;
        return differences;
    }
}

using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>What a stop of the core tells about the configuration it applied.</summary>
internal static class ConfigurationChange
{
    /// <summary>
    /// A core that may still run after the stop, or that ran under other rewrite settings than
    /// <paramref name="rewrite"/>, leaves the applied configuration unknown.
    /// </summary>
    internal static void ObserveRunningCore(CoreStopSnapshot snapshot, RewriteSettings rewrite, ref bool applyUnknown)
    {
        if (snapshot.CoreMayRun || snapshot.Rewrite != rewrite) applyUnknown = true;
    }
}

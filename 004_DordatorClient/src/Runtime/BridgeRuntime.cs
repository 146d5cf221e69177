namespace Dordator.Client.Runtime;

/// <summary>Reads of a runtime's lifecycle.</summary>
internal static class BridgeRuntime
{
    internal static bool IsRunning(BridgeState? state) => state?.LifecycleState == "running";
}

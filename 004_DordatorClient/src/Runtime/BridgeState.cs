namespace Dordator.Client.Runtime;

/// <summary>The lifecycle a connection's runtime reports ("running" once it is up).</summary>
internal sealed record BridgeState(string LifecycleState);

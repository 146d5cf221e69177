namespace Dordator.Client.UI;

/// <summary>Platform-neutral observation used by both Settings and the managed-core hot switch worker.</summary>
public sealed record TunServiceInfo(
    TunServiceState State,
    string ServiceName,
    string Executable,
    bool IsDedicated);

namespace Dordator.Shared;

/// <summary>The core states that a service reply carries in its State.</summary>
public static class CoreState
{
    public const string Stopped = "Stopped";
    public const string Preparing = "Preparing";
    public const string Running = "Running";
    public const string Probing = "Probing";
    public const string Faulted = "Faulted";
    // The core supervisor names the same states by these names.
    public const string Idle = Stopped;
    public const string Active = Running;
}

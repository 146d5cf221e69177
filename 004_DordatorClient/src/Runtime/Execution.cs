namespace Dordator.Client.Runtime;

/// <summary>The state a run reports for the account it runs under.</summary>
internal enum ExecutionState
{
    Running,
    Saving,
    Completed,
    Failed,
    AuthenticationExpired
}

internal static class Execution
{
    /// <summary>
    /// A run's status: the account it runs under, the run and its state. The controller takes it
    /// in only for the account and run it shows (ClientController.AccountSection.cs).
    /// </summary>
    internal sealed record AccountStatus(string AccountIdentity, Guid RunId, ExecutionState State);
}

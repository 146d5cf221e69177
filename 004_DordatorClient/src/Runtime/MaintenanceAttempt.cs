namespace Dordator.Client.Runtime;

/// <summary>How an attempt to have the core running for a recovery ended.</summary>
internal enum RuntimeStartOutcome
{
    Started,
    // Another change of the connection (or of the account) holds the runtime.
    Conflict,
    // The maintenance window ran out before the core was up; trying again may pass.
    TransientConflict,
    // The service or the profile files cannot be reached.
    Unavailable,
    // The service refused to launch the core; Detail says why.
    FailedLaunch,
}

/// <summary>The outcome of ensuring the core runs, with the service's detail when it failed.</summary>
internal sealed record MaintenanceAttempt(RuntimeStartOutcome Outcome, string? Detail);

/// <summary>
/// One maintenance at a time: the lease is held from the check that it still applies until it is
/// disposed.
/// </summary>
internal sealed class MaintenanceLease
{
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Waits for the lease; null (and the lease given back) when <paramref name="stillApplies"/>
    /// no longer holds once it is had.
    /// </summary>
    internal async Task<IDisposable?> AcquireAsync(Func<bool> stillApplies)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        if (stillApplies()) return new Held(gate);
        gate.Release();
        return null;
    }

    private sealed class Held(SemaphoreSlim gate) : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0) gate.Release();
        }
    }
}

namespace Dordator.Client.Runtime;

/// <summary>
/// The signed-in account's gate for workspace reads. A sign-in, sign-out or account switch holds
/// the account lock alone; a read waits until none does (with a time limit), and reads run beside
/// one another. A read may preempt the waiting: while a preemption is open, reads that wait are let
/// through at once.
/// </summary>
internal sealed class AuthenticatedAccountGate(SemaphoreSlim accountLock)
{
    private readonly object sync = new();
    private int preemptions;
    private TaskCompletionSource preempted = New();

    private static TaskCompletionSource New() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Waits until no account change holds the lock, or a read preempts it; a wait longer than
    /// <paramref name="timeoutMilliseconds"/> (Timeout.Infinite: none) fails with TimeoutException.
    /// </summary>
    internal async Task WaitForReadAsync(int timeoutMilliseconds, CancellationToken ct)
    {
        Task released;
        lock (sync)
        {
            if (preemptions > 0) return;
            released = preempted.Task;
        }
        var acquire = accountLock.WaitAsync(timeoutMilliseconds, ct);
        var first = await Task.WhenAny(acquire, released).ConfigureAwait(false);
        if (first == released)
        {
            _ = acquire.ContinueWith(static (wait, state) => { if (wait.Status == TaskStatus.RanToCompletion && wait.Result) ((SemaphoreSlim)state!).Release(); },
                accountLock, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return;
        }
        if (!await acquire.ConfigureAwait(false)) throw new TimeoutException("The account is busy. Try again.");
        accountLock.Release();
    }

    /// <summary>Opens a preemption: until it is disposed, reads do not wait for an account change.</summary>
    internal IDisposable BeginReadPreemption(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (sync) preemptions++;
        return new Preemption(this);
    }

    /// <summary>Lets the reads that are waiting for an account change go on now.</summary>
    internal void PreemptQueuedExclusiveAcquisitions()
    {
        TaskCompletionSource waiting;
        lock (sync)
        {
            waiting = preempted;
            preempted = New();
        }
        waiting.TrySetResult();
    }

    private sealed class Preemption(AuthenticatedAccountGate gate) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lock (gate.sync) gate.preemptions--;
        }
    }
}

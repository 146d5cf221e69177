namespace Dordator.Client.Runtime;

/// <summary>
/// One attempt to stop the core. Its token fires on the caller's cancellation or when the
/// controller's latch is aborted; only the latter counts as an abort that allows a retry.
/// Enter and Exit keep the count of attempts under way.
/// </summary>
internal sealed class AbortableStopAttempt
{
    private StopCancellationLatch? latch;

    /// <summary>The latch this attempt ran under was aborted (by an abort request or disposal).</summary>
    internal bool AbortRequestedByCallerOrDispose => latch?.Aborted == true;

    internal static AbortableStopAttempt Enter(ref int attempts)
    {
        Interlocked.Increment(ref attempts);
        return new AbortableStopAttempt();
    }

    internal static void Exit(ref int attempts) => Interlocked.Decrement(ref attempts);

    /// <summary>The token of <paramref name="attempt"/>: the caller's token joined with the latch's.</summary>
    internal static CancellationToken AbortOnCancellation(CancellationToken ct, AbortableStopAttempt attempt,
        ref StopCancellationLatch latch)
    {
        latch ??= new StopCancellationLatch();
        attempt.latch = latch;
        return latch.Link(ct);
    }
}

/// <summary>Aborts the stop attempt under way; reset before the next attempt.</summary>
internal sealed class StopCancellationLatch
{
    private CancellationTokenSource source = new();
    private CancellationTokenSource? linked;

    internal bool Aborted => source.IsCancellationRequested;

    internal CancellationToken Link(CancellationToken ct)
    {
        linked?.Dispose();
        linked = CancellationTokenSource.CreateLinkedTokenSource(ct, source.Token);
        return linked.Token;
    }

    internal void Reset()
    {
        if (source.TryReset()) return;
        source.Dispose();
        source = new CancellationTokenSource();
    }
}

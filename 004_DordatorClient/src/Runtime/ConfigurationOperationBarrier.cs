namespace Dordator.Client.Runtime;

/// <summary>
/// Holds a configuration change open: others wait on the gate until the change completes, is
/// cancelled or the barrier is disposed (whichever comes first gives the gate back).
/// </summary>
internal sealed class ConfigurationOperationBarrier(SemaphoreSlim gate) : IAsyncDisposable
{
    private int released;

    internal bool Completed { get; private set; }

    internal void Complete()
    {
        if (Release()) Completed = true;
    }

    internal void Cancel() => Release();

    public ValueTask DisposeAsync()
    {
        Release();
        return ValueTask.CompletedTask;
    }

    private bool Release()
    {
        if (Interlocked.Exchange(ref released, 1) != 0) return false;
        gate.Release();
        return true;
    }
}

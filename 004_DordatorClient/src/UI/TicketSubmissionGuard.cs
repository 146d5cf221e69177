using System.Threading;

namespace Dordator.Client.UI;

/// <summary>
/// Lets one ticket submission run at a time: a second submit while one is pending is refused, and
/// none is taken once the guard is disposed.
/// </summary>
internal sealed class TicketSubmissionGuard : IDisposable
{
    private int held;
    private bool disposed;

    internal bool TryAcquire() => !disposed && Interlocked.CompareExchange(ref held, 1, 0) == 0;

    internal void Release() => Interlocked.Exchange(ref held, 0);

    public void Dispose() => disposed = true;
}

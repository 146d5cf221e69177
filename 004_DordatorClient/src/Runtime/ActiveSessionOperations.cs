using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

/// <summary>
/// The operations running on signed-in sessions: at most one for each session. A workspace step
/// waits for them to end before it reads the account, and learns whether one revoked a session.
/// </summary>
internal sealed class ActiveSessionOperations
{
    private readonly object sync = new();
    private readonly List<AuthenticationLifecycleOperation> running = [];
    private TaskCompletionSource idle = Completed();

    private static TaskCompletionSource Completed()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }

    /// <summary>A revocation ended since the last wait.</summary>
    internal bool Revoked { get; private set; }

    /// <summary>Begins an operation for a session, unless one already runs for it.</summary>
    internal bool TryBegin(PanelSession? session, AuthenticationLifecycleOperationKind kind, out AuthenticationLifecycleOperation operation)
    {
        lock (sync)
        {
            if (session is null || running.Any(item => ReferenceEquals(item.Session, session)))
            {
                operation = AuthenticationLifecycleOperation.Unavailable(kind.ToString());
                return false;
            }
            operation = new AuthenticationLifecycleOperation(this, session, kind, kind.ToString());
            if (running.Count == 0) idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            running.Add(operation);
            return true;
        }
    }

    internal void End(AuthenticationLifecycleOperation operation)
    {
        TaskCompletionSource? done = null;
        lock (sync)
        {
            if (!running.Remove(operation)) return;
            if (operation.Kind == AuthenticationLifecycleOperationKind.UnauthorizedSessionRevocation) Revoked = true;
            if (running.Count == 0) done = idle;
        }
        done?.TrySetResult();
    }

    /// <summary>Waits until no operation runs; true when it had to wait.</summary>
    internal async Task<bool> WaitForIdleAsync(CancellationToken ct)
    {
        Task wait;
        lock (sync)
        {
            Revoked = false;
            if (running.Count == 0) return false;
            wait = idle.Task;
        }
        await wait.WaitAsync(ct).ConfigureAwait(false);
        return true;
    }
}

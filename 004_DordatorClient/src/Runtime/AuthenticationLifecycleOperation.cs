using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

/// <summary>
/// One operation on a signed-in session (a revocation), registered in the controller's active
/// session operations until it is disposed. An unavailable operation stands for one that could
/// not begin because another already runs for the session; disposing it does nothing.
/// </summary>
internal sealed class AuthenticationLifecycleOperation : IDisposable
{
    private readonly ActiveSessionOperations? owner;
    private int ended;

    internal AuthenticationLifecycleOperation(ActiveSessionOperations? owner, PanelSession? session,
        AuthenticationLifecycleOperationKind kind, string reason)
    {
        this.owner = owner;
        Session = session;
        Kind = kind;
        Reason = reason;
    }

    internal PanelSession? Session { get; }
    internal AuthenticationLifecycleOperationKind Kind { get; }
    internal string Reason { get; }
    /// <summary>The operation began and holds its session.</summary>
    internal bool IsAvailable => owner is not null;

    internal static AuthenticationLifecycleOperation Unavailable(string reason) =>
        new(null, null, AuthenticationLifecycleOperationKind.UnauthorizedSessionRevocation, reason);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref ended, 1) == 0) owner?.End(this);
    }
}

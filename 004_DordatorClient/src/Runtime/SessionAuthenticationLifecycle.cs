using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

/// <summary>
/// A workspace step on the signed-in session, run once the operations on sessions (revocations)
/// have ended.
/// </summary>
internal static class SessionAuthenticationLifecycle
{
    /// <summary>
    /// Waits for the running session operations, and for a configuration reload that the account
    /// overview still needs (none once it is applied), then runs <paramref name="step"/>, told
    /// whether it waited. A session revoked during the wait ends the step: <paramref name="skipped"/>
    /// runs and <paramref name="interrupted"/>'s exception is thrown.
    /// </summary>
    internal static async Task RunGuardedWaitAsync(ActiveSessionOperations operations, CancellationToken ct, Task? supportingReload,
        bool overviewApplied, Func<bool, Task> step, Action skipped, Func<Exception> interrupted)
    {
        var waited = await operations.WaitForIdleAsync(ct).ConfigureAwait(false);
        if (!overviewApplied && supportingReload is { IsCompleted: false } reload)
        {
            await reload.WaitAsync(ct).ConfigureAwait(false);
            waited = true;
        }
        if (waited && operations.Revoked)
        {
            skipped();
            throw interrupted();
        }
        await step(waited).ConfigureAwait(false);
    }

    /// <summary>
    /// The session is still the client's: the client holds it, or holds none since it was cleared
    /// (the stored one is loaded again). <paramref name="intent"/> is the sign-in the caller checks
    /// on its own side.
    /// </summary>
    internal static bool IsCurrent(ManagedClient? client, PanelSession? session, long intent) =>
        client is not null && session is not null && intent >= 0 &&
        client.SessionSnapshot is var held && (held is null || held.AccessToken == session.AccessToken);
}

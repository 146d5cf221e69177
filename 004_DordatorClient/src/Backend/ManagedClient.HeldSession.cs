namespace Dordator.Client.Backend;

// The held session as the account workspace (ClientController.AccountWorkspaceRequests.cs) reads, forgets and keeps it.
internal sealed partial class ManagedClient
{
    /// <summary>The session held in memory now; none before it is loaded or after it is cleared.</summary>
    internal PanelSession? SessionSnapshot
    {
        get { lock (sync) return session; }
    }

    /// <summary>Forgets the session held in memory; the next request loads the stored one again.</summary>
    internal void ClearSession()
    {
        lock (sync) session = null;
    }

    /// <summary>Stores a session for the client's scope and holds it.</summary>
    internal Task<PanelSession> KeepSessionAsync(PanelSession kept, CancellationToken ct) => AdoptAsync(kept, ct);

    /// <summary>The signed-in user's account and subscription, read together under the held session.</summary>
    internal async Task<AuthenticatedUserSnapshot> GetUserAsync(CancellationToken ct)
    {
        var current = await RequireSessionAsync(ct).ConfigureAwait(false);
        var account = AccountAsync(current, ct);
        var subscription = SubscriptionAsync(current, ct);
        await Task.WhenAll(account, subscription).ConfigureAwait(false);
        return new AuthenticatedUserSnapshot(await account.ConfigureAwait(false), await subscription.ConfigureAwait(false));
    }
}

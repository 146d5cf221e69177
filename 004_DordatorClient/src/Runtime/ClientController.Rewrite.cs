using System.Linq;
using System.Net;
using System.Net.Http;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Rewrite cache and route.
public sealed partial class ClientController
{
    private ClientSnapshot WithRewriteCache(ClientSnapshot value)
    {
        lock (rewriteCacheStateLock)
        {
            // A pending cache clear belongs to one account; on account change it is dropped, its
            // intent superseded and a notice kept.
            if (rewriteCachePending && rewriteCacheAccount != value.AutomationAccountIdentity)
            {
                rewriteCachePending = false;
                rewriteCacheIntent++;
                rewriteCacheMessage = L.RestoreSettingsClearPrevious;
            }
            return value with
            {
                RewriteCacheClearPending = rewriteCachePending,
                RewriteCacheMessage = rewriteCacheMessage
            };
        }
    }

    /// <summary>
    /// Rejects the request unless it names the current account identity and authentication ticket.
    /// </summary>
    private void CheckRewriteCacheRequest(ClientRequest request, long authenticationTicket)
    {
        ObjectDisposedException.ThrowIf(disposing, this);
        if (request.ExpectedAccountIdentity == null ||
            request.ExpectedAccountIdentity != Snapshot.AutomationAccountIdentity ||
            authenticationTicket != Volatile.Read(ref authenticationIntent))
        {
            throw new InvalidOperationException(L.AccountSnapshotStale);
        }
    }

    /// <summary>
    /// Rewrite changes needing a disconnect are refused while a connection, cleanup or owned
    /// rewrite session exists.
    /// </summary>
    private void RequireRewriteDisconnected()
    {
        if (ownsConnection || cleanupPending || rewrite.HasOwnedSession)
        {
            throw new InvalidOperationException(L.RewriteRequiresDisconnect);
        }
    }

    private RewriteRoute? PrepareRewriteRoute(string configuration)
    {
        if (!Snapshot.Rewrite.Enabled)
        {
            return null;
        }
        // A missing controller port is passed as 0.
        var plan = Snapshot.Rewrite.GetRoutingPlan(
            [Snapshot.Settings.MixedPort, Snapshot.Settings.ControllerPort ?? 0]);
        var route = new RewriteRoute(
            plan.Port,
            plan.UpstreamPort,
            plan.Hostnames,
            plan.RoutePlainHttp);
        RewriteRouting.Apply(
            CoreConfigurationPolicy.Validate(configuration),
            route,
            Snapshot.Settings.ControllerPort ?? 0);
        return route;
    }

    private void PublishRewriteCacheWarning()
    {
        var warning = rewrite.CacheWarning;
        if (warning != null)
        {
            lock (rewriteCacheStateLock)
            {
                rewriteCacheMessage = warning;
                Set(Snapshot, false);
            }
        }
    }
}

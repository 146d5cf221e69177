using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Dordator.Client.Backend;
using Dordator.Client.Storage;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

// Managed access, the panel client and the managed refresh loop's start and drain.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private string? AccessServiceScope => backendScope ?? backend!.GatewayBinding;

    /// <summary>
    /// These user codes mean the account itself is no longer usable, so they are treated like an
    /// expired session.
    /// </summary>
    private static bool ExpiredAccessSession(BackendException error) =>
        error.Kind == BackendErrorKind.SessionExpired ||
        error.Code is "USER_INACTIVE" or "USER_NOT_FOUND" or "USER_EXPIRED";

    /// <summary>
    /// The offline fallback is allowed for expired sessions, forbidden responses, and unconfirmed
    /// transport failures (408, 429, 5xx). Codes that reject the account, product, traffic or
    /// device never allow it.
    /// </summary>
    private static bool AllowsAccessFallback(Exception error) =>
        error is BackendException { Code: not ("USER_INACTIVE" or
            "USER_NOT_FOUND" or "USER_EXPIRED" or "PRODUCT_DISABLED" or
            "USER_TRAFFIC_EXHAUSTED" or "AUTH_ENABLED_DEVICE_LIMIT_REACHED" or
            "AUTH_DEVICE_SWITCH_LIMIT_REACHED") } backendError &&
            (backendError.Kind is BackendErrorKind.SessionExpired or
                 BackendErrorKind.Forbidden ||
             backendError is { Kind: BackendErrorKind.Transport,
                 ConfirmedRejection: false,
                 Status: 408 or 429 or >= 500 and < 600 });

    private void SetManagedAccess(
        PanelAccount account,
        PanelSubscription subscription)
    {
        AccessClock clock = accessClock();
        managedAccess = new ManagedAccessSnapshot(
            account, subscription, clock,
            backend?.ConfirmedServerDate ?? clock.Utc);
        purchaseAccount = account;
        managedAccessSubscription = subscription;
        workspaceSubscription = subscription;
    }

    private void SetManagedAccessSubscription(
        PanelSubscription subscription)
    {
        managedAccessSubscription = subscription;
        if (managedAccess is { } access &&
            access.Subscription.Id == subscription.Id)
        {
            managedAccess = access with { Subscription = subscription };
        }
    }

    private async Task<bool> RefreshAccessBeforeDeadlineAsync(TimeSpan limit,
        Action check, CancellationToken ct)
    {
        if (purchaseAccount is null || !usesBackendFallback) return false;
        Task<bool> refresh;
        Task deadline;
        using CancellationTokenSource linked = CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        using CancellationTokenSource limited = new(limit);
        // Refreshes share one backend task under backendGate, so concurrent callers await the same
        // refresh.
        lock (backendGate)
        {
            if (backendRefresh is null || backendRefresh.IsCompleted)
            {
                backendRefresh = RunAccessRefreshAsync(accessClock,
                    linked.Token);
            }
            refresh = backendRefresh;
            if (refresh.IsCompleted && purchaseAccount is not null)
                ApplyAccountPresentation(purchaseAccount);
            deadline = AwaitAccessDeadlineAsync(limit, linked,
                limited.Token);
            // When the refresh has already finished, the deadline waiter is released at once.
            if (refresh.IsCompleted) linked.Cancel();
        }
        await Task.WhenAny(refresh, deadline);
        ct.ThrowIfCancellationRequested();
        if (refresh.IsCompleted)
        {
            await refresh;
            // cacheLock is taken around the check only when the backend fallback is off; otherwise
            // the check runs without it.
            if (!usesBackendFallback) await cacheLock.WaitAsync(ct);
            try { check(); } finally
            {
                if (!usesBackendFallback) cacheLock.Release();
            }
            return true;
        }
        // At the deadline the linked token is cancelled, and the refresh gets until the limit
        // token to wind down before the check runs and false is returned.
        CancellationToken deadlineToken = limited.Token;
        linked.Cancel();
        try
        {
            await refresh.WaitAsync(deadlineToken);
        }
        catch (OperationCanceledException) when
            (deadlineToken.IsCancellationRequested)
        {
        }
        ct.ThrowIfCancellationRequested();
        if (!usesBackendFallback) await cacheLock.WaitAsync(ct);
        try { check(); return false; } finally
        {
            if (!usesBackendFallback) cacheLock.Release();
        }
    }

    /// <summary>
    /// Requests use the verified subscription proxy only when no public HTTP client is configured.
    /// </summary>
    private ManagedRequestNetwork? ManagedNetwork => managedPublicHttp is null
        ? new ManagedRequestNetwork(() => (VerifiedSubscriptionProxyPort(), requestRoutes), null)
        : null;

    private SiteResolver CreateSiteResolver() =>
        new(backendDiscovery
            ?? throw new InvalidOperationException("官方线路发现接口不可用"), managedPublicHttp,
            Path.Combine(directory, "managed-site-cache")) { Network = ManagedNetwork };

    private ManagedClient PublicManagedClient(IReadOnlyList<Uri> gateways,
        ClientIdentity identity, bool loadErrorMessages = true) => new(gateways, identity,
        backendCredentials
            ?? throw new InvalidOperationException("官方线路发现接口不可用"), backendScope
            ?? throw new InvalidOperationException("官方线路发现接口不可用"),
        managedPublicHttp, loadErrorMessages: loadErrorMessages)
    { Network = ManagedNetwork };

    private void ApplyManagedConfiguration(
        SiteResolution resolution,
        JsonElement configuration)
    {
        // Called for its validation: an invalid configuration throws here before any field is
        // overwritten.
        ManagedSubscriptionPolicy.Parse(configuration);
        AnnouncementItem clientAlert = AnnouncementFeed.ClientAlert(configuration);
        string? previousRaw = operatorConfiguration is { } previous
            ? Protocol.OptionalString(previous, "clientAnnouncement")
            : null;
        bool notificationChanged = previousRaw != Protocol.OptionalString(
            configuration, "clientAnnouncement");
        backend?.ApplyClientConfiguration(configuration);
        operatorConfiguration = configuration;
        managedResolution = resolution;
        officialWebsite = resolution.Website;
        // Loaded account sections are cleared only when the client announcement text changed, so
        // they reload with the new notice.
        if (notificationChanged) loadedAccountSections.Clear();
        ClientSnapshot next = Snapshot with
        {
            RegistrationEnabled = resolution.RegistrationEnabled,
            InvitationsEnabled = resolution.InvitationsEnabled,
            SupportEnabled = SupportAvailable(configuration),
            OfficialWebsiteUrl = (SupportDestination.Https(
                    SupportDestination.String(configuration, "websiteUrl"))
                ?? officialWebsite)?.AbsoluteUri,
            CommunityUrl = SupportDestination.Https(SupportDestination.String(
                configuration, "communityUrl"))?.AbsoluteUri,
            ClientAnnouncement = clientAlert,
            AnnouncementServiceIdentity = backend?.GatewayBinding ?? "",
            InviteUrl = InvitationUrl(Protocol.OptionalString(configuration,
                    "frontendUrl"), Snapshot.InviteCode),
            ManagedConfigurationWarning = null
        };
        Set(next, false);
        if (Snapshot.IsAuthenticated && !Snapshot.IsGuest &&
            purchaseAccount is { } account) ApplyAccountPresentation(account);
    }

    private void EnsureManagedRefreshScheduled()
    {
        // Background refresh is started only while the controller is alive and discovery plus
        // credentials exist; without a backend it still runs for guest sessions, which resolve the
        // site anonymously.
        if (disposing || stopping.IsCancellationRequested ||
            backendDiscovery is null || backendCredentials is null ||
            backend is null && !Snapshot.IsGuest)
        {
            return;
        }
        lock (managedRefreshSync)
        {
            // At most one refresh loop runs at a time: a live, uncancelled run is left alone
            // instead of being replaced.
            if (managedRefreshCancellation is { } existing &&
                !existing.IsCancellationRequested &&
                managedRefreshRun is { IsCompleted: false })
            {
                return;
            }
            // The new run awaits the previous one first, so a cancelled loop finishes before its
            // successor touches shared state.
            Task previous = managedRefreshRun ?? Task.CompletedTask;
            CancellationTokenSource cancellation = CancellationTokenSource
                .CreateLinkedTokenSource(stopping.Token);
            managedRefreshCancellation = cancellation;
            managedRefreshRun = RunManagedRefreshLoopAsync(cancellation, previous);
        }
    }

    private void CancelManagedRefresh()
    {
        lock (managedRefreshSync)
        {
            if (managedRefreshCancellation is { } cancellation)
                cancellation.Cancel();
        }
    }

    /// <summary>
    /// Waits until the current refresh run has ended, then resets the refresh fields, but only if
    /// no newer run was started in the meantime; otherwise it loops and drains the newer run too.
    /// </summary>
    private async Task DrainManagedRefreshAsync()
    {
        while (true)
        {
            Task run;
            lock (managedRefreshSync) run = managedRefreshRun ??= Task.CompletedTask;
            if (run.IsCompleted)
            {
                await run;
                lock (managedRefreshSync)
                {
                    // The reference check keeps a drain from clearing the cancellation source of a
                    // run that replaced the one it awaited.
                    if (ReferenceEquals(run, managedRefreshRun))
                    {
                        managedRefreshRun = Task.CompletedTask;
                        managedRefreshCancellation?.Dispose();
                        managedRefreshCancellation = null;
                        return;
                    }
                }
                continue;
            }
            // Each wait on a still-running refresh is bounded by TaskTimeout.RejectionCleanup;
            // running past it is raised as an AccessProtectionException, not waited out forever.
            using CancellationTokenSource drain = new(TaskTimeout.RejectionCleanup);
            try
            {
                await run.WaitAsync(drain.Token);
            }
            catch (OperationCanceledException) when
                (drain.IsCancellationRequested)
            {
                throw new AccessProtectionException(
                    "托管线路刷新未能及时停止。");
            }
            lock (managedRefreshSync)
            {
                if (ReferenceEquals(run, managedRefreshRun))
                {
                    managedRefreshRun = Task.CompletedTask;
                    managedRefreshCancellation?.Dispose();
                    managedRefreshCancellation = null;
                    return;
                }
            }
        }
    }
}

/*
 * Runs client startup and later refreshes under the shared operation semaphore, and refreshes
 * order, ticket and account views for a request. On the first successful pass, InitializeAsync
 * loads profiles, startup preferences, rewrite settings and the backend once, guarded by the
 * loaded flag. On every pass it then loads geo resources, profiles, folder sync state and account
 * data. During the first load, a sharing violation sets a busy notice and returns without
 * throwing, so a later call can retry. Other failures are recorded and rethrown, and the semaphore
 * is always released.
 */
using System.IO;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Safe to call repeatedly: everything after the loaded block runs on each call, while the
    /// block itself runs only until one attempt completes.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The intent is captured before waiting on the semaphore and checked after acquiring it,
        // so a change made while this call was queued is seen by CheckProxyRecoveryIntent.
        var recoveryIntent = CaptureProxyRecoveryIntent();
        using var enrollmentLifetime = OperationLifetime(cancellationToken, true);
        var enrollmentCancellation = enrollmentLifetime.Token;
        await operation.WaitAsync(enrollmentCancellation);
        try
        {
            CheckProxyRecoveryIntent(recoveryIntent);
            connectionLifecycleStarted = true;
            // The filter catches only a first-load failure that needs portable recovery and is not
            // a sharing violation. It advances repair, rebuilds the repository and forces node
            // selections to reload. Sharing violations fall through to the outer busy handler
            // instead.
            try { await RecoverPortableImportIfNeededAsync(enrollmentCancellation); }
            catch (InvalidOperationException error) when (!loaded && Snapshot.PortableRecoveryRequired && !enrollmentCancellation.IsCancellationRequested && !UserDataRepair.IsSharingViolation(error))
            {
                RecordOperationFailure(error);
                UserDataRepair.Advance(directory, "", ConfigurationDirectory);
                repository = new ProfileRepository(ConfigurationDirectory);
                nodeSelectionsLoaded = false;
                Set(Snapshot with { PortableRecoveryRequired = false, Notice = L.T("") }, false);
            }
            // This is captured before the block sets loaded, so a first run skips
            // RefreshAccountAsync further down.
            var initialLoad = !loaded;
            await LoadNodeSelectionsAsync(initialLoad, enrollmentCancellation);
            if (!loaded)
            {
                repository.CheckStartupAccess();
                // True when either the legacy or the current settings file in the preferences
                // directory is write-blocked.
                repairStartupPreferenceLock = UserDataRepair.IsWriteBlocked(Path.Combine(PreferencesDirectory, Constants.LegacyClientSettingsFile))
                    || UserDataRepair.IsWriteBlocked(Path.Combine(PreferencesDirectory, SettingsFile));
                var storedProfiles = await repository.LoadAsync(enrollmentCancellation);
                profiles = storedProfiles;
                var startup = await ReadStartupPreferencesAsync(enrollmentCancellation);
                string startupOptionsIssue = null;
                if (startup is not null)
                {
                    var startupSettings = startup.Settings;
                    // These overrides change only the snapshot copy of the settings. TUN is turned
                    // off when the adaptive service lacks its TUN service. DNS is turned off when
                    // the nameservers fail basic validation, and an issue key is kept for the
                    // notice.
                    if (startupSettings.TunEnabled && service is AdaptiveConnectionService adaptive && adaptive.TunServiceMissing) startupSettings = startupSettings with { TunEnabled = false };
                    if (startupSettings.DnsEnabled && DnsAddressValidation.BasicIssue(startupSettings.DnsNameservers) is not null)
                    {
                        startupSettings = startupSettings with { DnsEnabled = false };
                        startupOptionsIssue = "settings:startup_dns_disabled";
                    }
                    Set(Snapshot with { ProfileId = startup.ProfileId, IsGuest = startup.IsGuest, UserName = startup.IsGuest ? "guest:current" : "user:current",
                        Settings = startupSettings, QuickStartCompleted = startup.QuickStartCompleted,
                        NodeDetectionOptions = ValidateNodeDetectionOptions(startup.NodeDetectionOptions ?? new NodeDetectionOptions()) }, false);
                }
                string restoreNotice = null;
                // Restore runs on the thread pool. A recovery failure becomes a notice rather than
                // stopping startup, while other exceptions reach the outer handlers.
                try { await Task.Run(proxy.Restore); }
                catch (Exception error) when (SystemProxyManager.IsRecoveryFailure(error)) { RecordOperationFailure(error); restoreNotice = L.T("connection:system_proxy_self_heal_failed"); }
                var rewriteSettings = await rewrite.LoadSettingsAsync(enrollmentCancellation);
                Set(Snapshot with { Rewrite = rewriteSettings }, false);
                await InitializeBackendAsync(enrollmentCancellation);
                // OfType drops null entries. If only startupOptionsIssue is set, the notice is
                // that key alone; if both are set, they are joined with one space.
                if (restoreNotice is not null || startupOptionsIssue is not null) Set(Snapshot with { Notice = string.Join(" ", new[] { restoreNotice, startupOptionsIssue }.OfType<string>()) }, false);
                loaded = true;
                // After a successful load, the busy flag is cleared and any busy notice left by an
                // earlier attempt is removed.
                startupStorageBusy = false;
                if (Snapshot.Notice == L.T("startup:resource.profilesBusy"))
                    Set(Snapshot with { Notice = null }, false);
                InitializeConnectionRecovery();
                Set(Snapshot with { IsInitialized = true }, false);
            }
            await LoadGeoResourcesAsync(enrollmentCancellation);
            UpdateProfiles();
            await WarmFolderSyncStateAsync(enrollmentCancellation);
            if (ownsConnection) await RefreshCoreAsync(enrollmentCancellation);
            // For a signed-in non-guest, login nodes are scheduled while the account is not ready;
            // otherwise the account is refreshed, but only on calls after the first load.
            if (accountSession is not null && !Snapshot.IsGuest)
            {
                if (!Snapshot.IsAccountReady)
                    ScheduleLoginNodes(purchaseAccount, true);
                else if (!initialLoad) await RefreshAccountAsync(enrollmentCancellation);
            }
            EnsureManagedRefreshScheduled();
            Set(Snapshot with { LastUpdated = DateTime.Now.ToString("HH:mm:ss") }, false);
        }
        catch (Exception error) when (!loaded && !enrollmentCancellation.IsCancellationRequested && UserDataRepair.IsSharingViolation(error))
        { if (!startupStorageBusy) RecordOperationFailure(error); startupStorageBusy = true; nodeSelectionsLoaded = false; Set(Snapshot with { Notice = L.T("startup:resource.profilesBusy") }, false); }
        catch (OperationCanceledException) when (enrollmentCancellation.IsCancellationRequested) { throw; }
        catch (Exception error)
        { if (startupStorageBusy && Snapshot.Notice == L.T("startup:resource.profilesBusy")) Set(Snapshot with { Notice = L.T("startup:resource.profilesRetry") }, false); startupStorageBusy = false; RecordOperationFailure(error); throw; }
        finally { operation.Release(); }
    }

    private async Task RefreshPendingOrderAsync(PanelSession session, CancellationToken ct)
    {
        // Requests page 1 with ten records, filtered to the pending status.
        var page = await backend.OrdersPageAsync(1, 10, session, "pending", ct);
        // The page is rejected as an invalid reply when the total is negative, when any record's
        // status is not 0 or 1, or when a positive total comes with no records. A bad reply throws
        // instead of clearing the pending order.
        if (page.Total < 0 || page.Records.Any(x => Protocol.RequiredInt64(x, "status") is not (0 or 1)) || (page.Total > 0 && page.Records.Count == 0)) throw new BackendException(BackendErrorKind.Response, L.T("response:invalid_reply"));
        // Checked after validation so that a cancelled call never overwrites the snapshot.
        ct.ThrowIfCancellationRequested();
        // The first record becomes the pending order; an empty page sets it to null.
        Set(Snapshot with { PendingOrder = page.Records.Select(OrderSummary).FirstOrDefault() }, false);
    }

    private async Task RequestAsync(CancellationToken ct, ClientRequest request)
    {
        // The authentication is captured once, and each CheckAuthentication after an await
        // compares against it and ct, aborting if the login changed mid-sequence.
        var authentication = CaptureAuthentication(backend);
        await RefreshAccountAsync(ct);
        CheckAuthentication(authentication, ct);
        if (!Snapshot.IsAccountReady) ScheduleLoginNodes(purchaseAccount, false);
        CheckAuthentication(authentication, ct);
        await RefreshOrdersAsync(ct, false);
        CheckAuthentication(authentication, ct);
        // Order detail reloads only when the flag is set and a detail is shown. Its id is copied
        // first because the snapshot can be replaced during the awaits.
        if (request.Flag && Snapshot.OrderDetail is { } order)
        {
            var orderId = order.Id;
            var detailSession = await RequireSessionAsync(ct, false);
            await LoadOrderDetailAsync(orderId, detailSession, ct, false);
            CheckAuthentication(authentication, ct);
        }
        // Tickets reload for the current page and size. A detail loads only when request.Id is
        // non-empty and matches a ticket in the refreshed list.
        if (request.Text == "工单")
        {
            await RefreshTicketsAsync(Snapshot.TicketsPage, Snapshot.TicketsPageSize, false, ct);
            CheckAuthentication(authentication, ct);
            var id = request.Id;
            if (id is { Length: > 0 } && Snapshot.Tickets.Any(x => x.Id == id))
            {
                var ticketId = Number(id);
                var ticketSession = await RequireSessionAsync(ct, false);
                await RefreshTicketDetailAsync(ticketId, ticketSession, ct);
                CheckAuthentication(authentication, ct);
            }
        }
        // The coupon is always cleared, and checkout is cleared only when the flag is set.
        Set(Snapshot with { Coupon = null, Checkout = request.Flag ? null : Snapshot.Checkout }, false);
    }
}

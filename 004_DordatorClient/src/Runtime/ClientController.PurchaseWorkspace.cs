using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using T = Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

// The account and purchase workspace's own state and the small steps that ClientController.AccountWorkspaceRequests.cs
// calls, on the project's panel client (ManagedClient) and session.
public sealed partial class ClientController
{
    /// <summary>The first unpaid order among the latest ones; it blocks a new purchase.</summary>
    private JsonElement? blockingOrder;
    /// <summary>The plan a new order replaces (PurchaseWorkspacePolicy.PreviousPlan).</summary>
    private long? purchasePreviousPlanId;
    private PurchaseResult? purchasePreferentialBalance;
    /// <summary>The order placed last, while its payment is pending.</summary>
    private PurchaseResult? purchaseResult;
    /// <summary>Traffic (bytes) that a replaced plan converts into; none unless a conversion was asked for.</summary>
    private long? replacementPurchaseTraffic;
    /// <summary>The months the chosen billing period covers.</summary>
    private int? preferentialPurchaseMonths;
    private bool PendingPurchaseIncludesReplacementTime;
    private bool CommissionTransferLocked;
    private CancellationTokenSource? paymentPolling;

    /// <summary>
    /// After a panel reply the caller did not expect: the panel's refusal of the session ends it
    /// (HandleServiceAuthenticationAsync), when the client and the account scope are still the
    /// ones the read ran under; any other failure leaves the session alone.
    /// </summary>
    private Task ValidateSessionAfterUnexpectedResponseAsync(ManagedClient? client, string? scope, Exception error, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return client is not null && ClassifyPanelFailure(error) is { Kind: PanelFailureKind.Authentication } failure
            ? HandleServiceAuthenticationAsync(failure.Kind, ReferenceEquals(backend, client) && CurrentAccountScope == scope)
            : Task.CompletedTask;
    }

    /// <summary>Ends a workspace step whose account scope is no longer the current one.</summary>
    private void CheckScope(string? scope)
    {
        if (scope is null || CurrentAccountScope != scope)
            throw new OperationCanceledException(T.T("The account changed. Refresh and try again."));
    }

    /// <summary>The account scope a panel session belongs to: the current one while it is the held session, else none.</summary>
    private string? SessionScope(PanelSession session) =>
        ReferenceEquals(session, accountSession) ? CurrentAccountScope : null;

    /// <summary>The CSRF token the panel client holds for a session, while it is the held session.</summary>
    private string? SessionCsrf(PanelSession session) =>
        ReferenceEquals(session, accountSession) ? backend?.CurrentCsrfToken : null;

    /// <summary>
    /// After an account read: the same client and account scope are still current, and the account
    /// read (when given) is the one the purchase pages hold. With <paramref name="ready"/> the
    /// account's access is built again from it.
    /// </summary>
    private bool UpdateAccountIntegrity(ManagedClient? client, string? scope, PanelAccount? account, bool ready)
    {
        if (client is null || !ReferenceEquals(backend, client) || CurrentAccountScope != scope) return false;
        if (account is not null && purchaseAccount is not null &&
            !string.Equals(account.Email, purchaseAccount.Email, StringComparison.OrdinalIgnoreCase)) return false;
        if (ready) RebuildAssuranceContext();
        return true;
    }

    /// <summary>The months a billing period covers; none for a one-time or reset price.</summary>
    private static int? PreferentialRenewalMonths(string period) => period switch
    {
        CatalogKeys.MonthlyCode => 1,
        CatalogKeys.QuarterlyCode => 3,
        CatalogKeys.HalfYearCode => 6,
        CatalogKeys.YearlyCode => 12,
        CatalogKeys.TwoYearCode => 24,
        CatalogKeys.ThreeYearCode => 36,
        _ => null
    };

    /// <summary>A billing period's label (BillingPeriods); an unlisted period by its code.</summary>
    private static string PeriodTitle(string period) =>
        BillingPeriods.FirstOrDefault(item => item.Code == period).Label ?? period;

    /// <summary>
    /// The billing period a plan is bought for when a replaced plan's traffic converts into it: the
    /// plan's first priced period, when the plan's allowance (transfer_enable) is that traffic.
    /// </summary>
    private static string? PeriodForReplacementTraffic(JsonElement plan, long traffic) =>
        Protocol.OptionalInt64(plan, "transfer_enable") == traffic
            ? Protocol.PeriodPrices(plan).Select(price => price.Key).FirstOrDefault()
            : null;

    /// <summary>The account's access, built again from the account and subscription last read.</summary>
    private void RebuildAssuranceContext()
    {
        if (purchaseAccount is { } account && workspaceSubscription is { } subscription)
            SetManagedAccess(account, subscription);
    }

    /// <summary>
    /// An order checked after it was placed: a paid or finished one (status 1 or 3) leaves no
    /// purchase pending; any other is shown as the pending order, and the purchase is refused as
    /// unpaid.
    /// </summary>
    private Task FinishPurchaseAsync(JsonElement order, long planId, long? couponId, decimal discount, int? months,
        bool referencesBalance, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var paid = Protocol.OptionalInt64(order, "status") is 1 or 3;
        Set(Snapshot with
        {
            PendingOrder = paid ? null : OrderSummary(order),
            PendingPurchaseContext = null,
            PendingPurchaseCoupon = null,
            PendingPurchaseDiscount = 0,
            PendingPurchaseMonths = null,
            PendingPurchaseReferencesBalance = false
        }, false);
        if (!paid) throw new InvalidOperationException(T.T("The order is not paid yet. Finish payment, then refresh the orders."));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The credit a replaced plan gives towards the new one. The panel reports none for the replaced
    /// plan's unused time, so nothing is credited.
    /// </summary>
    private decimal CreditForLongestPriceWindow(PanelSession session)
    {
        CheckScope(SessionScope(session));
        return 0;
    }

    /// <summary>Shows the window an address to finish a payment at (the checkout of the order placed last).</summary>
    private void Open(string address, string title) =>
        Set(Snapshot with
        {
            Checkout = new CheckoutItem(purchaseResult?.Verification ?? "", CheckoutKind.PaymentLink, address),
            Notice = title
        }, false);

    /// <summary>Shows a fetched payment page, by its confirmation address, for the current account.</summary>
    private Task RenderPaymentHtmlAsync(string html, string address, string? scope, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        CheckScope(scope);
        Open(address, T.T("Finish payment"));
        return Task.CompletedTask;
    }

    /// <summary>A checkout whose reply is a page to render: its payment address is shown, else nothing is offered.</summary>
    private async Task CheckoutAndRenderHtmlResultAsync(string verification, long methodId, string? csrf, string? scope, CancellationToken ct)
    {
        var method = await backend!.CheckoutAsync(verification, methodId, csrf, scope, ct).ConfigureAwait(false);
        CheckScope(scope);
        if ((method.PayUrl ?? method.QrUrl) is { Length: > 0 } address) Open(address.Trim(), T.T("Finish payment"));
    }

    /// <summary>
    /// Checks a pending order every five seconds for five minutes, until it is paid; a paid order
    /// finishes the pending purchase. A newer purchase, a sign-out or shutdown ends the polling.
    /// </summary>
    private void StartPaymentPolling(string verification, CheckoutMethod method)
    {
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        Interlocked.Exchange(ref paymentPolling, cancellation)?.Cancel();
        _ = PollAsync(cancellation.Token);

        async Task PollAsync(CancellationToken ct)
        {
            try
            {
                for (var attempt = 0; attempt < 60; attempt++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    if (backend is not { } client || Snapshot.PendingPurchaseContext is not { } session) return;
                    var order = await client.CheckOrderAsync(verification, method.Csrf, SessionScope(session), ct).ConfigureAwait(false);
                    if (Protocol.OptionalInt64(order, "status") is not (1 or 3)) continue;
                    var pending = Snapshot;
                    await FinishPurchaseAsync(order, 0, pending.PendingPurchaseCoupon, pending.PendingPurchaseDiscount,
                        pending.PendingPurchaseMonths, pending.PendingPurchaseReferencesBalance, ct).ConfigureAwait(false);
                    purchaseResult = null;
                    return;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception error) { RecordOperationFailure(error); }
        }
    }

    /// <summary>Tells the user the outcome of a sensitive account change.</summary>
    private void NoticeSensitiveDialog(string title, string text, NoticeSeverity severity) =>
        Set(Snapshot with { Notice = T.T(title) + ": " + T.T(text) }, false);

    // ---- workspace reads ----

    /// <summary>How long a workspace read waits for an account change to end, in milliseconds.</summary>
    private static class WorkspaceGate
    {
        internal const int DefaultTimeout = 30_000;
    }

    /// <summary>What an empty or unavailable workspace page says.</summary>
    private static class WorkspaceStatus
    {
        internal const string emptyStatus = "No records yet.";
        internal const string unavailableStatus = "The account is unavailable.";
    }

    private AuthenticatedAccountGate? accountGate;
    /// <summary>Workspace reads wait behind the account lock that sign-in and sign-out hold (authenticationLock).</summary>
    private AuthenticatedAccountGate authenticatedAccountGate =>
        LazyInitializer.EnsureInitialized(ref accountGate, () => new AuthenticatedAccountGate(authenticationLock));

    /// <summary>The workspace a read belongs to: the sign-in and the account scope.</summary>
    private string V() => Volatile.Read(ref authenticationIntent).ToString(CultureInfo.InvariantCulture) + "/" + CurrentAccountScope;

    /// <summary>
    /// Runs a workspace read beside other reads, once no account change holds the account (waiting
    /// at most <paramref name="acquireTimeout"/>); what it read is kept only while the scope, the
    /// session and the <paramref name="workspace"/> (V) it ran for are still current.
    /// </summary>
    private async Task<TValue> Share<TValue>(Type kind, string workspace, Func<Task<TValue>> read, AuthenticationScope? scope,
        CancellationToken ct, PanelSession? expectedSession, int acquireTimeout)
    {
        try { await authenticatedAccountGate.WaitForReadAsync(acquireTimeout, ct).ConfigureAwait(false); }
        catch (TimeoutException error) { throw new TimeoutException(T.F("The account is busy ({0}). Try again.", kind.Name), error); }
        var value = await read().ConfigureAwait(false);
        if (ValidateScope(scope, expectedSession) is null || V() != workspace)
            throw new InvalidOperationException(T.T("Sign in first."));
        return value;
    }

    /// <summary>The scope while it is current and the session (when given) is still the held one; else none.</summary>
    private AuthenticationScope? ValidateScope(AuthenticationScope? scope, PanelSession? expectedSession) =>
        scope is not null && AuthenticationIsCurrent(scope) &&
        (expectedSession is null || ReferenceEquals(expectedSession, accountSession)) ? scope : null;

    /// <summary>Runs a step alone among the steps that change the local profiles (profileMutationFence).</summary>
    private async Task<TValue> WithLocalWorkspaceExclusiveAsync<TValue>(Func<Task<TValue>> step, CancellationToken ct)
    {
        await profileMutationFence.WaitAsync(ct).ConfigureAwait(false);
        try { return await step().ConfigureAwait(false); }
        finally { profileMutationFence.Release(); }
    }

    /// <summary>Runs a step once the sign-in's stored session is not being written (credentialMutation).</summary>
    private async Task WithPersistenceLockAsync(Func<Task> step, CancellationToken ct)
    {
        await credentialMutation.WaitAsync(ct).ConfigureAwait(false);
        try { await step().ConfigureAwait(false); }
        finally { credentialMutation.Release(); }
    }

    /// <summary>
    /// Runs a workspace read, and once more when the panel session had expired under it (the held
    /// session is refreshed first, and with <paramref name="reloadConfiguration"/> the panel's
    /// client configuration read again) or the commission context was replaced during it.
    /// </summary>
    private async Task RetryWorkspaceReadOnceAfterExpiredContextAsync(Func<Task> read, CancellationToken ct, bool reloadConfiguration = true)
    {
        try
        {
            await read().ConfigureAwait(false);
            return;
        }
        catch (Exception error) when (!ct.IsCancellationRequested &&
            (error is CommissionContextReplacedException || error is BackendException { Kind: BackendErrorKind.SessionExpired }))
        {
        }
        await RequireSessionAsync(ct).ConfigureAwait(false);
        if (reloadConfiguration && backend is { } client)
            client.ApplyClientConfiguration(await client.ClientConfigurationAsync(ct).ConfigureAwait(false));
        await read().ConfigureAwait(false);
    }

    // ---- the order pages ----

    private long ordersLoadGeneration;
    /// <summary>The orders of the pages read, for the window to pick the one whose plan is starting.</summary>
    private readonly ConcurrentQueue<long> activationsForSelection = new();

    /// <summary>The state an order page load shows: its first record, size, total, filter and rows.</summary>
    private sealed record OrdersPageState(int First, int Size, long Total, string Filter, IReadOnlyList<OrderItem>? Rows,
        bool ActivationStarted, string? IfEmpty);

    /// <summary>
    /// Starts an order page load: a new generation (older loads are then stale), the page to ask the
    /// panel for, and the sign-in the load runs under. A changed page, size or filter clears the
    /// rows shown.
    /// </summary>
    private void LoadingBeginning(bool reset, int current, int size, string filter, out long generation, out int apiCurrent, out long detailToken)
    {
        generation = Interlocked.Increment(ref ordersLoadGeneration);
        apiCurrent = Math.Max(1, current);
        detailToken = Volatile.Read(ref authenticationIntent);
        if (reset)
            Set(Snapshot with { Orders = [], OrdersPage = apiCurrent, OrdersPageSize = size, OrdersTotal = 0, OrdersFilter = filter, OrdersPageLoaded = false }, false);
    }

    /// <summary>The load is the latest one, under the same sign-in.</summary>
    private bool LoadingCurrent(long generation, long detailToken) =>
        generation == Volatile.Read(ref ordersLoadGeneration) && detailToken == Volatile.Read(ref authenticationIntent);

    private static OrdersPageState PageState(int first, int size, long total, string filter, IEnumerable<OrderItem>? rows = null,
        bool activationStarted = false, string? ifEmpty = null) =>
        new(first, size, total, filter, rows?.ToList(), activationStarted, ifEmpty);

    /// <summary>Shows an order page: loading (no rows yet) or loaded with its rows.</summary>
    private void PushLoading(OrdersPageState state, bool loaded = true) =>
        Set(Snapshot with
        {
            Orders = state.Rows ?? Snapshot.Orders,
            OrdersPage = state.Size > 0 ? (state.First - 1) / state.Size + 1 : 1,
            OrdersPageSize = state.Size,
            OrdersTotal = state.Total,
            OrdersFilter = state.Filter,
            OrdersPageLoaded = loaded,
            Notice = state.Total == 0 && state.IfEmpty is { } empty ? T.T(empty)
                : state.ActivationStarted ? T.T("The plan of the selected order is starting.") : Snapshot.Notice
        }, false);

    private void PushOrderLoadFailure() =>
        Set(Snapshot with { OrdersPageLoaded = false, Notice = T.T("Could not load the orders. Try again.") }, false);

    /// <summary>The profile the configuration editor holds, kept across a page read.</summary>
    private string EditableIdentity() => Snapshot.EditingProfileId;

    private void SetEditableIdentity(string profileId)
    {
        if (Snapshot.EditingProfileId != profileId) Set(Snapshot with { EditingProfileId = profileId }, false);
    }

    // ---- the account workspace ----

    /// <summary>The account a blocked workspace was read for (expired, disabled or out of traffic); none while it is not blocked.</summary>
    private PanelAccount? workspaceBlockedAccount;

    private bool SelectAvailableBlockedAccount() => workspaceBlockedAccount is not null;

    /// <summary>A blocked workspace's account is read again, so its block is the panel's current one.</summary>
    private Task ValidateWorkspaceAccessAsync(CancellationToken ct) => RefreshAccountAsync(ct);

    /// <summary>With no plan chosen and a single plan type offered, that type is chosen.</summary>
    private bool SelectAvailablePlan()
    {
        if (Snapshot.PurchaseSelectedPlanId is not null || Snapshot.PurchasableTypes.Count != 1 ||
            !long.TryParse(Snapshot.PurchasableTypes[0].Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return false;
        Set(Snapshot with { PurchaseSelectedPlanId = id }, false);
        return true;
    }

    /// <summary>Opens the purchase editor on what was loaded.</summary>
    private void PushPurchaseState() => Set(Snapshot with { PurchasableEditorOpen = true }, false);

    // ---- the account workspace's readiness ----

    /// <summary>Guards the profile list while the workspace removes a temporary login profile from it.</summary>
    private readonly object profileLock = new();
    private readonly ActiveSessionOperations activeSessionOperations = new();
    /// <summary>A reload of the panel's client configuration that the account overview waits for; none runs.</summary>
    private Task? supportingConfigurationReload;
    /// <summary>Account scopes whose sessions the panel refused, and those still cached as valid.</summary>
    private readonly HashSet<string> invalidatedAccountKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> cachedInvalidAccountKeys = new(StringComparer.Ordinal);
    /// <summary>The accounts read for each account scope (the blocked workspace's account is looked up here).</summary>
    private readonly Dictionary<string, PanelAccount> accountProfiles = new(StringComparer.Ordinal);

    /// <summary>The write generations the workspace reserves for settings and profiles while it gets ready.</summary>
    private sealed record GenerationReservation(long Settings, long Profiles);
    private GenerationReservation? AccountWorkspaceStrictGenerations;
    private readonly GenerationStore settingsStore = new();

    /// <summary>
    /// Write generations of settings and profiles, reserved before the workspace gets ready. No
    /// write is made under a reserved generation, so cancelling one when the workspace fails leaves
    /// nothing to void.
    /// </summary>
    private sealed class GenerationStore
    {
        private long next;

        internal long Reserve() => Interlocked.Increment(ref next);

        internal void Cancel(IEnumerable<long> generations) { }
    }

    private GenerationReservation GenerationReservations() => new(settingsStore.Reserve(), settingsStore.Reserve());

    /// <summary>Shows the profile list and saves it in the background; a failed save is recorded.</summary>
    private void PersistProfiles()
    {
        UpdateProfiles();
        var saved = profiles.ToList();
        _ = SaveAsync();

        async Task SaveAsync()
        {
            try { await repository.SaveAsync(saved, stopping.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
            catch (Exception error) { RecordOperationFailure(error); }
        }
    }

    /// <summary>Saves the preferences of a state published in the background; a failed save is recorded.</summary>
    private void PersistBackgroundSettings(ClientSnapshot state)
    {
        _ = SaveAsync();

        async Task SaveAsync()
        {
            try { await SavePreferencesAsync(stopping.Token, restoredSnapshot: state).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
            catch (Exception error) { RecordOperationFailure(error); }
        }
    }

    /// <summary>Shows the account and its subscription (SetManagedAccess, ApplyAccountPresentation) and keeps the account for its scope.</summary>
    private void ApplyAccountOverview(PanelAccount account, PanelSubscription subscription)
    {
        SetManagedAccess(account, subscription);
        ApplyAccountPresentation(account);
        if (!string.IsNullOrEmpty(CurrentAccountScope)) accountProfiles[CurrentAccountScope] = account;
        Set(Snapshot with { AccountOverviewApplied = true }, false);
    }

    /// <summary>
    /// Ends a session the panel refused: the account scope is marked invalid, the session cleared,
    /// waiting reads let go, and the sign-in ended (HandleServiceAuthenticationAsync) while the
    /// session is still the held one. Without an operation of its own (another revocation runs)
    /// nothing is done.
    /// </summary>
    private async Task RevokeInvalidatedSessionAsync(ManagedClient? client, ActiveSessionOperations operations, AuthenticatedAccountGate gate,
        PanelSession? session, string reason, Action clear, AuthenticationLifecycleOperation operation, CancellationToken ct, bool current,
        object profileGuard, HashSet<string> cachedKeys, HashSet<string> invalidKeys)
    {
        using (operation)
        {
            if (!operation.IsAvailable || client is null) return;
            ct.ThrowIfCancellationRequested();
            var held = ReferenceEquals(backend, client) && ReferenceEquals(session, accountSession);
            lock (profileGuard)
            {
                invalidKeys.Add(CurrentAccountScope);
                cachedKeys.Remove(CurrentAccountScope);
            }
            clear();
            gate.PreemptQueuedExclusiveAcquisitions();
            await HandleServiceAuthenticationAsync(PanelFailureKind.Authentication, current && held).ConfigureAwait(false);
            if (held) Set(Snapshot with { Notice = T.T(reason) }, false);
        }
    }

    /// <summary>
    /// Stores the session again and checks that the stored one is it; a session that must pass the
    /// portal's two-factor check is not kept.
    /// </summary>
    private async Task PersistAndVerifyAuthenticatedSessionAsync(ManagedClient client, PanelSession? session, bool requireTwoFactor, CancellationToken ct)
    {
        if (session is null || requireTwoFactor) throw new InvalidOperationException(T.T("Sign in again to confirm this device."));
        await client.KeepSessionAsync(session, ct).ConfigureAwait(false);
        if ((await client.StoredSessionAsync(ct).ConfigureAwait(false))?.AccessToken != session.AccessToken)
            throw new InvalidOperationException(T.T("Your account was updated, but the new login session could not be saved. Sign in again."));
    }

    /// <summary>
    /// With no profile active, selects the account's managed profile; without
    /// <paramref name="strictAccountScope"/> the first profile when the account has none. A
    /// background sign-in leaves a chosen profile alone.
    /// </summary>
    private async Task SelectInitialProfileAsync(CancellationToken ct, bool backgroundLogin = false, bool strictAccountScope = false)
    {
        var initial = profiles.FirstOrDefault(p => p.IsManaged && p.AccountScope == CurrentAccountScope) ??
            (strictAccountScope ? null : profiles.FirstOrDefault());
        if (initial is null || initial.Id == Snapshot.ProfileId || backgroundLogin && Snapshot.ProfileId.Length > 0) return;
        await SwitchProfileAsync(initial, ct).ConfigureAwait(false);
    }

    /// <summary>A blocked workspace shows none of the account's pages, only why it is blocked.</summary>
    private void ClearWorkspacePublicState(string blocked) =>
        Set(Snapshot with
        {
            Plans = [], PurchasePlans = [], PurchasableTypes = [], Orders = [], PendingOrder = null, InvitationCodes = [],
            Notice = T.T(blocked)
        }, false);

    // ---- the profiles a sign-in adds ----

    /// <summary>
    /// The profiles a sign-in added that still have to be downloaded: each has a source and has
    /// never been read from it. Preparing commits nothing; the downloads run as one refresh.
    /// </summary>
    private static class ProfileBatch
    {
        internal sealed record Download(string ProfileId, string SourceUrl);

        internal static List<Download> PrepareWithoutCommit(ClientController controller) =>
            controller.profiles
                .Where(profile => !string.IsNullOrEmpty(profile.SourceUrl) && profile.UpdatedAt == DateTimeOffset.MinValue)
                .Select(profile => new Download(profile.Id, profile.SourceUrl))
                .ToList();

        /// <summary>A batch that could not be prepared is shown and recorded, while the sign-in it belongs to is current.</summary>
        internal static void ReportPrepareFailure(ClientController controller, Exception error, long intent)
        {
            if (Volatile.Read(ref controller.authenticationIntent) != intent) return;
            controller.RecordOperationFailure(error);
            controller.Set(controller.Snapshot with { Notice = T.T("The account's configurations could not be prepared.") + " " + error.Message }, false);
        }

        internal static JsonArray ConfigurationArray(IEnumerable<Download> downloads) =>
            new(downloads.Select(download => (JsonNode?)new JsonObject { ["id"] = download.ProfileId, ["url"] = download.SourceUrl }).ToArray());
    }

    /// <summary>Runs a step alone among the steps that change the profiles (profileMutationFence).</summary>
    private Task<TValue> WithProfileLock<TValue>(Func<Task<TValue>> step, CancellationToken ct) =>
        WithLocalWorkspaceExclusiveAsync(step, ct);

    /// <summary>
    /// Downloads the profiles of a batch (its download_list) one after another through the profile
    /// refresh, while the sign-in it was prepared for is current. <paramref name="automatic"/>
    /// refreshes report as background ones; <paramref name="sharedScope"/> says the batch may hold
    /// the panel's shared configurations, else only the account's own profiles are read.
    /// </summary>
    private async Task RefreshAsync(JsonObject configuration, bool automatic, bool sharedScope, long intent, CancellationToken ct)
    {
        if (configuration["download_list"] is not JsonArray downloads) return;
        foreach (var item in downloads)
        {
            if (item?["id"]?.GetValue<string>() is not { Length: > 0 } id) continue;
            if (Volatile.Read(ref authenticationIntent) != intent) return;
            if (!sharedScope && profiles.FirstOrDefault(profile => profile.Id == id) is { IsManaged: true } managed &&
                managed.AccountScope != CurrentAccountScope) continue;
            await RunProfileRefreshBatchAsync(id, false, automatic, ct).ConfigureAwait(false);
        }
    }
}

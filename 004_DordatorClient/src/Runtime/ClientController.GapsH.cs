using System.Globalization;
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using L = Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

// The account refresh, the coupon check, the order and the startup configuration load on the flat
// ManagedClient. Their first shapes (ClientController.AccountRuntime.cs, out of the build) run on a
// panel API and session members that no file has.
public sealed partial class ClientController
{
    /// <summary>
    /// Reads the signed-in account and its subscription through the held session and shows them:
    /// the account through ApplyAccountPresentation, the subscription as the summary the window
    /// reads, both as the managed access (SetManagedAccess). A result read under an authentication
    /// that changed meanwhile is dropped. The account's node profile is loaded by the caller that
    /// asks for it (.41 RefreshManagedAccountNodesAsync).
    /// </summary>
    private async Task RefreshAccountCoreAsync(CancellationToken ct, PanelAccount? preparedAccount,
        bool deferSessionRevocation = false, bool backgroundLogin = false,
        bool nodeUpdate = false)
    {
        ManagedClient client = await RequireBackendAsync(ct).ConfigureAwait(false);
        AuthenticationScope scope = CaptureAuthentication(client);
        PanelSession session = await RequireSessionAsync(ct, deferSessionRevocation).ConfigureAwait(false);
        CheckAuthentication(scope, ct);
        Task<PanelAccount> accountTask = preparedAccount is null
            ? client.AccountAsync(session, ct)
            : Task.FromResult(preparedAccount);
        Task<PanelSubscription> subscriptionTask = client.SubscriptionAsync(session, ct);
        try
        {
            await Task.WhenAll(accountTask, subscriptionTask).ConfigureAwait(false);
        }
        catch (Exception error) when (ClassifyPanelFailure(error) is { Kind: PanelFailureKind.Authentication } failure &&
                                      !deferSessionRevocation)
        {
            await HandleServiceAuthenticationAsync(failure.Kind, AuthenticationIsCurrent(scope)).ConfigureAwait(false);
            throw;
        }
        PanelAccount account = await accountTask.ConfigureAwait(false);
        PanelSubscription subscription = await subscriptionTask.ConfigureAwait(false);
        CheckAuthentication(scope, ct);
        if (string.IsNullOrEmpty(CurrentAccountScope))
            CurrentAccountScope = session.AccountBinding + "" + ManagedClient.SubscriptionId(account.Email);
        SetManagedAccess(account, subscription);
        ApplyAccountPresentation(account);
        long used = subscription.Uploaded + subscription.Downloaded;
        var summary = new SubscriptionSummary(
            subscription.TransferLimit > 0 ? FormatBytes(used) + " / " + FormatBytes(subscription.TransferLimit) : FormatBytes(used),
            FormatBytes(subscription.Uploaded),
            FormatBytes(subscription.Downloaded),
            subscription.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "Permanent",
            used,
            subscription.TransferLimit)
        {
            EstimatedResetStart = subscription.EstimatedResetStart,
            TrafficResetDays = subscription.TrafficResetDays
        };
        Set(Snapshot with
        {
            SubscriptionName = subscription.Name,
            SubscriptionUsage = summary.Usage,
            SubscriptionSummary = summary
        }, false);
    }

    /// <summary>
    /// The panel's client configuration at start: .36 AttachAccountNodesAsync reads and applies it,
    /// and falls back to the cached access proof for a remembered session the panel cannot reach.
    /// The profile store itself is loaded by the controller's start (.40).
    /// </summary>
    private Task LoadStartupConfigurationAsync(ManagedClient? client, SiteResolution? resolution, CancellationToken ct)
    {
        operatorConfiguration = null;
        return client is null || resolution is null ? Task.CompletedTask : AttachAccountNodesAsync(client, resolution, ct);
    }

    /// <summary>
    /// Checks a coupon for a plan and period (the window sends the plan in Id, the code in Text, the
    /// period in SecondaryText) and shows the result as the snapshot's Coupon. Only the listed
    /// billing periods are accepted (PurchasePeriod).
    /// </summary>
    private async Task VerifyPurchaseCouponAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        ManagedClient client = await RequireBackendAsync(ct).ConfigureAwait(false);
        long planId = Number(request.Id ?? "");
        string period = PurchasePeriod(request.SecondaryText ?? "").Value;
        string code = Required((request.Text ?? "").Trim(), "coupon code");
        AuthenticationScope scope = CaptureAuthentication(client);
        JsonElement? terms = await client.CheckCouponAsync(code, planId, request.Id, period, null, ct).ConfigureAwait(false);
        CheckAuthentication(scope, ct);
        if (terms is not { } coupon)
            throw new InvalidOperationException(L.T(baa.dli.axr()));
        // A coupon of type 2 takes a percentage off; any other type takes an amount, shown as the
        // account's amounts are (AddMoneyDetail).
        string discount = coupon.TryGetProperty("value", out JsonElement value)
            ? Protocol.OptionalInt64(coupon, "type") == 2 ? value.ToString() + "%" : Money(Protocol.Cents(value))
            : "";
        Set(Snapshot with
        {
            Coupon = new CouponResult(request.Id ?? "", period, code, Protocol.OptionalString(coupon, "name") ?? code,
                true, discount, "")
        }, false);
    }

    /// <summary>
    /// Places an order for a plan and period (Id and Text; a checked coupon code in SecondaryText)
    /// through the panel client's billing, which is a stand-in: the order stays unpaid and no
    /// payment is offered. The created order is shown and the order list read again.
    /// </summary>
    private async Task CreatePurchaseOrderAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        ManagedClient client = await RequireBackendAsync(ct).ConfigureAwait(false);
        long planId = Number(request.Id ?? "");
        string period = PurchasePeriod(request.Text ?? "").Value;
        string? coupon = string.IsNullOrWhiteSpace(request.SecondaryText) ? null : request.SecondaryText.Trim();
        AuthenticationScope scope = CaptureAuthentication(client);
        PlanOrder order = await client.SavePlanOrderAsync(planId, period, null, coupon, null, ct).ConfigureAwait(false);
        CheckAuthentication(scope, ct);
        Set(Snapshot with { CreatedOrderId = order.Verification, Coupon = null }, false);
        await RefreshOrdersAsync(ct, deferSessionRevocation: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a panel read for the account workspace: the scope (and the session, when given) must
    /// be current before the read and the scope again after it, so a read that a sign-out or an
    /// account switch overtook is dropped. The workspace gate that .3 queued reads behind exists
    /// nowhere; reads are not queued.
    /// </summary>
    private async Task<T> WorkspaceReadAsync<T>(bool releaseForRead, Func<Task<T>> fetch, AuthenticationScope? scope,
        CancellationToken ct, PanelSession? expectedSession = null)
    {
        if (scope is not null) CheckAuthentication(scope, ct);
        if (expectedSession is not null && !ReferenceEquals(expectedSession, accountSession))
            throw new InvalidOperationException(L.T("Sign in first."));
        T value = await fetch().ConfigureAwait(false);
        if (scope is not null) CheckAuthentication(scope, ct);
        return value;
    }

    /// <summary>The account workspace is ready once the account's node profile is loaded
    /// (.41 RefreshManagedAccountNodesAsync sets IsAccountReady).</summary>
    private async Task EnsureAccountWorkspaceReadyAsync(CancellationToken ct, bool backgroundLogin = false)
    {
        if (backend is null || Snapshot.IsAccountReady) return;
        await RefreshManagedAccountNodesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The plans for purchase, with the requested one (.42 RefreshAccountPlansAsync).</summary>
    private Task LoadPurchaseContextAsync(string? selectedId, CancellationToken ct) =>
        RefreshAccountPlansAsync(selectedId is null ? null : Number(selectedId), ct);

    private Task RefreshPlansAsync(CancellationToken ct, long? selectedId = default) =>
        RefreshAccountPlansAsync(selectedId, ct);

    /// <summary>A plan's rows for each billing period (.37 CreatePlanItems).</summary>
    private IEnumerable<PlanItem> PresentPlan(JsonElement plan, PanelAccount? account) =>
        CreatePlanItems(plan, account!);

    /// <summary>The unpaid order that blocks a new purchase (.40 RefreshPendingOrderAsync: PendingOrder).</summary>
    private Task RefreshBlockingOrderAsync(PanelSession session, CancellationToken ct) =>
        RefreshPendingOrderAsync(session, ct);

    private Task LoadCommissionStateAsync(PanelSession session, CancellationToken ct) =>
        LoadCommissionsAsync(session, ct);

    private Task<long?> LoadCommissionBalanceAsync(PanelSession session, CancellationToken ct) =>
        RefreshCommissionSummaryAsync(session, ct);

    private Task<WithdrawalOptions> LoadWithdrawalOptionsAsync(PanelSession session, CancellationToken ct) =>
        RefreshWithdrawalAsync(session, ct);
}

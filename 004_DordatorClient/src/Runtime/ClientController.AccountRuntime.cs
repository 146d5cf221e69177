using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// The account refresh, the coupon check, the order and the startup configuration load (the
// panel's Accounts/Operator reads: Backend/ManagedClient.AccountGroups.cs).
public sealed partial class ClientController
{
    private async Task VerifyPurchaseCouponAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        string period = PurchasePeriod(Required(request.SecondaryText ?? "", baa.dli.axo())).Value;
        string code = Required(request.Text ?? "", baa.dli.axp());
        try
        {
            // The panel client (ManagedClient) is the panel API: the coupon is checked there.
            string plan = Required(request.Id ?? "", baa.dli.axq());
            JsonElement? quote = await (backend ?? await RequireBackendAsync(ct).ConfigureAwait(false))
                .CheckCouponAsync(code, Number(plan), plan, period, null, ct).ConfigureAwait(false);
            if (quote is not { } terms)
            {
                throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.axr()));
            }
            // The verified quote is stored with the plan, period and code it was checked for. An
            // order takes it only for exactly that combination.
            Snapshot = Snapshot with
            {
                Coupon = new CouponResult(plan, period, code, Protocol.OptionalString(terms, "name") ?? code, true,
                    terms.TryGetProperty("value", out JsonElement value)
                        ? Protocol.OptionalInt64(terms, "type") == 2 ? value.ToString() + "%" : Money(Protocol.Cents(value))
                        : "", "")
            };
        }
        catch (PanelRequestException error) when (error.Kind == PanelFailureKind.Authentication)
        {
            await HandleServiceAuthenticationAsync(error.Kind, backend?.GatewayBinding == backendScope).ConfigureAwait(false);
            throw;
        }
        catch (PanelRequestException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (BackendException error) when (error.Status == 422)
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.axr()), error);
        }
        catch (HttpRequestException error)
        {
            throw new PanelRequestException(PanelFailureKind.Network, baa.dli.axs(), error, retryable: true);
        }
        catch (BackendException error) when (error.Kind == BackendErrorKind.DiscoveryUnavailable)
        {
            backend?.DemandDiscovery();
            throw new PanelRequestException(PanelFailureKind.Network, baa.dli.axf(), error, retryable: true);
        }
        catch (Exception error) when (backend is not null && ClassifyPanelFailure(error) is { } failure)
        {
            if (failure.Kind == PanelFailureKind.Authentication)
            {
                await HandleServiceAuthenticationAsync(failure.Kind, backend?.GatewayBinding == backendScope).ConfigureAwait(false);
            }
            throw new PanelRequestException(failure.Kind, error.Message, error, retryable: failure.Retryable);
        }
    }

    private async Task CreatePurchaseOrderAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        string period = PurchasePeriod(Required(request.Text ?? "", baa.dli.axo())).Value;
        string? coupon = string.IsNullOrWhiteSpace(request.SecondaryText) ? null : request.SecondaryText.Trim();
        // The checked coupon (VerifyPurchaseCouponAsync) for this plan, period and code, if any.
        CouponResult? intent = Snapshot.Coupon is { } checkedCoupon && checkedCoupon.PlanId == request.Id
            && checkedCoupon.Period == period && checkedCoupon.Code == coupon ? checkedCoupon : null;
        // Checkout requires a previously verified, valid quote. An order is never created for an
        // unchecked coupon.
        if (coupon is not null && intent is not { Applicable: true })
        {
            throw new PanelRequestException(PanelFailureKind.Validation, baa.dli.axt());
        }
        // The session label is used in the panel purchase call. An empty label, or one containing
        // a path separator or a colon, is rejected before any order is created.
        string label = Snapshot.Email ?? "";
        if (label.Length == 0 || label.IndexOfAny(['\\', '/', ':']) >= 0)
        {
            throw new PanelRequestException(PanelFailureKind.Validation, baa.dli.axu());
        }

        (Uri PaymentPage, Uri? ConfirmationUrl, string OrderNo) confirmation;
        ManagedClient client = backend ?? await RequireBackendAsync(ct).ConfigureAwait(false);
        try
        {
            // The order is placed, then checked out with the payment method when the request names
            // one (the window's CreateOrder names none: its CheckoutOrder pays the placed order).
            PlanOrder placed = await client.SavePlanOrderAsync(Number(Required(request.Id ?? "", baa.dli.axq())), period, null, coupon, null, ct).ConfigureAwait(false);
            Snapshot = Snapshot with { CreatedOrderId = placed.Verification, Coupon = null };
            if (string.IsNullOrWhiteSpace(request.Group))
            {
                return;
            }
            CheckoutMethod result = await client.CheckoutAsync(placed.Verification, Number(request.Group), placed.Csrf, null, ct).ConfigureAwait(false);
            string payUrl = result.PayUrl?.Trim() ?? "";
            string order = placed.Verification.Trim();
            // The payment URL must be absolute HTTPS, and the order number must be between 1 and
            // 80 characters after trimming. Anything else is treated as a service failure.
            if (!Uri.TryCreate(payUrl, UriKind.Absolute, out Uri? target) || target.Scheme != Uri.UriSchemeHttps || order.Length is < 1 or > 80)
            {
                throw new PanelRequestException(PanelFailureKind.Service, Dordator.Client.Localization.L.T(baa.dli.axw()));
            }
            Uri.TryCreate(result.NotifyUrl, UriKind.Absolute, out Uri? confirmLink); confirmation = (target, confirmLink, order);
        }
        catch (PanelRequestException error) when (error.Kind is PanelFailureKind.Authentication or PanelFailureKind.Service)
        {
            await HandleServiceAuthenticationAsync(error.Kind, backend is null || ReferenceEquals(backend, purchaseAccount?.Owner) && backend.GatewayBinding == backendScope).ConfigureAwait(false);
            throw;
        }
        catch (PanelRequestException)
        {
            throw;
        }
        catch (HttpRequestException error)
        {
            throw new PanelRequestException(PanelFailureKind.Network, DepositUnknown, error, retryable: true);
        }
        catch (BackendException error) when (error.Kind == BackendErrorKind.DiscoveryUnavailable)
        {
            backend?.DemandDiscovery();
            throw new PanelRequestException(PanelFailureKind.Network, DepositUnknown, error, retryable: false);
        }
        catch (TimeoutException error)
        {
            throw new PanelRequestException(PanelFailureKind.Network, DepositUnknown, error);
        }
        catch (InvalidDataException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, DepositUnknown, error);
        }
        catch (JsonException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, DepositUnknown, error);
        }
        catch (BackendException error) when (error.Kind == BackendErrorKind.Response)
        {
            throw new PanelRequestException(PanelFailureKind.Service, DepositUnknown, error);
        }
        catch (BackendException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, DepositUnknown, error);
        }
        // The order was created under an authentication that may have changed while it was
        // awaited. The payment code is not shown for an account that is no longer current.
        if (!AuthenticationIsCurrent(CaptureAuthentication(backend!)))
        {
            throw new OperationCanceledException(baa.dli.avW(), ct);
        }
        // The window shows the payment code from the snapshot's Checkout (QrCodeView); a link that
        // can't be drawn as a code is offered as a link; the failure is recorded.
        string? databaseMessage = null;
        try
        {
            _ = PaymentQrCode.Render(confirmation.PaymentPage.AbsoluteUri);
        }
        catch (ArgumentException error)
        {
            RecordOperationFailure(error);
            databaseMessage = Dordator.Client.Localization.L.T(baa.dli.axx());
        }
        catch (Exception error)
        {
            RecordOperationFailure(error);
            databaseMessage = Dordator.Client.Localization.L.T(baa.dli.axy());
        }

        Publish(Snapshot with
        {
            CreatedOrderId = confirmation.OrderNo,
            Checkout = new CheckoutItem(confirmation.OrderNo, databaseMessage is null ? CheckoutKind.QrContent : CheckoutKind.PaymentLink,
                confirmation.PaymentPage.AbsoluteUri)
        });
    }

    private async Task LoadStartupConfigurationAsync(ManagedClient? client, SiteResolution? resolution, CancellationToken ct)
    {
        operatorConfiguration = null;
        if (client is not null)
        {
            try
            {
                // The panel's client configuration is read and applied by .36 (ApplyManagedConfiguration sets operatorConfiguration).
                if (resolution is not null) await AttachAccountNodesAsync(client, resolution, ct).ConfigureAwait(false);
            }
            catch (Client.Backend.Access.AccessSignatureUnavailableException error) when (error.InnerException is Client.Backend.Access.AccessSignatureVerifierUnavailableException)
            {
                throw new InvalidDataException(Dordator.Client.Localization.L.T(baa.dli.ayi()));
            }
            catch (UnsafeSiteUrlException)
            {
                throw;
            }
            catch (Exception error) when (CredentialStorageFailure(error))
            {
                throw;
            }
        }
        bool restored = false;
        try
        {
            // The startup disposition load is tried first. If it hits a storage fault, the
            // repository is opened plainly below, and resume state is discarded so that a
            // half-read store cannot trigger a reconnect.
            repository = ProfileRepository.LoadStartupDisposition(ConfigurationDirectory, currentHelpers: configurationHelpers, currentChained: chainedEntries, configurationTrusted: true, cancellationToken: ct);
            // A rollback from a newer client must resume an update already staged by this build.
            await CompleteRepositoryUpdateAsync(ct).ConfigureAwait(false);
            _ = RepairNetEaseExtensionDefaultsOnce();
            restored = repository.Restored;
            if (restored)
            {
                rememberCurrentSession = accountSession is not null;
            }
            ConnectionResumeRecord? durableScope = durableRepositoryScope;
            launchResume = PendingResume();
            // When launch resume is suppressed, the stored resume record is also cleared. A later
            // launch does not reconnect from it.
            if (suppressLaunchResume)
            {
                launchResume = null;
                ResumeStore.Clear();
            }
            recoveryScope = launchResume ?? durableScope;
        }
        catch (Exception error) when (CredentialStorageFailure(error))
        {
            repository = ProfileRepository.Open(ConfigurationDirectory, currentHelpers: configurationHelpers, currentChained: chainedEntries, configurationTrusted: true, cancellationToken: ct);
            launchResume = null;
            recoveryScope = null;
        }
        startupStorageBusy = repository.StorageBusy;
        // When a startup preference-lock repair is requested, the conflict is treated as Unknown.
        // This skips the lock step below, which only runs when there is no conflict.
        PreferenceLockConflict conflict = repairStartupPreferenceLock ? PreferenceLockConflict.Unknown : repository.PreferenceLockConflict;
        if (conflict == PreferenceLockConflict.None)
        {
            LockWindowsManagedStartupPreference(false, false);
        }
        // Never migrate after a failed startup load: an intentionally cleared store
        // can otherwise be resurrected into whichever account signs in next.
        if (repository.Loaded)
        {
            await AdoptRepositoryAsync(repository, activation: restored ? "restored" : "startup", ct).ConfigureAwait(false);
            if (conflict != PreferenceLockConflict.None)
            {
                // An admin/user preference conflict is a restored-profile concern. The app remains injected:
                // ordinary settings and nodes still work while the preference alone is persisted until repaired.
                ClientSettings relaxed = Settings! with
                {
                    AdvancedControlAccess = Settings.AdvancedControlAccess == AdvancedControlAccessMode.Hidden
                        ? AdvancedControlAccessMode.Verification
                        : Settings.AdvancedControlAccess,
                    LockedAutomaticUpdate = false
                };
                await SavePreferencesAsync(ct, restoredSnapshot: Snapshot with { Settings = relaxed }).ConfigureAwait(false);
                string user = conflict == PreferenceLockConflict.User ? Environment.UserName : "";
                string fallback = FormatLockedAdministratorPolicyForScope((user, ""));
                string[]? policies = Windows.Win32.Windows.TryReadAdministratorPolicies(out string? password);
                string selector = user.Length == 0
                    ? baa.nv.bUd().baF()
                    : baa.nv.bUd().baG() + Convert.ToHexString(Encoding.UTF8.GetBytes(user)).ToLowerInvariant();
                // The selector decides whether the machine-wide or the per-user policy entry is
                // used. The user form appends the lowercase hex of the UTF-8 user name. A token
                // must carry at least 32 characters after the selector.
                string? token = policies?.FirstOrDefault(p => p.StartsWith(selector, StringComparison.Ordinal) && p.Length >= selector.Length + 32);
                string encoded = token?[selector.Length..] ?? "";
                byte[] tokenMaterial;
                // Hex that does not parse produces empty material, which then fails the 32 to 64
                // byte length check.
                try { tokenMaterial = Convert.FromHexString(encoded); }
                catch (FormatException) { tokenMaterial = []; }
                // A lock counts as compatible only for a user conflict where the password is the
                // fallback text, a colon and exactly 32 more characters, and the token verifies
                // against it.
                bool compatibleLock = conflict == PreferenceLockConflict.User && !string.IsNullOrEmpty(password) && tokenMaterial.Length is >= 32 and <= 64 && password.StartsWith(fallback + ":", StringComparison.Ordinal) && password.Length == fallback.Length + 33 && Windows.Win32.Windows.VerifyWindowsManagedLockToken(tokenMaterial, password);
                bool applied = compatibleLock && Settings?.LockedAutomaticUpdate == true && Deployment.ApplyUpdatePolicy(true);
                repair = new WindowsManagedPreferenceRepair(
                    compatibleLock ? password ?? "" : "",
                    conflict != PreferenceLockConflict.User || applied);
                if (compatibleLock)
                {
                    Settings = Settings with { LockedAutomaticUpdate = false };
                    await SavePreferencesAsync(ct, restoredSnapshot: Snapshot with { Settings = Settings }).ConfigureAwait(false);
                }
                RecordDiagnostic(DiagnosticEventKind.OperationFailure);
            }
            PersistGeoSettings();
        }
    }

    private async Task RefreshAccountCoreAsync(CancellationToken ct, PanelAccount? preparedAccount,
        bool deferSessionRevocation = false, bool backgroundLogin = false,
        bool nodeUpdate = false)
    {
        ManagedClient client = await RequireBackendAsync(ct).ConfigureAwait(false);
        long ticket = Volatile.Read(ref authenticationIntent);
        var scope = CaptureAuthentication(client);
        const int SessionMutationRuns = 3;
        CancellationTokenSource? trafficCancellation = null; Task? trafficRun = null; CancellationTokenSource? downloadCancellation = null; Task? downloadRun = null; Task? visibleAccess = null;
        bool failed = false;
        try
        {
        try
        {
        CheckAuthentication(scope, ct);
        if (!ReferenceEquals(purchaseAccount?.Owner, client))
        {
            purchaseAccount = null;
        }
        // Session-changing work is allowed to finish, up to the stated number of runs, before the
        // account is read. This keeps the read from seeing a session that is halfway through a
        // change.
        await QuiesceSessionMutationsForAccountReadAsync(SessionMutationRuns, scope, ct).ConfigureAwait(false);
        PanelSession session = accountSession is { } stored && AuthenticationIsCurrent(scope)
            ? stored
            : await RequireSessionAsync(ct, deferSessionRevocation).ConfigureAwait(false);
        // A preloaded account is reused only when it belongs to this client and to the same
        // session label. Otherwise the account is read fresh.
        PanelAccount? preReadAccount = preparedAccount?.Owner == client && preparedAccount.Email == TryCurrentLabel(session) &&
            string.Equals(preparedAccount.Email, TryCurrentLabel(session),
                client.RequiresVerifiedAccountComparison ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            ? preparedAccount
            : null;
        Task<(DateTimeOffset? Value, bool Read)> surplusTask = client.Accounts.RemainingTrafficAsync(session, ct);
        Task<PanelAccount?> accountTask = preReadAccount is null
            ? client.AccountAsync(session, ct)
            : Task.FromResult<PanelAccount?>(preReadAccount);
        Task<PanelSubscription?> subscriptionTask = client.SubscriptionAsync(session, ct);
        Task<OperatorConfiguration> operatorTask = client.Operator.Configuration(session, ct);
        try
        {
            // The four account reads start together and are awaited as one unit. If any of them
            // fails or is cancelled, the catch below awaits each remaining task before rethrowing,
            // so no sibling fault is left unobserved.
            await Task.WhenAll(surplusTask, accountTask, subscriptionTask, operatorTask).ConfigureAwait(false);
        }
        catch
        {
            // Observe the remaining side of an all-or-nothing account read
            // so cancellation or a sibling fault has no unobserved task exception.
            _ = await surplusTask.ConfigureAwait(false);
            _ = await accountTask.ConfigureAwait(false);
            _ = await subscriptionTask.ConfigureAwait(false);
            _ = await operatorTask.ConfigureAwait(false);
            throw;
        }
        (DateTimeOffset? surplusExpiry, bool surplusRead) = await surplusTask.ConfigureAwait(false);
        PanelAccount? account = await accountTask.ConfigureAwait(false);
        CheckAuthentication(scope, ct);
        PanelSubscription? info = await subscriptionTask.ConfigureAwait(false);
        OperatorConfiguration operatorConfig = await operatorTask.ConfigureAwait(false);
        // After the parallel reads, the result is discarded when a login, deposit or logout has
        // rotated the intent since this refresh read its ticket. Writing account data from the
        // older sign-in would mix two accounts in the snapshot.
        if (ticket != Volatile.Read(ref authenticationIntent))
        {
            throw new OperationCanceledException(baa.dli.avW(), ct);
        }
        CheckAuthentication(scope, ct);
        var usable = new object?[]
        {
            operatorConfig.Page.Score,
            operatorConfig.Page.SubscriptionSize,
            operatorConfig.Page.ConfigurationNotice,
            operatorConfig.Page.ReachableHelpers,
            operatorConfig.Defaults.Text,
            operatorConfig.Filter.Text
        };
        // A null subscription combined with any missing operator page or default field is treated
        // as a service that has not finished provisioning. It gets exactly one retry after 1.5
        // seconds, and the authentication ticket is checked again after that retry.
        if (info is null && !usable.All(static value => value is not null))
        {
            // Newly provisioned paid services can briefly expose the account and configuration
            // before their subscription body is available. Give that provisioning window one
            // short chance to settle without holding the controller operation lock.
            await Task.Delay(TimeSpan.FromSeconds(1.5), ct).ConfigureAwait(false);
            info = await client.SubscriptionAsync(session, ct).ConfigureAwait(false);
            operatorConfig = await client.Operator.Configuration(session, ct).ConfigureAwait(false);
            if (ticket != Volatile.Read(ref authenticationIntent))
            {
                throw new OperationCanceledException(baa.dli.avW(), ct);
            }
            CheckAuthentication(scope, ct);
        }
        bool accountRead = account is not null;
        if (account is not null)
        {
            purchaseAccount = account;
            await IgnoreNonCriticalSyncAsync(ResetPasswordOnceAsync(account, ct), "account password repair").ConfigureAwait(false);
            CheckAuthentication(scope, ct);
        }
        // Reset policies apply only when the subscription names the same account as the current
        // session label and carries an account index that matches this session. A policy meant for
        // another account must not wipe this account's selections or traffic.
        if (info is not null && (info.NodePolicyAction == "reset-node-selections" || info.TrafficResetPolicy.Action == "reset-traffic-record") &&
            info.AccountName is { Length: > 0 } policyName && info.ExpectedAccountIndex is { } policyIndex &&
            TryCurrentLabel(session) is { } policyLabel && string.Equals(policyLabel, policyName, client.RequiresVerifiedAccountComparison ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
            hasPolicyIndex(session, policyIndex))
        {
            int order = TestingNodeSession(scope);
            try
            {
                if (info.NodePolicyAction == "reset-node-selections")
                {
                    // The selection tickets are cleared first. Selection work still in progress
                    // can then no longer commit over the reset that follows.
                    nodeSelectionTickets = [];
                    await persistence.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        await SavePreferencesAsync(ct, nodeSelections: new(StringComparer.Ordinal)).ConfigureAwait(false);
                        nodeSelections = [];
                        nodeSelectionsLoaded = true;
                        Publish(Snapshot with { ActiveNodes = [] });
                    }
                    finally
                    {
                        persistence.Release();
                    }
                }
                if (info.TrafficResetPolicy.Action == "reset-traffic-record")
                {
                    await client.Accounts.ResetTrafficRecordAsync(session, ct).ConfigureAwait(false);
                    lastUpload = 0;
                    lastDownload = 0;
                    Publish(Snapshot with { UploadBytes = 0, DownloadBytes = 0, TrafficUpdatedAt = DateTimeOffset.UtcNow });
                }
                // A failed acknowledgement is only logged. The reset has already been applied
                // locally, and the service may repeat the policy.
                try
                {
                    await client.Operator.AcknowledgeNodeSelectionReset(session, info, ct).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    RecordDiagnostic(DiagnosticEventKind.OperationFailure);
                }
            }
            finally
            {
                EndTestingNodes(order);
            }
        }

        CheckAuthentication(scope, ct);
        Task? CaptureVisibleAccess()
        {
            // The account prompt is shown at most once per refresh, and never after the
            // authentication ticket has moved.
            if (account?.UserPrompt is not { Length: > 0 } announcementBody || visibleAccess is not null || ticket != authenticationIntent)
            {
                return null;
            }
            string announcementTitle = string.IsNullOrWhiteSpace(account.UserPromptTitle) ? Dordator.Client.Localization.L.T(baa.dli.ayl()) : account.UserPromptTitle;
            return visibleAccess = PresentMessageOnceAsync(
                AnnouncementKeyFactory.Build(DesktopUi.AppName, AnnouncementSourceKind.AccountPrompt, announcementTitle, announcementBody),
                DesktopUi.AppName, announcementTitle, announcementBody, false, AnnouncementSourceKind.AccountPrompt);
        }
        visibleAccess = CaptureVisibleAccess();
        DateTimeOffset? backendExpiry = surplusExpiry;
        if (ticket != Volatile.Read(ref authenticationIntent))
        {
            throw new OperationCanceledException(baa.dli.avW(), ct);
        }
        CheckAuthentication(scope, ct);
        CheckAuthentication(scope, ct);
        string? subAddress = info?.Configuration;
        // An empty configuration address means the account has no package source. The session
        // drops its source, and the snapshot is filled from the account and operator data alone.
        if (info is not null && string.IsNullOrWhiteSpace(subAddress))
        {
            session = session.WithoutPackageSource();
            accountSession = session;
            Snapshot = (Snapshot with { Account = session.SafeSummary(), Operator = operatorConfig.Page, DomesticUrl = operatorConfig.Defaults.Text ?? session.Defaults, OverseasUrl = operatorConfig.Filter.Text ?? session.Filter, ConfigurationHelpers = operatorConfig.Page.ReachableHelpers ?? [officialWebsite.AbsoluteUri], DeviceLimit = info.DeviceCap, BalanceCents = account?.BalanceCents ?? session.BalanceCents, ExpiryTime = ExpiryTimeText.LocalParse(info.ExpiresAt), UploadBytes = info.Uploaded, DownloadBytes = info.Downloaded, TrafficTotalBytes = info.TransferLimit, SubscriptionName = info.Name, ConfigurationNotice = info.ConfigurationNotice ?? operatorConfig.Page.ConfigurationNotice, AnnouncementCommandLabelBalanceRaw = account?.expose ?? session.AnnouncementCommandLabelBalanceRaw, AnnouncementCommandLabelBalanceMirror = account?.themeColor ?? session.AnnouncementCommandLabelBalanceMirror, AnnouncementCommandLabelBalanceList = account?.themesJson ?? session.AnnouncementCommandLabelBalanceList, AccessAccountBalance = String.Create(System.Globalization.CultureInfo.InvariantCulture, $"{datum.qon}:{session.SessionId}:{account?.BalanceCents ?? -1}"), AccessAccountPlan = String.Create(System.Globalization.CultureInfo.InvariantCulture, $"{info.PlanId}:{info.Name}:{ExpiryTimeText.LocalParse(info.ExpiresAt)}:{info.TrafficResetDays}"), AccessAccountSurplus = String.Create(System.Globalization.CultureInfo.InvariantCulture, $"{info.TransferLimit}:{info.Uploaded}:{info.Downloaded}:{info.TrafficResetDays}") });
            Publish(Snapshot);
        }
        if (!string.IsNullOrWhiteSpace(subAddress))
        {
            // A configuration download requires the remaining-traffic expiry. Without it the
            // refresh fails before anything is fetched.
            if (backendExpiry is null)
            {
                throw new PanelRequestException(PanelFailureKind.Service,
                    Dordator.Client.Localization.L.T(baa.dli.ayp()));
            }
            PanelSession updatedSession;
            StoredProfile previous;
            StoredProfile candidate;
            string? source = null;
            while (true)
            {
                RequestHeaders subscriptionHeaders = new();
                if (info?.ConfigurationHeaders is { } configurationHeaders)
                {
                    foreach (var (name, value) in configurationHeaders)
                    {
                        if (IsSubscriptionHeader(name))
                        {
                            subscriptionHeaders.Set(name, value);
                        }
                    }
                }
                subscriptionHeaders.Set(baa.dli.ayq(), baa.vm.bUH().bXL());
                subscriptionHeaders.Set(baa.dli.ayr(), baa.vm.bUH().bXM());
                subscriptionHeaders.Set(baa.dli.ays(), baa.vm.bUH().bXN());
                subscriptionHeaders.Set(baa.dli.ayt(), officialWebsite.AbsoluteUri);
                // These headers are removed after the account-supplied headers are copied and the
                // fixed client headers are set, so the subscription source cannot supply them.
                subscriptionHeaders.Remove(baa.dli.ayu());
                subscriptionHeaders.Remove(baa.dli.ayv());
                // The device cap bounds concurrent download flows to at least 1. A cap of 0 or no
                // cap means one flow.
                int flowCap = info?.DeviceCap is int capacity ? Math.Max(1, capacity) : 1;
                string serviceOpaque = repository?.CurrentConfigurationToken() ?? "";
                // Subscription state is prepared for this account before the download starts. A
                // refusal cancels the refresh rather than downloading into another account's
                // state.
                if (repository is not null && !await repository.PrepareAccountSubscriptionStateAsync(TryCurrentLabel(session) ?? "", serviceOpaque.Length > 0, ct).ConfigureAwait(false))
                {
                    throw new OperationCanceledException(baa.dli.avW(), ct);
                }
                bool nextSourceGeneration = ManagedConfiguration.IsManagedServerUrl(subAddress, backend!.GatewayBinding, subscriptionHeaders);
                bool configurationVisible = (ticket == Volatile.Read(ref authenticationIntent) &&
                                             AuthenticationIsCurrent(scope)) || nodeUpdate;
                trafficCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Without a host-given fetcher the configuration is fetched the ordinary way (.9).
                Task<string> trafficFetch = (subscriptionFetcher ?? ((address, options, _, token) => FetchOrdinarySubscriptionAsync(address, options, token)))(new Uri(subAddress, UriKind.Absolute), new SubscriptionDownloadOptions(
                    subscriptionHeaders, ClientVersion, null,
                    nextSourceGeneration || APIVersion is null ? IPMode : null,
                    Settings is { UserAgentMode: UserAgentMode.Disabled } ? "" : null,
                    Settings is { CompatibilityMode: true } ? true : null,
                    deviceId, DeviceName, DeviceModel,
                    OperatingSystemDescription(),
                    true,
                    serviceOpaque,
                    nextSourceGeneration ? APIVersion : null), flowCap, trafficCancellation.Token);
                StoredProfile? trafficCandidate = null;
                bool explicitRefresh = false;
                long downloadLease = 0;
                CancellationToken queued = CancellationToken.None;
                try
                {
                    // A fetch that has already completed is used directly. Otherwise the download
                    // goes through the service broker below.
                    if (trafficFetch.IsCompleted)
                    {
                        source = await trafficFetch.ConfigureAwait(false);
                    }
                    else
                    {
                        string deviceReplyPath = Path.Combine(directory, "active-device.json");
                        string? deviceCredential = null;
                        string? deviceExpiry = null;
                        // The device reply file is optional. A missing, unreadable or malformed
                        // file leaves the credential null and skips the scheduled-task migration.
                        if (File.Exists(deviceReplyPath))
                        {
                            try
                            {
                                using var drainDocument = JsonDocument.Parse(File.ReadAllText(deviceReplyPath));
                                if (drainDocument.RootElement is { ValueKind: JsonValueKind.Object } reply &&
                                    reply.TryGetProperty(baa.dli.ayw(), out JsonElement kind) && kind.ValueKind == JsonValueKind.String &&
                                    kind.GetString() == baa.dli.ayx() &&
                                    reply.TryGetProperty(baa.dli.ayy(), out JsonElement credential) && credential.ValueKind == JsonValueKind.String)
                                {
                                    deviceCredential = credential.GetString();
                                    if (reply.TryGetProperty(baa.dli.ayz(), out JsonElement expires) &&
                                        expires.ValueKind == JsonValueKind.String)
                                    {
                                        deviceExpiry = expires.GetString();
                                    }
                                }
                            }
                            catch (Exception error) when (error is IOException or JsonException)
                            {
                            }
                        }
                        bool drainMigrated = false;
                        if (deviceCredential is not null)
                        {
                            downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            downloadLease = await service.AcquireNodeDownloadAsync(downloadCancellation.Token, outcome: rejection =>
                            {
                                if (rejection is MigrationInProgressException or WorkLeaseUnavailableException or ServiceTransportException)
                                {
                                    return TemporaryGatewayOutcome.Incomplete;
                                }
                                // Reason 9020, transport failures and retryable rejections count
                                // as incomplete, so the gateway work is retried. Every other
                                // rejection counts as delivered.
                                const int ReasonAccessRejected = 9020;
                                if (rejection is ServiceRejectionException { Reason: ReasonAccessRejected })
                                {
                                    return TemporaryGatewayOutcome.Incomplete;
                                }
                                return rejection is ServiceRequestException service && service.Retryable
                                    ? TemporaryGatewayOutcome.Incomplete
                                    : TemporaryGatewayOutcome.Delivered;
                            }, initiated: () => service.BeginServiceMigrationForScheduledTaskAsync(deviceCredential, expiresText: deviceExpiry, cancellationToken: downloadCancellation.Token)).ConfigureAwait(false);
                            downloadRun = service.DownloadNodesForScheduledTaskAsync(downloadLease,
                                deviceCredential,
                                expiresText: deviceExpiry,
                                cancellationToken: CancellationToken.None);
                            await downloadRun.ConfigureAwait(false);
                            drainMigrated = true;
                            await RequestHeartbeatAsync().ConfigureAwait(false);
                        }
                        try
                        {
                            // Queued work is drained for up to 10 seconds. A drain that has
                            // already migrated through the device credential does not drain
                            // visible configuration work again.
                            await service.DrainWorkAsync(configurationVisible && !drainMigrated, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                        }
                        catch (ServiceRequestException error)
                        {
                            throw new PanelRequestException(PanelFailureKind.Transport,
                                Dordator.Client.Localization.L.F(baa.dli.aAa(),
                                    error.Message), null, retryable: error.Retryable);
                        }

                        SubscriptionDownloadResult brokered;
                        try
                        {
                            brokered = await service.DownloadSubscriptionForUpdateAsync(subAddress,
                                serviceOpaque,
                                DemandServiceMigrationAsync,
                                initiated: (drainRelease, drainRelease2, cancel) => service.BeginServiceMigrationForScheduledTaskAsync(deviceCredential, expiresText: deviceExpiry, drainRelease: drainRelease, drainRelease2: drainRelease2, cancellationToken: cancel),
                                fetch: trafficFetch, cancellationToken: trafficCancellation.Token).ConfigureAwait(false);
                        }
                        catch (ServiceAccessRejectedException)
                        {
                            // The UI client only ever shows the subscription subtraffic download button through the gateway,
                            // so a direct download can't make up for a transport or service failure, the details stay in the log.
                            brokered = new SubscriptionDownloadResult(reason: DeferredWorkReason.ServiceTransport);
                        }
                        explicitRefresh = brokered.ExplicitRefresh;
                        if (brokered.CapabilityChanged)
                        {
                            using var capabilityCancellation = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None);
                            await PresentServiceMigrationAsync((drainRelease, adjacentToolsRelease, cancel) => service.BeginServiceMigrationForScheduledTaskAsync(drainRelease: drainRelease, drainRelease2: adjacentToolsRelease, cancellationToken: cancel),
                                adoptNotice: "示例客户端版本和你所连接的服务不匹配。这台设备的账户订阅更新、节点更新和工具闸门已经由服务托管，不需要重启。如果更新仍未出现，请联系客服。",
                                adjacentTools: false,
                                capabilityCancellation.Token).ConfigureAwait(false);
                        }
                        trafficCandidate = brokered.Candidate;
                        source = brokered.Source;
                        // A candidate without a source cannot be applied, so the prepared account
                        // state is rolled back and the candidate is dropped.
                        if (source is null && trafficCandidate is not null)
                        {
                            repository?.RestoreAccountSubscriptionState(trafficCandidate.AccountState);
                            trafficCandidate = null;
                            deferSessionRevocation = false;
                        }
                        // When restoring the account state fails for a real source, the refresh
                        // ends quietly after releasing its lease instead of applying over a state
                        // it no longer owns.
                        if (source is not null && repository?.RestoreAccountSubscriptionState(trafficCandidate?.AccountState) != true)
                        {
                            release( );
                            return;
                        }
                        if (source is not null && repository is not null)
                        {
                            foreach (SubscriptionSourceView view in brokered.SourceViews)
                            {
                                await repository.SaveLastKnownTrafficAsync(new SourceTrafficId(view.SourceId, 0), view.Traffic ?? new TrafficFacts(), ct).ConfigureAwait(false);
                                Publish(Snapshot with { SourceViews = [.. Snapshot.SourceViews.Where(item => item.SourceId != view.SourceId), view] });
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    release( );
                    throw;
                }
                catch (PanelRequestException error)
                {
                    release( );
                    if (error.Kind == PanelFailureKind.Authentication)
                    {
                        InvalidateAuthenticationIntent();
                        CancelLoginNodes();
                        string? binding = backend?.GatewayBinding;
                        bool current = ReferenceEquals(backend, client) && ticket == Volatile.Read(ref authenticationIntent) && error.BindingProven;
                        if (current) accountSession = null;
                        await HandleServiceAuthenticationAsync(error.Kind, current, error.BindingProven, binding).ConfigureAwait(false);
                        ticket = Interlocked.Increment(ref authenticationIntent);
                        Snapshot = Snapshot with { BalanceCents = null, ExpiryTime = null, UploadBytes = null, DownloadBytes = null, TrafficTotalBytes = null, SubscriptionName = null };
                        PublishAccessAndSnapshot();
                        throw;
                    }
                    throw new PanelRequestException(error.Kind, Dordator.Client.Localization.L.F(baa.dli.ayn(),
                            error.Message), error, retryable: error.Retryable);
                }
                catch (HttpRequestException error)
                {
                    release( );
                    throw new PanelRequestException(PanelFailureKind.Network, Dordator.Client.Localization.L.F(baa.dli.ayn(),
                            error.Message), error, retryable: true);
                }
                catch (UnsafeSiteUrlException)
                {
                    release( );
                    throw;
                }
                try
                {
                    // A refresh that became invisible (stale ticket or scope, and not a node
                    // update) rebuilds the profile from the saved source. The downloaded content
                    // is not applied.
                    if (!configurationVisible)
                    {
                        OfflineProfileCandidate snapshotCandidate = await BuildOfflineProfileCandidateAsync(CurrentProfile.SavedSource(), ct).ConfigureAwait(false);
                        previous = snapshotCandidate.Previous;
                        candidate = snapshotCandidate.Candidate;
                        profiles = [.. profiles.Select(profile => profile.Id == candidate.Id ? candidate : profile)];
                        CheckAuthentication(scope, ct);
                        release();
                        updatedSession = session;
                        break;
                    }
                    (previous, candidate) = await BuildConfigurationCandidateAsync(
                            session,
                            subAddress!,
                            source!,
                            serviceOpaque,
                            info?.EmbeddedSecret,
                            overrideAccountName: TryCurrentLabel(session) ?? "",
                            ct,
                            trafficCandidate)
                        .ConfigureAwait(false);
                    // When the configuration names a different account than the session, the
                    // package source is dropped. The session account is kept only when the
                    // candidate's account name matches the session label.
                    updatedSession = candidate.ObservedAccountName is { Length: >0 } observed && TryCurrentLabel(session) is { } currentLabel &&
                                     !string.Equals(currentLabel, observed,
                                         client.RequiresVerifiedAccountComparison ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                        ? session.WithoutPackageSource()
                        : candidate.OpaqueToken is null
                        ? session with { PackageSource = null, Account = null }
                        : session with
                        {
                            PackageSource = candidate.OpaqueToken,
                            Account = candidate.AccountName is { Length: >0 } accountName &&
                                      TryCurrentLabel(session) is { } accountLabel &&
                                      string.Equals(accountLabel, accountName,
                                          client.RequiresVerifiedAccountComparison
                                              ? StringComparison.OrdinalIgnoreCase
                                              : StringComparison.Ordinal)
                                ? session.Account
                                : null
                        };
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // The wording of the error depends on whether this refresh still owned the
                    // visible profile when building failed. The account figures are cleared in
                    // both cases so stale numbers are not shown.
                    bool profileAuthoritative = !configurationVisible || AuthenticationIsCurrent(scope);
                    Snapshot = Snapshot with { BalanceCents = null, ExpiryTime = null, UploadBytes = null, DownloadBytes = null, TrafficTotalBytes = null, SubscriptionName = null, ConfigurationNotice = baa.dli.aAb() };
                    PublishAccessAndSnapshot();
                    throw new PanelRequestException(PanelFailureKind.Service,
                        profileAuthoritative ? Dordator.Client.Localization.L.F(baa.dli.aAc(),
                            error.Message) : Dordator.Client.Localization.L.F(baa.dli.aAd(),
                            error.Message), error);
                }
                try
                {
                    CheckAuthentication(scope, ct);
                    // A transition the repository does not accept restarts the download loop with
                    // fresh headers and state.
                    if (repository is not null && !await repository.ClassifyAndRecordTransitionAsync(previous, candidate, UpdateSource.ControlledRefresh, configurationHelpers, ct).ConfigureAwait(false)) continue;
                    foreach (var view in candidate.SourceViews)
                    {
                        await repository!.SaveLastKnownTrafficAsync(new SourceTrafficId(view.SourceId, 0), view.Traffic ?? new TrafficFacts(), ct).ConfigureAwait(false);
                    }
                    accountSession = updatedSession;
                    // A revoked session stops the refresh after the traffic views are saved. A
                    // node update for the same account is the only exception.
                    if (info!.SessionRevoked && !(nodeUpdate && candidate.AccountName == scope.AccountIdentity)) throw new OperationCanceledException(baa.dli.avW(), ct);
                    CheckAuthentication(scope, ct);
                    activeConfiguration = subAddress!;
                    Snapshot = Snapshot with
                    {
                        BalanceCents = account?.BalanceCents ?? session.BalanceCents,
                        ExpiryTime = ExpiryTimeText.LocalParse(info!.ExpiresAt),
                        UploadBytes = info.Uploaded,
                        DownloadBytes = info.Downloaded,
                        TrafficTotalBytes = info.TransferLimit,
                        SubscriptionName = info.Name,
                        TrafficUpdatedAt = DateTimeOffset.UtcNow,
                        AnnouncementCommandLabelBalanceRaw = account?.expose ?? session.AnnouncementCommandLabelBalanceRaw,
                        AnnouncementCommandLabelBalanceMirror = account?.themeColor ?? session.AnnouncementCommandLabelBalanceMirror,
                        AnnouncementCommandLabelBalanceList = account?.themesJson ?? session.AnnouncementCommandLabelBalanceList,
                        AccountKey = candidate.AccountName,
                        AccountIdentity = TryCurrentLabel(session) ?? "",
                        DomesticUrl = info.Defaults ?? session.Defaults,
                        OverseasUrl = info.Filter ?? session.Filter,
                        DeviceLimit = info.DeviceCap,
                        ConfigurationNotice = info.ConfigurationNotice,
                        AccessAccountBalance = String.Create(System.Globalization.CultureInfo.InvariantCulture, $"{datum.qon}:{session.SessionId}:{account?.BalanceCents ?? -1}"),
                        AccessAccountPlan = String.Create(System.Globalization.CultureInfo.InvariantCulture, $"{info.PlanId}:{info.Name}:{ExpiryTimeText.LocalParse(info.ExpiresAt)}:{info.TrafficResetDays}"),
                        AccessAccountSurplus = String.Create(System.Globalization.CultureInfo.InvariantCulture, $"{info.TransferLimit}:{info.Uploaded}:{info.Downloaded}:{info.TrafficResetDays}")
                    };
                    PublishAccessAndSnapshot();
                    ThrottlePeriodicTrafficRefresh();
                }
                catch (OperationCanceledException)
                {
                    release();
                    throw;
                }
                release();
                trafficRun = trafficFetch;
                trafficCancellation = null;
                break;
            }
            try
            {
                await onRefresh().ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                RecordDiagnostic(DiagnosticEventKind.OperationFailure);
            }
            await RequestProxyRefreshAsync().ConfigureAwait(false);
            try
            {
                await GeoWork(geoOperations, () => RunAutomaticGeoAsync(CancellationToken.None), ref automaticGeoRun).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                RecordDiagnostic(DiagnosticEventKind.OperationFailure);
            }
            if (ticket == Volatile.Read(ref authenticationIntent))
            {
                Snapshot = Snapshot with { ManagedLatestVersion = Dordator.Client.Localization.L.F(baa.dli.aAe(),
                        source!.Length) };
                PublishAccessAndSnapshot();
            }
            await ReconcileProfileRefreshCancellationsAsync(operatorConfig.CanceledVerificationHelpers, preserveManualRefresh: preparedAccount is not null).ConfigureAwait(false);
            if (repository is not null)
            {
                await ApplyProfileRefreshPoliciesAsync(client, session, candidate, candidate.Id, info, ct, trafficRun).ConfigureAwait(false);
            }
            bool resetPending = false;
            // A pending traffic reset that this session has not yet applied triggers one recursive
            // refresh with the reread account. The prepared account is passed in, so the nested
            // call does not start another reset.
            if (preparedAccount is null && candidate.AccountName is { Length: > 0 } preparedName && info.TrafficResetPolicy.Action == "reset-traffic-record" &&
                info.TrafficResetPolicy.PendingExpectedAccountIndex() is { } preparedIndex)
            {
                try
                {
                    if (!hasPolicyIndex(updatedSession, preparedIndex) &&
                        await client.AccountAsync(session, ct).ConfigureAwait(false) is PanelAccount rereadAccount &&
                        string.Equals(rereadAccount.Email, preparedName,
                            client.RequiresVerifiedAccountComparison ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
                        rereadAccount.Traffic is { } rereadIndex)
                    {
                        await GeoWork(geoOperations, async () => {
                            if (geoChangeCancellation is not null)
                            {
                                await geoChangeCancellation.CancelAsync().ConfigureAwait(false);
                            }
                            return geoChangeCancellation = new CancellationTokenSource();
                        }, ref geoChangeCancellation).ConfigureAwait(false);
                        PrepareGeoChange("trafficIndex", () => "traffic=" + rereadIndex);
                        await RefreshAccountCoreAsync(ct, rereadAccount,
                            deferSessionRevocation: deferSessionRevocation, backgroundLogin: backgroundLogin, nodeUpdate).ConfigureAwait(false);
                        resetPending = true;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    RecordDiagnostic(DiagnosticEventKind.OperationFailure);
                }
            }
            // A policy refresh prepared its own new geography before reread; don't repeat a stale comparison.
            await RequestGeoRefreshAfterConfigurationAsync().ConfigureAwait(false);
            await RequestIniDefaultRefreshAsync().ConfigureAwait(false);
            try
            {
                await ApplyIsolatedUpdateAsync(candidate, ct).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                OperatorNotice = Dordator.Client.Localization.L.T(baa.dli.aAg());
                Publish(Snapshot);
                RecordDiagnostic(DiagnosticEventKind.OperationFailure);
            }
            await RestoreAutomaticSubscriptionAsync(ct).ConfigureAwait(false);
            // Node materialization runs detached. Only a login given a prepared account, outside
            // the restored-session path, waits for it, and its failures are swallowed there.
            downloadRun = Task.Run(() => EnsureAccountNodesAsync(task => downloadRun = task, session, candidate, candidate.Id, ignoreInitialHelperCooldown: preparedAccount is not null), ct);
            // Login activation must wait for trusted downloads. Other controlled refreshes
            // retain their previous independence from node materialization outcome.
            // backgroundLogin is the restored-session path: its repair reports stay
            // self-contained and may finish while the shell activates, matching the original
            // flow whose account/configuration UI no longer waited on them.
            if (preparedAccount is not null && !backgroundLogin)
            {
                try { await downloadRun.ConfigureAwait(false); } catch { }
            }
        }
        }
        catch
        {
            failed = true;
            throw;
        }
        finally
        {
            blocked?.Release();
            // The watchdog is updated only while this refresh's backend is still active and the
            // controller is not disposing.
            if (!disposing && backend == client)
            {
                await watchdog.WriteFailureIfExpiredAsync(client, failed ? "refresh-failed" : "refresh-aborted", CancellationToken.None).ConfigureAwait(false);
                await watchdog.PauseWhileCurrentAsync(client, CancellationToken.None).ConfigureAwait(false);
            }
        }
        }
        catch
        {
            (CancellationTokenSource? traffic, CancellationTokenSource? download) = (trafficCancellation, downloadCancellation); (trafficCancellation, downloadCancellation) = (null, null);
            if (traffic is not null) { try { traffic.Cancel(); } catch (ObjectDisposedException) { } }
            traffic?.Dispose();
            if (download is not null) { try { download.Cancel(); } catch (ObjectDisposedException) { } }
            download?.Dispose();
            throw;
        }
    }
}

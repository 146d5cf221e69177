using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.Runtime;
using Dordator.Client.Storage;
using Dordator.Client.UI;

namespace Dordator.Client.Backend;

/// <summary>The payment settings of the purchase page; the CSRF token is used by the later order calls.</summary>
internal sealed record PaymentSettings(string? Csrf)
{
    /// <summary>The billing periods the panel sells; null when it names none (every period).</summary>
    public IReadOnlyList<string>? Periods { get; init; }
}

/// <summary>A request body sent as it is (a multipart form) rather than as JSON; it is signed like any body.</summary>
internal sealed record PanelUpload(byte[] Content, string ContentType);

internal sealed partial class ManagedClient
{
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    const int ReplyLimit = 8 * 1024 * 1024;
    readonly Uri[] gateways;
    readonly ICredentialStore credentials;
    readonly string scope;
    readonly HttpClient http;
    readonly bool ownsHttp;
    readonly bool loadErrorMessages;
    readonly PanelBilling billing = new();
    readonly object sync = new();
    PanelSession? session;
    JsonElement? clientConfiguration;
    DeviceIdentity? device;
    bool disposed;

    /// <summary>
    /// A client for the given gateways (from discovery; it names none itself). Sessions and the
    /// device key live in <paramref name="credentials"/> under <paramref name="scope"/>. Without
    /// <paramref name="loadErrorMessages"/> a refusal carries only the panel's code, not its text.
    /// </summary>
    internal ManagedClient(IReadOnlyList<Uri> gateways, ClientIdentity identity, ICredentialStore credentials, string scope,
        HttpClient? http = null, bool loadErrorMessages = true)
    {
        identity.Validate();
        this.gateways = SessionDestinations.Normalize(gateways.Select(g => g.AbsoluteUri));
        if (this.gateways.Length == 0) throw new BackendException(BackendErrorKind.DiscoveryUnavailable, "gateway.none");
        Identity = identity;
        this.credentials = credentials;
        this.scope = scope;
        this.http = http ?? CreateHttpClient();
        ownsHttp = http is null;
        this.loadErrorMessages = loadErrorMessages;
        GatewayBinding = Protocol.GatewayBinding(this.gateways, identity);
    }

    /// <summary>Routes of the current network; without one, requests go through the client's own HTTP client.</summary>
    internal ManagedRequestNetwork? Network { get; init; }
    internal ClientIdentity Identity { get; }
    /// <summary>The digest of the product and its gateways; sessions and access proofs are bound to it.</summary>
    internal string GatewayBinding { get; }
    /// <summary>The date the panel last sent (its Date header); expiry is judged by it before the local clock.</summary>
    internal DateTimeOffset? ConfirmedServerDate { get; private set; }
    internal string? CurrentCsrfToken { get; set; }
    /// <summary>Set when the gateways failed in a way only a new discovery can mend.</summary>
    internal bool DiscoveryDemanded { get; private set; }
    /// <summary>Accounts are e-mail addresses, so an account name compares without case.</summary>
    internal bool RequiresVerifiedAccountComparison => true;

    internal void DemandDiscovery() => DiscoveryDemanded = true;

    /// <summary>Keeps the panel's client configuration; its support and login settings are read from it.</summary>
    internal void ApplyClientConfiguration(JsonElement configuration)
    {
        lock (sync) clientConfiguration = configuration.Clone();
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            session = null;
        }
        if (ownsHttp) http.Dispose();
    }

    // ---- sessions ----

    internal async Task<PanelSession> LoginAsync(string email, string password, CancellationToken ct)
    {
        var reply = await SendAsync(HttpMethod.Post, "/passport/auth/login", null, null,
            new Dictionary<string, string> { ["email"] = email.Trim(), ["password"] = password }, ct).ConfigureAwait(false);
        return await AdoptAsync(ReadSession(Data(reply)), ct).ConfigureAwait(false);
    }

    internal async Task<PanelSession> RefreshAsync(PanelSession current, CancellationToken ct)
    {
        var reply = await SendAsync(HttpMethod.Post, "/passport/auth/refresh", null, null,
            new Dictionary<string, string> { ["refresh_token"] = current.RefreshToken }, ct).ConfigureAwait(false);
        var refreshed = ReadSession(Data(reply)) with { AccountScopeBinding = current.AccountScopeBinding };
        return await AdoptAsync(refreshed, ct).ConfigureAwait(false);
    }

    /// <summary>Ends the session at the panel (when one is held) and forgets it locally either way.</summary>
    internal async Task LogoutAsync(CancellationToken ct)
    {
        var current = await CurrentSessionAsync(ct).ConfigureAwait(false);
        try
        {
            if (current is not null) await SendAsync(HttpMethod.Post, "/user/logout", current, null, null, ct).ConfigureAwait(false);
        }
        finally
        {
            lock (sync) session = null;
            await credentials.DeleteSessionAsync(scope, CancellationToken.None).ConfigureAwait(false);
        }
    }

    internal Task SendVerificationAsync(string email, bool reset, string? captcha, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/passport/comm/sendEmailVerify", null, null, new Dictionary<string, object?>
        {
            ["email"] = email.Trim(), ["isforget"] = reset ? 1 : 0, ["captcha"] = captcha,
        }, ct);

    internal Task ValidateEmailVerificationAsync(string email, string code, string? invite, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/passport/comm/checkEmailVerify", null, null, new Dictionary<string, object?>
        {
            ["email"] = email.Trim(), ["email_code"] = code, ["invite_code"] = invite,
        }, ct);

    /// <summary>True when the panel signs in by mailed link, so registration needs no code check here.</summary>
    internal async Task<bool> MailToLoginIsEnabledAsync(CancellationToken ct)
    {
        JsonElement? configuration;
        lock (sync) configuration = clientConfiguration;
        return Int(configuration ?? await ClientConfigurationAsync(ct).ConfigureAwait(false), "is_email_verify") == 0;
    }

    // ---- configuration ----

    internal async Task<JsonElement> ClientConfigurationAsync(CancellationToken ct) =>
        Data(await SendAsync(HttpMethod.Get, "/guest/comm/config", null, null, null, ct).ConfigureAwait(false));

    internal async Task<JsonElement> ReleaseConfigurationAsync(CancellationToken ct) =>
        Data(await SendAsync(HttpMethod.Get, "/guest/client/release", null,
            new Dictionary<string, object?> { ["platform"] = ClientIdentity.Platform }, null, ct).ConfigureAwait(false));

    // ---- account ----

    internal async Task<PanelAccount> AccountAsync(PanelSession current, CancellationToken ct)
    {
        var data = Data(await SendAsync(HttpMethod.Get, "/user/info", current, null, null, ct).ConfigureAwait(false));
        return new PanelAccount(Protocol.RequiredString(data, "email"), Int(data, "transfer_enable") ?? 0,
            Time(data, "expired_at"), Int(data, "banned") == 1, data) { Owner = this };
    }

    internal async Task<PanelSubscription> SubscriptionAsync(PanelSession current, CancellationToken ct)
    {
        var data = Data(await SendAsync(HttpMethod.Get, "/user/getSubscribe", current, null, null, ct).ConfigureAwait(false));
        var plan = data.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.Object ? Protocol.OptionalString(p, "name") : null;
        var days = Int(data, "reset_day");
        return LastSubscription = new PanelSubscription(SubscriptionId(Protocol.RequiredString(data, "email")), plan ?? "", Int(data, "u") ?? 0,
            Int(data, "d") ?? 0, Int(data, "transfer_enable") ?? 0, Time(data, "expired_at"))
        {
            TrafficResetDays = days is { } d && d <= int.MaxValue ? (int)d : null,
            EstimatedResetStart = PanelSubscription.ResetStart(days is { } r && r <= int.MaxValue ? (int)r : null, ConfirmedServerDate ?? DateTimeOffset.UtcNow),
            PlanId = Protocol.OptionalInt64(data, "plan_id"),
            DeviceCap = Int(data, "device_limit") is { } cap && cap is >= 0 and <= int.MaxValue ? (int)cap : null,
            Configuration = Protocol.OptionalString(data, "subscribe_url"),
            AccountName = Protocol.RequiredString(data, "email"),
            NodePolicyAction = Protocol.OptionalString(data, "node_policy_action"),
            TrafficResetPolicy = data.TryGetProperty("traffic_reset_policy", out var reset) && reset.ValueKind == JsonValueKind.Object
                ? new TrafficResetPolicy(Protocol.OptionalString(reset, "action"), Protocol.OptionalInt64(reset, "expected_account_index"))
                : new TrafficResetPolicy(null, null),
            ExpectedAccountIndex = Protocol.OptionalInt64(data, "expected_account_index"),
            ConfigurationNotice = Protocol.OptionalString(data, "configuration_notice"),
            ConfigurationHeaders = data.TryGetProperty("configuration_headers", out var headers) && headers.ValueKind == JsonValueKind.Object
                ? headers.EnumerateObject().Where(h => h.Value.ValueKind == JsonValueKind.String).ToDictionary(h => h.Name, h => h.Value.GetString()!)
                : null,
            Defaults = Protocol.OptionalString(data, "defaults"),
            Filter = Protocol.OptionalString(data, "filter"),
            EmbeddedSecret = Protocol.OptionalString(data, "embedded_secret"),
            SessionRevoked = Int(data, "session_revoked") == 1,
        };
    }

    /// <summary>The subscription's configuration, fetched from the address the panel gives for it.</summary>
    internal async Task<string> DownloadConfigurationAsync(string subscriptionId, PanelSession current, CancellationToken ct)
    {
        var data = Data(await SendAsync(HttpMethod.Get, "/user/getSubscribe", current, null, null, ct).ConfigureAwait(false));
        if (SubscriptionId(Protocol.RequiredString(data, "email")) != subscriptionId)
            throw new BackendException(BackendErrorKind.IdentityMismatch, "subscription.other_account");
        var address = Protocol.HttpsUri(Protocol.RequiredString(data, "subscribe_url"));
        var reply = await ManagedRequestNetwork.SendAsync(Network, http, address, () => new HttpRequestMessage(HttpMethod.Get, address),
            false, RequestTimeout, ReplyLimit, ct).ConfigureAwait(false);
        if (reply.Status is < 200 or > 299) throw new BackendException(BackendErrorKind.Transport, "subscription.download", null, reply.Status);
        reply.ConfirmRoute?.Invoke();
        return new UTF8Encoding(false, true).GetString(reply.Data);
    }

    internal Task<string> ReadSubscriptionContentAsync(PanelSession current, PanelSubscription subscription, CancellationToken ct) =>
        DownloadConfigurationAsync(subscription.Id, current, ct);

    internal async Task<JsonElement> NoticesAsync(PanelSession current, CancellationToken ct) =>
        Data(await SendAsync(HttpMethod.Get, "/user/notice/fetch", current, null, null, ct).ConfigureAwait(false));

    internal Task<RecordPage> TrafficPageAsync(int page, int pageSize, PanelSession current, CancellationToken ct) =>
        PageAsync("/user/stat/getTrafficLog", page, pageSize, current, null, ct);

    internal Task<RecordPage> TrafficAsync(PanelSession current, int page, int pageSize, CancellationToken ct) =>
        TrafficPageAsync(page, pageSize, current, ct);

    // ---- tickets ----

    internal Task<RecordPage> TicketsPageAsync(int page, int pageSize, PanelSession current, CancellationToken ct) =>
        PageAsync("/user/ticket/fetch", page, pageSize, current, null, ct);

    internal Task<RecordPage> TicketsAsync(PanelSession current, int page, int pageSize, CancellationToken ct) =>
        TicketsPageAsync(page, pageSize, current, ct);

    internal async Task<JsonElement> TicketDetailAsync(long id, PanelSession current, CancellationToken ct) =>
        Data(await SendAsync(HttpMethod.Get, "/user/ticket/fetch", current, new Dictionary<string, object?> { ["id"] = id }, null, ct).ConfigureAwait(false));

    internal Task<JsonElement> ReplyToTicketAsync(long id, string text, PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/ticket/reply", current, null, new Dictionary<string, object?> { ["id"] = id, ["message"] = text }, ct);

    internal Task<JsonElement> CloseTicketAsync(long id, PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/ticket/close", current, null, new Dictionary<string, object?> { ["id"] = id }, ct);

    // ---- invitations and commission ----

    internal Task<RecordPage> InvitationsAsync(int page, int pageSize, PanelSession current, CancellationToken ct) =>
        PageAsync("/user/invite/details", page, pageSize, current, null, ct);

    internal Task<RecordPage> InviteRecordsAsync(int page, int pageSize, PanelSession current, CancellationToken ct) =>
        InvitationsAsync(page, pageSize, current, ct);

    internal async Task<JsonElement> GetInvitesAsync(CancellationToken ct) =>
        Data(await SendAsync(HttpMethod.Get, "/user/invite/fetch", await RequireSessionAsync(ct).ConfigureAwait(false), null, null, ct).ConfigureAwait(false));

    /// <summary>When the next code may be generated, and the public and private reward rates in percent.</summary>
    internal async Task<(DateTimeOffset? Next, int PublicRate, int PrivateRate)> GetInviteStatsAsync(CancellationToken ct)
    {
        var data = await GetInvitesAsync(ct).ConfigureAwait(false);
        var stat = data.TryGetProperty("stat", out var s) && s.ValueKind == JsonValueKind.Object ? s : data;
        return (Time(stat, "next_generate_at"), (int)Math.Clamp(Int(stat, "commission_rate") ?? 0, 0, 100),
            (int)Math.Clamp(Int(stat, "private_commission_rate") ?? Int(stat, "commission_rate") ?? 0, 0, 100));
    }

    internal async Task<RecordPage> FetchInvitationCodesAsync(CancellationToken ct)
    {
        var data = await GetInvitesAsync(ct).ConfigureAwait(false);
        var rows = Rows(data, "codes").ToArray();
        return new RecordPage(rows, rows.Length, 1, rows.Length);
    }

    internal async Task<JsonElement> WithdrawalConfigurationAsync(PanelSession current, CancellationToken ct) =>
        Data(await SendAsync(HttpMethod.Get, "/user/comm/config", current, null, null, ct).ConfigureAwait(false));

    internal async Task<JsonElement> FetchCommissionTransferConfigurationAsync(CancellationToken ct) =>
        await WithdrawalConfigurationAsync(await RequireSessionAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    internal async Task<WithdrawalOptions> GetWithdrawalOptionsAsync(CancellationToken ct) =>
        CommissionAmounts.Withdrawal(await FetchCommissionTransferConfigurationAsync(ct).ConfigureAwait(false));

    /// <summary>The commission balance that may move to the account balance, in cents.</summary>
    internal async Task<long?> FetchTransferableCommissionAsync(CancellationToken ct)
    {
        var data = Data(await SendAsync(HttpMethod.Get, "/user/info", await RequireSessionAsync(ct).ConfigureAwait(false), null, null, ct).ConfigureAwait(false));
        return Int(data, "commission_balance");
    }

    internal async Task<JsonElement> SubmitCommissionWithdrawalAsync(string method, string account, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, "/user/ticket/withdraw", await RequireSessionAsync(ct).ConfigureAwait(false), null,
            new Dictionary<string, object?> { ["withdraw_method"] = method, ["withdraw_account"] = account }, ct).ConfigureAwait(false);

    /// <summary>Moves commission (in cents) to the account balance.</summary>
    internal async Task<JsonElement> TransferCommissionAsync(PanelSession current, long amountCents, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, "/user/transfer", current, null,
            new Dictionary<string, object?> { ["transfer_amount"] = amountCents }, ct).ConfigureAwait(false);

    // ---- plans and orders ----

    internal async Task<IReadOnlyList<JsonElement>> PlansAsync(PanelSession? current, long? id = null, CancellationToken ct = default)
    {
        var data = Data(await SendAsync(HttpMethod.Get, current is null ? "/guest/plan/fetch" : "/user/plan/fetch", current,
            id is null ? null : new Dictionary<string, object?> { ["id"] = id }, null, ct).ConfigureAwait(false));
        return data.ValueKind == JsonValueKind.Array ? [.. data.EnumerateArray()]
            : data.ValueKind == JsonValueKind.Object ? [data]
            : throw BackendException.Response(Reserved.MissingString + "plan");
    }

    internal async Task<List<JsonElement>> GetPurchasableSubscriptionTypesAsync(CancellationToken ct) =>
        [.. await PlansAsync(await RequireSessionAsync(ct).ConfigureAwait(false), null, ct).ConfigureAwait(false)];

    internal async Task<JsonElement> GetPlanAsync(string id, CancellationToken ct) =>
        (await PlansAsync(await RequireSessionAsync(ct).ConfigureAwait(false),
            long.Parse(id, System.Globalization.CultureInfo.InvariantCulture), ct).ConfigureAwait(false))[0];

    internal async Task<PaymentSettings> GetPaymentSettingsAsync(CancellationToken ct)
    {
        var data = await FetchCommissionTransferConfigurationAsync(ct).ConfigureAwait(false);
        return new PaymentSettings(Protocol.OptionalString(data, "csrf_token") ?? CurrentCsrfToken);
    }

    /// <summary>The payment methods the billing stand-in offers: none.</summary>
    internal Task<List<JsonElement>> GetPaymentMethodsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(billing.Methods().ToList());
    }

    /// <summary>A coupon's terms for a plan and period; null when the panel knows no such coupon.</summary>
    internal async Task<JsonElement?> CheckCouponAsync(string code, long planId, string? selectedPlanId, string period, string? workspaceScope,
        CancellationToken ct)
    {
        var data = Data(await SendAsync(HttpMethod.Post, "/user/coupon/check", await RequireSessionAsync(ct).ConfigureAwait(false), null,
            new Dictionary<string, object?> { ["code"] = code, ["plan_id"] = planId, ["period"] = period }, ct).ConfigureAwait(false));
        return data.ValueKind == JsonValueKind.Object ? data : null;
    }

    /// <summary>Places an order with the billing stand-in; it stays unpaid.</summary>
    internal Task<PlanOrder> SavePlanOrderAsync(long planId, string period, long? methodId, string? ticket, string? workspaceScope,
        CancellationToken ct, long? previousPlanId = null)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(billing.PlaceOrder(CurrentCsrfToken));
    }

    internal Task<JsonElement> CheckOrderAsync(string verification, string? csrf, string? workspaceScope, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(billing.Check(verification));
    }

    internal Task<CheckoutMethod> CheckoutAsync(string verification, long methodId, string? csrf, string? workspaceScope, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(billing.Checkout(csrf));
    }

    internal Task<PaymentPage> FetchPaymentPageAsync(string url, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(billing.Page());
    }

    internal async Task<RecordPage> FetchOrdersAsync(int page, int pageSize, string? status, CancellationToken ct) =>
        await OrdersPageAsync(page, pageSize, await RequireSessionAsync(ct).ConfigureAwait(false), status, ct).ConfigureAwait(false);

    internal Task<RecordPage> OrdersPageAsync(int page, int pageSize, PanelSession current, string? status, CancellationToken ct) =>
        PageAsync("/user/order/fetch", page, pageSize, current, status, ct);

    internal Task<RecordPage> OrdersAsync(int page, int pageSize, string? status, PanelSession current, CancellationToken ct) =>
        OrdersPageAsync(page, pageSize, current, status, ct);

    internal async Task<JsonElement> OrderDetailAsync(string id, PanelSession current, CancellationToken ct) =>
        Data(await SendAsync(HttpMethod.Get, "/user/order/detail", current, new Dictionary<string, object?> { ["trade_no"] = id }, null, ct).ConfigureAwait(false));

    // ---- account jobs the window offers ----

    internal Task<JsonElement> RegisterAsync(string email, string password, string? code, string? invite, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/passport/auth/register", null, null, new Dictionary<string, object?>
        {
            ["email"] = email.Trim(), ["password"] = password, ["email_code"] = code, ["invite_code"] = invite,
        }, ct);

    internal Task<JsonElement> ResetPasswordAsync(string email, string password, string code, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/passport/auth/forget", null, null, new Dictionary<string, object?>
        {
            ["email"] = email.Trim(), ["password"] = password, ["email_code"] = code,
        }, ct);

    internal Task<JsonElement> ChangePasswordAsync(string currentPassword, string newPassword, PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/changePassword", current, null,
            new Dictionary<string, object?> { ["old_password"] = currentPassword, ["new_password"] = newPassword }, ct);

    internal Task<JsonElement> CreateInviteAsync(PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/invite/save", current, null, null, ct);

    internal Task<JsonElement> CheckInAsync(PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/checkin", current, null, null, ct);

    /// <summary>Starts a new period of the account's plan (the panel allows it where the account's allow_new_period says so).</summary>
    internal Task<JsonElement> NewPeriodAsync(PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/newPeriod", current, null, null, ct);

    internal Task<JsonElement> CreateTicketAsync(string subject, string message, int level, PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/ticket/save", current, null,
            new Dictionary<string, object?> { ["subject"] = subject, ["level"] = level, ["message"] = message }, ct);

    /// <summary>Uploads a ticket screenshot as a multipart form; the panel answers with the image's address.</summary>
    internal async Task<string> UploadTicketImageAsync(byte[] image, string mimeType, PanelSession current, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(image);
        file.Headers.ContentType = new(mimeType);
        form.Add(file, "image", mimeType == "image/png" ? "image.png" : "image.jpg");
        var upload = new PanelUpload(await form.ReadAsByteArrayAsync(ct).ConfigureAwait(false), form.Headers.ContentType!.ToString());
        var data = Data(await SendAsync(HttpMethod.Post, "/user/ticket/upload", current, null, upload, ct).ConfigureAwait(false));
        return Protocol.HttpsUri(Protocol.RequiredString(data, "url")).AbsoluteUri;
    }

    internal Task<JsonElement> RedeemGiftCardAsync(string code, PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/redeemgiftcard", current, null, new Dictionary<string, object?> { ["giftcard"] = code }, ct);

    internal Task<JsonElement> CancelOrderAsync(string id, PanelSession current, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/user/order/cancel", current, null, new Dictionary<string, object?> { ["trade_no"] = id }, ct);

    // ---- requests ----

    async Task<RecordPage> PageAsync(string path, int page, int pageSize, PanelSession current, string? status, CancellationToken ct)
    {
        var fields = new Dictionary<string, object?> { ["current"] = page, ["page_size"] = pageSize };
        if (status is not null) fields["status"] = status;
        var reply = await SendAsync(HttpMethod.Get, path, current, fields, null, ct).ConfigureAwait(false);
        var records = Data(reply);
        if (records.ValueKind != JsonValueKind.Array || records.EnumerateArray().Any(r => r.ValueKind != JsonValueKind.Object))
            throw BackendException.Response(Reserved.MissingString + "data");
        return new RecordPage([.. records.EnumerateArray()], Int(reply, "total") ?? records.GetArrayLength(), page, pageSize);
    }

    /// <summary>
    /// The key requests are signed with: the scope's stored device, or, where the store holds none
    /// (it has no way to save one), a key made for this client and kept for its lifetime.
    /// </summary>
    async Task<DeviceIdentity> DeviceAsync(CancellationToken ct)
    {
        lock (sync) if (device is not null) return device;
        DeviceIdentity? stored = await credentials.LoadDeviceAsync(scope, ct).ConfigureAwait(false);
        lock (sync) return device ??= stored ?? DeviceIdentity.Create();
    }

    /// <summary>The session saved for the client's scope and gateways, or null.</summary>
    internal Task<PanelSession?> StoredSessionAsync(CancellationToken ct) => CurrentSessionAsync(ct);

    async Task<PanelSession?> CurrentSessionAsync(CancellationToken ct)
    {
        lock (sync) if (session is not null) return session;
        PanelSession? stored;
        try { stored = await credentials.LoadSessionAsync(scope, ct).ConfigureAwait(false); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { stored = null; }
        if (stored is null) return null;
        var bound = stored with { GatewayBinding = stored.TrustedGateways is null ? stored.GatewayBinding : GatewayBinding };
        if (bound.GatewayBinding != GatewayBinding) return null;
        lock (sync) return session ??= bound;
    }

    async Task<PanelSession> RequireSessionAsync(CancellationToken ct) =>
        await CurrentSessionAsync(ct).ConfigureAwait(false) ?? throw new BackendException(BackendErrorKind.SessionExpired, "session.missing");

    async Task<PanelSession> AdoptAsync(PanelSession adopted, CancellationToken ct)
    {
        await credentials.SaveSessionAsync(scope, adopted, ct).ConfigureAwait(false);
        lock (sync) session = adopted;
        return adopted;
    }

    PanelSession ReadSession(JsonElement data)
    {
        var now = ConfirmedServerDate ?? DateTimeOffset.UtcNow;
        return new PanelSession(Protocol.RequiredString(data, "access_token"), Protocol.RequiredString(data, "refresh_token"),
            Int(data, "expires_in") is { } s ? now.AddSeconds(s) : null,
            Int(data, "refresh_expires_in") is { } r ? now.AddSeconds(r) : null, GatewayBinding)
        {
            TrustedGateways = [.. gateways.Select(g => g.AbsoluteUri)],
        };
    }

    /// <summary>
    /// Sends one signed request to the first gateway that answers (in the order discovery gave),
    /// and returns the reply object. A refusal becomes a <see cref="BackendException"/>.
    /// </summary>
    async Task<JsonElement> SendAsync(HttpMethod method, string path, PanelSession? current,
        IReadOnlyDictionary<string, object?>? fields, object? body, CancellationToken ct)
    {
        lock (sync) ObjectDisposedException.ThrowIf(disposed, this);
        var device = await DeviceAsync(ct).ConfigureAwait(false);
        var uri = Protocol.RequestUri(path, Identity.Product, fields);
        var payload = body is null ? [] : body is PanelUpload upload ? upload.Content : JsonSerializer.SerializeToUtf8Bytes(body);
        BackendException? failure = null;
        foreach (var gateway in gateways)
        {
            var target = new Uri(gateway.AbsoluteUri.TrimEnd('/') + uri);
            ManagedHttpReply reply;
            try
            {
                reply = await ManagedRequestNetwork.SendAsync(Network, http, target, () =>
                {
                    var request = new HttpRequestMessage(method, target);
                    var nonce = Protocol.Base64Url(RandomNumberGenerator.GetBytes(16));
                    foreach (var header in Protocol.SignedHeaders(device, method.Method, uri, payload,
                        DateTimeOffset.UtcNow.ToUnixTimeSeconds(), nonce, Identity.Version))
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    if (current is not null) request.Headers.TryAddWithoutValidation("Authorization", current.Authorization);
                    if (CurrentCsrfToken is { } csrf) request.Headers.TryAddWithoutValidation("X-CSRF-Token", csrf);
                    if (body is not null) request.Content = new ByteArrayContent(payload)
                        { Headers = { ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse((body as PanelUpload)?.ContentType ?? "application/json") } };
                    return request;
                }, false, RequestTimeout, ReplyLimit, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException error) when (!ct.IsCancellationRequested)
            {
                failure = new BackendException(BackendErrorKind.Transport, error.Message);
                continue;
            }
            catch (BackendException error) when (error.Kind == BackendErrorKind.Transport && !ct.IsCancellationRequested)
            {
                failure = error;
                continue;
            }
            // The confirmed date only moves forward, so a lagging gateway cannot set the clock back.
            if (reply.ServerDate is { } date && !(ConfirmedServerDate >= date)) ConfirmedServerDate = date;
            var result = Read(reply);
            reply.ConfirmRoute?.Invoke();
            return result;
        }
        DiscoveryDemanded = true;
        throw failure!;
    }

    /// <summary>
    /// The reply object of a 2xx answer. 401 ends the session, 403 is a refusal for the account,
    /// other statuses are transport failures (confirmed when the panel said why), and an
    /// <c>error</c> object in a 2xx answer is the panel's refusal.
    /// </summary>
    BackendException? Refusal(JsonElement? reply, int status, DateTimeOffset? retryAt)
    {
        var error = reply is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("error", out var e)
            && e.ValueKind is JsonValueKind.Object or JsonValueKind.String ? e : (JsonElement?)null;
        var code = error is { ValueKind: JsonValueKind.Object } o ? Protocol.OptionalString(o, "code") : error is { ValueKind: JsonValueKind.String } t ? t.GetString() : null;
        var text = error is { ValueKind: JsonValueKind.Object } m ? Protocol.OptionalString(m, "message") : reply is { } x ? Protocol.OptionalString(x, "message") : null;
        var message = loadErrorMessages && !string.IsNullOrWhiteSpace(text) ? text! : code ?? "response.status:" + status.ToString(System.Globalization.CultureInfo.InvariantCulture);
        BackendErrorKind? kind = status switch
        {
            401 => BackendErrorKind.SessionExpired,
            403 => BackendErrorKind.Forbidden,
            429 => BackendErrorKind.RateLimited,
            < 200 or > 299 => BackendErrorKind.Transport,
            _ => error is null ? null : BackendErrorKind.Response,
        };
        return kind is { } k ? new BackendException(k, message, code, status) { ConfirmedRejection = error is not null, RetryAt = retryAt } : null;
    }

    JsonElement Read(ManagedHttpReply reply)
    {
        JsonElement? parsed = null;
        try
        {
            using var document = JsonDocument.Parse(reply.Data);
            parsed = document.RootElement.Clone();
        }
        catch (JsonException) { }
        if (Refusal(parsed, reply.Status, reply.RetryAt) is { } refusal) throw refusal;
        return parsed ?? throw BackendException.Response("response.not_json");
    }

    static JsonElement Data(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("data", out var data) ? data : reply;

    static long? Int(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var p)
            && (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n)
                || p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n))
            ? n : null;

    static DateTimeOffset? Time(JsonElement value, string name) =>
        Int(value, name) is { } seconds and > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
}

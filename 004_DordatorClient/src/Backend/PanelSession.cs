using System.Text.Json.Serialization;
using Dordator.Client.Localization;

namespace Dordator.Client.Backend;

/// <summary>
/// GatewayBinding is the hex digest built by Protocol.GatewayBinding.
/// </summary>
public sealed record PanelSession(string AccessToken, string RefreshToken, DateTimeOffset? ExpiresAt, DateTimeOffset? RefreshExpiresAt, string GatewayBinding) {
    public string[]? TrustedGateways { get; init; }
    public string? AccountScopeBinding { get; init; }
    /// <summary>
    /// Sessions without a scope binding fall back to the gateway binding.
    /// </summary>
    [JsonIgnore] public string AccountBinding => AccountScopeBinding ?? GatewayBinding;
    /// <summary>The token of the account's downloaded configuration (its package source); none once dropped.</summary>
    public string? PackageSource { get; init; }
    /// <summary>The account name the session's configuration was confirmed for.</summary>
    public string? Account { get; init; }
    public string? Defaults { get; init; }
    public string? Filter { get; init; }
    public long? BalanceCents { get; init; }
    public string? AnnouncementCommandLabelBalanceRaw { get; init; }
    public string? AnnouncementCommandLabelBalanceMirror { get; init; }
    public string? AnnouncementCommandLabelBalanceList { get; init; }
    /// <summary>Names the session without its tokens: the gateway binding and the account binding.</summary>
    [JsonIgnore] public string SessionId => AccountBinding;
    internal PanelSession WithoutPackageSource() => this with { PackageSource = null, Account = null };
    /// <summary>The account the session stands for, with no token in it.</summary>
    internal string SafeSummary() => Account ?? "";
    [JsonIgnore] public string Authorization => Reserved.Bearer + AccessToken;
    /// <summary>
    /// Refresh is due within 60 seconds of expiry. When there is no expiry, no refresh is ever
    /// needed.
    /// </summary>
    [JsonIgnore] public bool NeedsRefresh => ExpiresAt is { } t && t <= DateTimeOffset.UtcNow.AddSeconds(60);
    /// <summary>
    /// Keeps tokens out of logs and debugger output.
    /// </summary>
    public override string ToString() => Reserved.RedactedSession;
}

public sealed class BackendException(BackendErrorKind kind, string message, string? code = null, int? status = null) : Exception(message), ILocalizedError {
    public string? LocalMessageKey { get; init; }
    public bool ConfirmedRejection { get; init; }
    internal DateTimeOffset? RetryAt { get; init; }
    public BackendErrorKind Kind { get; } = kind;
    public string? Code { get; } = code;
    public int? Status { get; } = status;
    /// <summary>The captcha site key the panel asks to be solved before it accepts the request again; none when it asks for none.</summary>
    public string? CaptchaSitekey { get; init; }
    /// <summary>A reply that does not have the shape the client expects.</summary>
    public static BackendException Response(string message) => new(BackendErrorKind.Response, message);
}

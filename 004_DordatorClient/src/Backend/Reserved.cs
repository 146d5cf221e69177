namespace Dordator.Client.Backend;

/// <summary>Fixed names and texts of the panel protocol.</summary>
internal static class Reserved
{
    internal const string Newline = "\n";
    internal const string AmpersandSeparator = "&";
    internal const string EqualsSeparator = "=";
    internal const string Empty = "";
    internal const string HttpsScheme = "https";
    /// <summary>The query field that names the product of a protected request.</summary>
    internal const string Client = "client";
    internal const string ClientId = "X-Device-Id";
    internal const string Timestamp = "X-Timestamp";
    internal const string Nonce = "X-Nonce";
    internal const string Version = "X-Client-Version";
    internal const string Signature = "X-Signature";
    internal const string Bearer = "Bearer ";
    internal const string RedactedSession = "PanelSession";
    internal const string InvalidHttpsUri = "response.invalid_https_uri";
    internal const string InvalidAmount = "response.invalid_amount";
    internal const string MissingString = "response.missing_string:";
    internal const string MissingInteger = "response.missing_integer:";
}

/// <summary>Time rules of the panel's subscription data.</summary>
public static class SubscriptionStatus
{
    /// <summary>The panel counts its days in this time zone.</summary>
    public static TimeZoneInfo AppTimeZone { get; } = TimeZoneInfo.FindSystemTimeZoneById("Asia/Shanghai");
}

using System.IO;
using System.Text.Json.Serialization;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

public sealed record ProfileTransform
{
    public string Content { get; init; } = "";
    public string TemplateUrl { get; init; } = "";
    public bool IncludeDirect { get; init; } = true;
    public string SubscriptionOverride { get; init; } = "";
}

public sealed record SubscriptionDownloadOptions
{
    public SubscriptionDownloadOptions()
    {
    }

    /// <summary>
    /// A managed account's download (ClientController.AccountRuntime): the request headers and the
    /// client facts the configuration address is asked with. None of them is stored.
    /// </summary>
    internal SubscriptionDownloadOptions(RequestHeaders headers, string clientVersion, string? proxy, string? ipMode,
        string? userAgent, bool? compatibility, string deviceId, string deviceName, string deviceModel,
        string operatingSystem, bool managed, string configurationToken, string? apiVersion)
    {
        Headers = headers;
        ClientVersion = clientVersion;
        Proxy = proxy;
        IpMode = ipMode;
        UserAgent = userAgent;
        Compatibility = compatibility;
        DeviceId = deviceId;
        DeviceName = deviceName;
        DeviceModel = deviceModel;
        OperatingSystem = operatingSystem;
        Managed = managed;
        ConfigurationToken = configurationToken;
        ApiVersion = apiVersion;
    }

    [JsonIgnore] internal RequestHeaders? Headers { get; init; }
    [JsonIgnore] internal string? ClientVersion { get; init; }
    [JsonIgnore] internal string? Proxy { get; init; }
    [JsonIgnore] internal string? IpMode { get; init; }
    /// <summary>The user agent to send; empty sends none, null the default.</summary>
    [JsonIgnore] internal string? UserAgent { get; init; }
    [JsonIgnore] internal bool? Compatibility { get; init; }
    [JsonIgnore] internal string? DeviceId { get; init; }
    [JsonIgnore] internal string? DeviceName { get; init; }
    [JsonIgnore] internal string? DeviceModel { get; init; }
    [JsonIgnore] internal string? OperatingSystem { get; init; }
    [JsonIgnore] internal bool Managed { get; init; }
    [JsonIgnore] internal string? ConfigurationToken { get; init; }
    [JsonIgnore] internal string? ApiVersion { get; init; }

    public double TimeoutSeconds { get; init; } = 30;

    public bool UseFallback { get; init; } = true;

    public string? Path { get; init; }

    /// <summary>
    /// An explicit Path always wins; only when it is null does UseFallback choose between Fallback
    /// and Automatic. Excluded from JSON because it is derived.
    /// </summary>
    [JsonIgnore]
    public string? EffectivePath => Path ?? (UseFallback ? SubscriptionNetworking.Fallback : SubscriptionNetworking.Automatic);

    public void Validate()
    {
        var path = EffectivePath;
        // Path and the fallback flag are checked together through EffectivePath, so an explicit
        // Path outside the four known strategies fails even when UseFallback is set.
        if (path is not (SubscriptionNetworking.Fallback or SubscriptionNetworking.Automatic or SubscriptionNetworking.System or SubscriptionNetworking.Native))
            throw new InvalidDataException(L.T("invalid.sub_download_strategy"));
        // The timeout must be a finite, strictly positive number of seconds no larger than
        // 4,294,967.294; NaN, infinity, zero and negatives are all rejected.
        if (!double.IsFinite(TimeoutSeconds) ||TimeoutSeconds<=0||TimeoutSeconds>4_294_967.294)
            throw new InvalidDataException(L.T("invalid.sub_download_timeout"));
    }
}

public sealed record ProfileEditDraft(string Name, string Content, ProfileTransform Transform, SubscriptionDownloadOptions Download);

public sealed record ProfileEditResult(
    string ProfileId,string PreviousRevision,string Revision,string AccountIdentity,string[] Warnings,bool SubscriptionOverrideApplied);

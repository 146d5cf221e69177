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

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Data;
using Dordator.Client.Localization;
using Dordator.Core.Profiles;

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

public sealed class ProfileRefreshPresentation:IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Bindings that are not yet ready, or that give unexpected types, produce empty text
        // instead of throwing.
        if (values.Length >= 2 &&
            values[0] is string id&&
            values[1] is ClientSnapshot snapshot)
        {
            // A queued profile counts as active, so the cancel button shows "cancel" for both
            // queued and running refreshes, and queued status takes precedence over running.
            var queued=snapshot.QueuedProfileRefreshIds.Contains(id);
            var active=queued||snapshot.RefreshingProfileIds.Contains(id);
            if (parameter as string=="cancel")
                return active
                    ? L.T("action.cancel")
                    : L.T("action.replace");
            if (queued) return L.T("refresh.queued");
            if (active) return L.T("refresh.running");
            // Only the most recent result for this profile is shown; with no result, or an
            // unlisted outcome, the text is empty.
            return snapshot.ProfileRefreshResults
                .LastOrDefault(x=>x.ProfileId==id)?.Outcome is { } outcome
                    ? outcome switch
                    {
                        ProfileRefreshOutcome.SavedNotApplied=>L.T("refresh.saved_not_applied"),
                        ProfileRefreshOutcome.Updated=>L.T("refresh.updated"),
                        ProfileRefreshOutcome.Unchanged=>L.T("refresh.unchanged"),
                        ProfileRefreshOutcome.Failed=>L.T("refresh.failed"),
                        ProfileRefreshOutcome.Restored=>L.T("refresh.restored"),
                        ProfileRefreshOutcome.RecoveryFailed=>L.T("refresh.recovery_failed"),
                        ProfileRefreshOutcome.Cancelled=>L.T("refresh.cancelled"),
                        _=>""
                    }
                    : "";
        }
        return "";
    }

    public object[] ConvertBack(
        object value,
        Type[] targetTypes,
        object parameter,
        System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

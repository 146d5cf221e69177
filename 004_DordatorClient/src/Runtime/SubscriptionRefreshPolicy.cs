using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Which stored profiles a subscription refresh may fetch, and when an automatic run is due.</summary>
internal static class SubscriptionRefreshPolicy
{
    /// <summary>A profile with an http(s) source can be fetched again.</summary>
    internal static bool CanRefresh(StoredProfile profile) =>
        Uri.TryCreate(profile.SourceUrl, UriKind.Absolute, out var source) &&
        (source.Scheme == Uri.UriSchemeHttps || source.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// A managed profile follows the panel's interval when it gives one; every other profile
    /// follows the settings' interval in minutes, where zero or less turns automatic refresh off.
    /// </summary>
    internal static bool IsDue(StoredProfile profile, ClientSettings settings, int? managedSeconds, DateTimeOffset now)
    {
        TimeSpan interval;
        if (profile.IsManaged && managedSeconds is > 0) interval = TimeSpan.FromSeconds(managedSeconds.Value);
        else if (settings.AutoRefreshMinutes > 0) interval = TimeSpan.FromMinutes(settings.AutoRefreshMinutes);
        else return false;
        return now - profile.UpdatedAt >= interval;
    }
}

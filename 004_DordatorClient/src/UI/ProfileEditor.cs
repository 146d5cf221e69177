/*
 * Turns a profile id and a client snapshot into localized refresh-status text for a WPF
 * multi-binding. With the parameter "cancel" it gives a button caption instead: cancel while the
 * profile is queued or refreshing, refresh otherwise. Without it, queued beats running, which
 * beats the last recorded result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Data;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

public sealed class ProfileRefreshPresentation:IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Fewer than two values, a non-string id or a missing snapshot yields an empty string.
        if (values.Length >= 2 &&
            values[0] is string id&&
            values[1] is ClientSnapshot snapshot)
        {
            var queued=snapshot.QueuedProfileRefreshIds.Contains(id);
            // A queued id counts as active even before it appears in the refreshing set.
            var active=queued||snapshot.RefreshingProfileIds.Contains(id);
            if (parameter as string=="cancel")
                return active
                    ? L.T("action.cancel")
                    : L.T(LanguageKeys.Refresh);
            if (queued) return L.T("refresh.queued");
            if (active) return L.T("refresh.running");
            // If one id has several results, the last in the list is shown; no result, or an
            // unmapped outcome, gives an empty string.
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

    /// <summary>
    /// Only one-way binding works, because converting back always throws.
    /// </summary>
    public object[] ConvertBack(
        object value,
        Type[] targetTypes,
        object parameter,
        System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

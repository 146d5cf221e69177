using System.Globalization;

namespace Dordator.Client.Runtime;

/// <summary>An expiry as the account page shows it: local time, minutes; none for no expiry.</summary>
internal static class ExpiryTimeText
{
    internal static string? LocalParse(DateTimeOffset? value) =>
        value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}

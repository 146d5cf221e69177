namespace Dordator.Client.Backend;

/// <summary>
/// 已解析的订阅信息快照（Requirements 2.2）。
/// </summary>
public sealed record PanelSubscription(
    string Id,
    string Name,
    long Uploaded,
    long Downloaded,
    long TransferLimit,
    DateTimeOffset? ExpiresAt)
{
    public int? TrafficResetDays { get; init; }
    public DateOnly? EstimatedResetStart { get; init; }

    internal static DateOnly? ResetStart(int? days, DateTimeOffset readAt)
    {
        // Days outside 0..366, or null, give no estimate rather than a date.
        if (days is not (>= 0 and <= 366)) return null;
        // The reset day is counted from the calendar date in the app's time zone, not the local or
        // UTC date.
        var start = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(readAt, SubscriptionStatus.AppTimeZone.Id).Date);
        // A guard keeps AddDays from throwing near DateOnly.MaxValue. For example, 3 days gives
        // the start date plus 3.
        return start.DayNumber + days.Value + 1 <= DateOnly.MaxValue.DayNumber ? start.AddDays(days.Value) : null;
    }
}

/// <summary>
/// 节点列表分页（Requirements 3.1 / 3.4）。
/// </summary>
public sealed record RecordPage(
    IReadOnlyList<System.Text.Json.JsonElement> Records,
    long Total,
    int Current,
    int PageSize);

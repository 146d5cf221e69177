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
    /// <summary>The plan the subscription is on (plan_id).</summary>
    public long? PlanId { get; init; }
    /// <summary>How many devices may use the subscription at once (device_limit); null for no limit.</summary>
    public int? DeviceCap { get; init; }
    /// <summary>The address of the subscription's configuration (subscribe_url).</summary>
    public string? Configuration { get; init; }
    /// <summary>The e-mail of the account the subscription belongs to.</summary>
    public string AccountName { get; init; } = "";
    // Read from the reply by the names the account refresh (ClientController.AccountRuntime) uses.
    /// <summary>A node-selection policy the panel asks this client to apply (reset-node-selections).</summary>
    public string? NodePolicyAction { get; init; }
    public TrafficResetPolicy TrafficResetPolicy { get; init; } = new(null, null);
    /// <summary>The account index a policy is meant for.</summary>
    public long? ExpectedAccountIndex { get; init; }
    public string? ConfigurationNotice { get; init; }
    /// <summary>Request headers the configuration address asks for.</summary>
    public IReadOnlyDictionary<string, string>? ConfigurationHeaders { get; init; }
    public string? Defaults { get; init; }
    public string? Filter { get; init; }
    public string? EmbeddedSecret { get; init; }
    /// <summary>The panel has revoked the session this subscription was read with.</summary>
    public bool SessionRevoked { get; init; }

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

/// <summary>A traffic-reset policy: its action (reset-traffic-record) and the account index it waits for.</summary>
public sealed record TrafficResetPolicy(string? Action, long? ExpectedAccountIndex)
{
    /// <summary>The account index of a reset still to be applied; none when there is no reset.</summary>
    public long? PendingExpectedAccountIndex() => Action is null ? null : ExpectedAccountIndex;
}

/// <summary>
/// 节点列表分页（Requirements 3.1 / 3.4）。
/// </summary>
public sealed record RecordPage(
    IReadOnlyList<System.Text.Json.JsonElement> Records,
    long Total,
    int Current,
    int PageSize)
{
    /// <summary>
    /// A page read for <paramref name="current"/> and <paramref name="size"/> must hold no more
    /// records than the size asked for and than its total, and no negative total; any other reply
    /// is malformed (FormatException).
    /// </summary>
    public void ValidateShape(int current, int size)
    {
        if (Total < 0 || current < 1 || size < 1 || Records.Count > size || Records.Count > Total)
            throw new FormatException("The record page does not have the requested shape.");
    }
}

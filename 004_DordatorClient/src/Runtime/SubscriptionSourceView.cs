namespace Dordator.Client.Runtime;

/// <summary>The traffic one source of the account's configuration reports.</summary>
public sealed record SubscriptionSourceView(string SourceId, TrafficFacts? Traffic);

/// <summary>Uploaded, downloaded and total bytes and the expiry a source reports; each may be absent.</summary>
public sealed record TrafficFacts
{
    public long? Uploaded { get; init; }
    public long? Downloaded { get; init; }
    public long? Total { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>Names a source's last known traffic in the profile store: the source and its generation.</summary>
public readonly record struct SourceTrafficId(string SourceId, int Generation);

namespace Dordator.Client.UI;

/// <summary>
/// A provider of the account section (ClientSnapshot.Providers): the account it belongs to, the
/// revision of its data and its source, with what its last probe (ClientAction.ProbeProvider)
/// found. Null values are not known yet.
/// </summary>
public sealed record ProviderItem(string Id, string AccountIdentity, string Revision, Uri? Source)
{
    public ProviderState State { get; init; }
    public int? Users { get; init; }
    public DateTimeOffset? Expires { get; init; }
    public int? Subnodes { get; init; }
    public DateTimeOffset? LastSynchronized { get; init; }
}

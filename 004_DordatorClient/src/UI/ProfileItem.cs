using Dordator.Client.Localization;

namespace Dordator.Client.UI;

/// <summary>
/// Labels are computed from IsActive and IsManaged on each read, so a `with` copy that changes
/// either flag also changes its label.
/// </summary>
public sealed record ProfileItem(string Id, string Name, string Source, string UpdatedAt, bool IsActive, bool IsManaged)
{
    public string NodeSourceEditor { get; init; }

    public string Content { get; init; }

    public bool CanRefresh { get; init; }

    /// <summary>The active profile is the selected one.</summary>
    public bool IsSelected => IsActive;

    /// <summary>What activated the profile: a profile of its own ("profile"), unless set otherwise.</summary>
    public string ActivatedKind { get; init; } = "profile";

    /// <summary>
    /// Defaults to empty rather than null, so callers can compare revisions without a null check.
    /// </summary>
    public string Revision { get; init; } = string.Empty;

    public ProfileTransform? ProfileTransform { get; init; }

    public SubscriptionDownloadOptions? SubscriptionDownload { get; init; }

    public string StateLabel => IsActive ? L.T("cards.active") : L.T("cards.inactive");

    public string ProtectionLabel => IsManaged ? L.T("cards.managed") : L.T("cards.editable");

    public override string ToString() => "ProfileItem " + Id;
}

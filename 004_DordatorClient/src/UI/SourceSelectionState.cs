namespace Dordator.Client.UI;

/// <summary>
/// How a node source's nodes can be chosen in the settings dialog: whether any is chosen, whether
/// the list is cut at its limit, and whether a managed policy leaves it read-only.
/// </summary>
public sealed record SourceSelectionState(bool Selected, bool Limited, bool ReadOnly)
{
    public static SourceSelectionState FromFlags(bool selected, bool limited, bool readOnly) => new(selected, limited, readOnly);

    /// <summary>A source is read-only when the policy of any of its cores is managed read-only.</summary>
    public static SourceSelectionState FromPolicyReadOnly(bool flClash, bool dualSelection, bool singbox) =>
        new(false, false, flClash || dualSelection || singbox);
}

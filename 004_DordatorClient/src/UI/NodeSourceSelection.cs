using System.Windows;
using System.Windows.Controls;

namespace Dordator.Client.UI;

/// <summary>
/// The settings dialog's choice of node source and nodes: the sources are the profiles, the
/// active one is chosen, and its nodes can be checked up to MaxShown. The fields are handed on by
/// reference when the list is filled again.
/// </summary>
public sealed class NodeSourceSelection
{
    public const int MaxNodes = 200;

    public string Token = string.Empty;
    public string Url = string.Empty;
    public Credential Handle = new(string.Empty, string.Empty);
    public int SourceIndex;
    public int SourceCount;
    public int MaxShown;
    public IReadOnlyList<string> RealNames = [];
    public List<int> RealCheckedIndexes = [];
    public bool IsRealLimited;
    public bool RealLoaded;
    public string SourceSelectionToken = string.Empty;

    /// <summary>Reads the active profile, its nodes and the chosen node from the state.</summary>
    public static NodeSourceSelection From(ClientSnapshot state)
    {
        var selection = new NodeSourceSelection();
        selection.Fill(state);
        return selection;
    }

    internal void Fill(ClientSnapshot state)
    {
        var profiles = state.Profiles;
        int index = profiles.ToList().FindIndex(profile => profile.Id == state.ProfileId);
        var active = index >= 0 ? profiles[index] : null;
        Token = state.ProfileId;
        Url = active?.Source ?? string.Empty;
        Handle = new Credential(Token, Url);
        SourceIndex = Math.Max(index, 0);
        SourceCount = profiles.Count;
        RealNames = state.Nodes.Select(node => node.Name).ToArray();
        MaxShown = Math.Min(RealNames.Count, MaxNodes);
        IsRealLimited = RealNames.Count > MaxNodes;
        RealCheckedIndexes = state.Nodes.Select((node, i) => (node, i)).Where(item => item.node.IsSelected)
            .Select(item => item.i).Where(i => i < MaxShown).ToList();
        RealLoaded = active is not null;
        SourceSelectionToken = state.NodeInventoryRevision;
    }

    /// <summary>
    /// The live state of the active source: chosen when a node is checked in the list, read-only
    /// while no window shows it.
    /// </summary>
    public SourceSelectionState SelectionState(Window? window, int checkedCount, bool limited, Func<int, CheckBox?> checkBoxAt) =>
        SourceSelectionState.FromFlags(
            checkedCount > 0 || Enumerable.Range(0, MaxShown).Any(n => checkBoxAt(n)?.IsChecked == true),
            limited,
            window is null);

    /// <summary>Checks a node, or unchecks it when it was checked.</summary>
    public void CheckNode(int index)
    {
        if (index < 0 || index >= MaxShown) return;
        if (!RealCheckedIndexes.Remove(index)) RealCheckedIndexes.Add(index);
    }
}

namespace Dordator.Client.ViewModels;

/// <summary>Source texts of the node list's status lines.</summary>
internal static class StringTable
{
    internal const string MainStatusJoiner = "; ";
    internal const string SettingsProfilePickerSeparator = ": ";
    internal const string ProfileNodeInventoryNoHint = "";
    internal const string ProfileNodeInventoryShowingAllHint = "Showing every node of the profile.";
    internal const string ProfileNodeInventoryEmpty = "No nodes to show: ";
    internal const string ProfileNodeInventoryNoMatching = "No nodes match the search.";
    internal const string SettingsProfilePickerServicesHiddenHint = "Some nodes are hidden because they cannot be chosen in this group.";

    /// <summary>
    /// The detail line of a nested group row: 0 a group option, 1 the chosen child's prefix, 2 no
    /// selection, 3 the prefix while connected, 4 the prefix while disconnected.
    /// </summary>
    internal static string NodesNestedGroupDetail(int part) => part switch
    {
        0 => "Group option",
        1 => "Via group ",
        2 => "Nothing selected",
        3 => "Using ",
        _ => "Will use ",
    };
}

/// <summary>The kind that the node list gives a nested group's option row.</summary>
internal static class NodeType
{
    internal const string GroupOption = "option";
}

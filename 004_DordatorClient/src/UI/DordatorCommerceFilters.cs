namespace Dordator.Client.UI;

/// <summary>The orders filter values that the controller reads; any other value lists all orders.</summary>
internal static class DordatorCommerceFilters
{
    internal const string All = "all";
    /// <summary>The unpaid orders, as the controller asks the panel for them ("pending").</summary>
    internal const string Open = "pending";
}

using System.Text.Json;
using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

/// <summary>
/// The purchase page's choices: which plan to show, and which plan a new order replaces.
/// </summary>
internal static class PurchaseWorkspacePolicy
{
    /// <summary>
    /// A selected plan that is still offered is shown. Without an explicit selection
    /// (<paramref name="automatic"/>) a single offered plan is taken; otherwise the list is shown.
    /// Plan types without a numeric id are not offered.
    /// </summary>
    internal static PlanSelectionAction ChoosePlan(long? selected, bool automatic, IEnumerable<long?> offered)
    {
        var ids = offered.OfType<long>().Distinct().ToList();
        if (selected is { } id && ids.Contains(id)) return new PlanSelectionAction.Plan(id);
        return automatic && ids.Count == 1 ? new PlanSelectionAction.SingleAutomatic(ids[0]) : new PlanSelectionAction.List();
    }

    /// <summary>
    /// The plan a new order for <paramref name="selected"/> replaces: the plan an unpaid order
    /// asked for, when it is another plan that is still offered; otherwise none.
    /// </summary>
    internal static long? PreviousPlan(long selected, IEnumerable<long?> offered, long? requested) =>
        requested is { } id && id != selected && offered.Contains(id) ? id : null;

    /// <summary>The plan an order asks for (its plan_id), when it names one.</summary>
    internal static long? RequestedPlan(JsonElement order) => Protocol.OptionalInt64(order, "plan_id");
}

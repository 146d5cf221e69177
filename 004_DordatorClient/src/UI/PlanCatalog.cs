namespace Dordator.Client.UI;

/// <summary>The plan cards of the plans page: the offered plans of one category, in the panel's order.</summary>
internal static class PlanCatalog
{
    internal static IReadOnlyList<PlanItem> Cards(IReadOnlyList<PlanItem> plans, string category) =>
        plans.Where(plan => plan.Category == category && plan.IsVisible != false).ToArray();
}

namespace Dordator.Client.UI;

/// <summary>
/// The plan categories that the controller gives each PlanItem (ClientController.ProxyStateAndPlans.cs
/// CreatePlanItems): the periodic plans, the second special period and the traffic resets. The
/// values are the hidden table's own members, as the controller reads them.
/// </summary>
internal static class LeastTotalCategory
{
    internal static string MonthlyHighSpeed => baa.dli.aZ();
    internal static string MonthlyStandard => baa.dli.aSc();
    internal static string Resets => baa.dli.az();
}

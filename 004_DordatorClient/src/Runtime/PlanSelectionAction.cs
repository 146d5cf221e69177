namespace Dordator.Client.Runtime;

/// <summary>
/// What the purchase page shows after the plan types are read: the chosen plan, the only plan
/// chosen on the user's behalf, or the list of plans to choose from.
/// </summary>
internal abstract record PlanSelectionAction
{
    private PlanSelectionAction() { }

    /// <summary>The plan the user chose (or chose before) is still offered.</summary>
    internal sealed record Plan(long Id) : PlanSelectionAction
    {
        public static implicit operator long?(Plan plan) => plan.Id;
    }

    /// <summary>Nothing was chosen and exactly one plan is offered, so it is taken.</summary>
    internal sealed record SingleAutomatic(long Id) : PlanSelectionAction
    {
        public static implicit operator long?(SingleAutomatic plan) => plan.Id;
    }

    /// <summary>The user chooses from the list.</summary>
    internal sealed record List : PlanSelectionAction;
}

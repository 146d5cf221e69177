namespace Dordator.Client.UI;

public sealed record NodeGroupItem(
	string Name, string Kind, string Selected, IReadOnlyList<string> Members)
{
	public bool MembershipComplete { get; init; } = true;
	public string? InventoryStatus { get; init; }
}

public sealed record NodeGroupState(
	IReadOnlyList<NodeGroupItem> Groups, IReadOnlyList<string> RuleTargets, string TerminalTarget);

/*
 * Builds one page of the quick panel's node list from a client snapshot. Create picks a group from
 * the snapshot's node grouping, turns its members (or, with no group chosen, every inventory
 * target) into rows, can sort them by latency, and cuts out the requested page. The local helpers
 * inside Create share the deduplicated group list, the target dictionary and the picker lookup.
 * PageLabel and TestTargetIds are read from the resulting record afterwards.
 */
using Dordator.Client;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using System.Runtime.CompilerServices;

namespace Dordator.Client.UI;

internal sealed record QuickPanelContent(
    IReadOnlyList<NodeGroupItem> Groups,
    NodeGroupItem Group,
    IReadOnlyList<QuickPanelRow> Rows,
    IReadOnlyList<QuickPanelRow> VisibleRows,
    int PageIndex,
    int PageCount)
{
    internal const int PageSize = 12;
    public string PageLabel => L.F("quickPanel.page", PageIndex + 1, PageCount, Rows.Count);
    /// <summary>
    /// Gathers the test target ids of the rows on the current page only, skipping rows without one
    /// and repeated ids.
    /// </summary>
    public IReadOnlyList<string> TestTargetIds => VisibleRows.Select(row => row.TestTargetId).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The page number is zero-based; an out-of-range value is clamped rather than rejected.
    /// </summary>
    internal static QuickPanelContent Create(ClientSnapshot state, string? requestedGroup, bool sorted, int page)
    {
        var scope = QuickPanelScope.Capture(state);
        // Any group name that appears more than once is dropped entirely rather than keeping the
        // first entry, so lookups by name below never have to choose between groups.
        var groups = (state.NodeGrouping?.Groups ?? [])
            .GroupBy(g => g.Name, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .ToArray();
        var visibleGroups = groups.Where(g => state.Settings.Mode == ProxyMode.Rule ? g.Name == NodeGroupPresentation.MatchHandlerName : NodeGroupPresentation.IsManual(g.Kind)).ToArray();
        // Falls back from the requested group to the match handler in Rule mode, or to the first
        // other group in other modes, and then to any visible group.
        var selected = visibleGroups.FirstOrDefault(g => g.Name == requestedGroup)
            ?? visibleGroups.FirstOrDefault(g => state.Settings.Mode == ProxyMode.Rule ? g.Name == NodeGroupPresentation.MatchHandlerName : g.Name != NodeGroupPresentation.MatchHandlerName)
            ?? visibleGroups.FirstOrDefault();
        // Targets whose id repeats are left out of the dictionary, so Target returns null for
        // them.
        var targets = state.NodeInventoryTargets.GroupBy(t => t.Id, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
        var pickerRows = GlobalNodePicker.Rows(state);
        var nodeRows = pickerRows.ToLookup(row => (row.Group, row.Name));
        // Resolves a picker row by group and name, and yields null when there is no match or more
        // than one match.
        NodeItem? NodeRow(string group, string name)
        {
            var rows = nodeRows[(group, name)].Take(2).ToArray();
            return rows.Length == 1 ? rows[0] : null;
        }
        NodeInventoryTarget? Target(NodeItem? row) => row?.TargetId is { } id ? targets.GetValueOrDefault(id) : null;
        static string Caption(NodeInventoryTarget target) => target.Provider is null ? target.Name : $"{target.Name}  {target.Provider}";
        QuickPanelRow Row(NodeInventoryTarget target) => new(scope, target.Name, NodeGroupPresentation.UntestedLabel, Caption(target), NodeGroupPresentation.ProtocolLabel(target.Protocol, target.Name), target.Id, target.Id, false, false, false, target.DelayMs, target.RawDelayMs, target.DelayDivisor, target.IsTesting, target.IsLatencyStale);
        QuickPanelRow RuleRow(string name, NodeItem? source)
        {
            source ??= NodeRow(selected!.Name, name);
            var declared = groups.FirstOrDefault(g => g.Name == name);
            // For a member that is itself a declared group, its latency comes from the target of
            // that group's selected leaf, not from the member's own picker row.
            var leaf = declared is null ? null : NodeGroupPresentation.SelectedLeaf(declared, groups);
            var direct = declared is null ? Target(source) : null;
            var target = declared is null ? direct : Target(leaf is { } l ? NodeRow(l.Group, l.Name) : null);
            if (target is not null) target = state.TargetForLatencyGroup(target, declared is null ? selected!.Name : leaf?.Group);
            // The label is the leaf name (or the group type) for nested groups; an offline
            // selection shows as direct, and a selected row while not connected shows as global.
            string kind = declared is not null ? leaf?.Name ?? NodeGroupPresentation.TypeTitle(declared.Kind)
                : source is { IsOfflineSelection: true } ? L.T("quickPanel.direct")
                : state.Phase != ConnectionPhase.Connected && source?.IsSelected == true ? L.T("quickPanel.global")
                : NodeGroupPresentation.ProtocolLabel(target?.Protocol, name);
            return new(scope, name, selected!.Name,
                declared is null ? (target is null ? name : Caption(target)) : NodeGroupPresentation.DisplayName(declared), kind,
                source?.TargetId, direct?.Id,
                state.Settings.Mode != ProxyMode.Global && (source?.CanSelect ?? false),
                source?.IsSelected ?? selected!.Selected == name, source?.IsOfflineSelection ?? false,
                target?.DelayMs, target?.RawDelayMs, target?.DelayDivisor ?? 1, target?.IsTesting ?? false, target?.IsLatencyStale ?? false);
        }
        // With no group selected, every inventory target with a unique id is listed once, and each
        // row shows as untested.
        IEnumerable<QuickPanelRow> rows = selected is null ? state.NodeInventoryTargets.Where(t => targets.ContainsKey(t.Id)).DistinctBy(t => t.Id, StringComparer.Ordinal).Select(Row)
            : state.Settings.Mode == ProxyMode.Rule ? pickerRows.Where(r => r.Group == selected.Name).Select(row => RuleRow(row.Name, row))
            : NodeGroupPresentation.OrderedMembers(selected, groups).Distinct(StringComparer.Ordinal).Select(name => RuleRow(name, null));
        var current = rows.ToArray();
        // Rows with a positive delay come first, ordered by delay; untested rows come next, then
        // rows whose delay is zero or less, and equal keys keep their original order.
        if (sorted) current = current.Select((row, i) => new { row, i }).OrderBy(x => x.row.DelayMs > 0 ? 0 : x.row.DelayMs is null ? 1 : 2).ThenBy(x => x.row.DelayMs > 0 ? x.row.DelayMs : 0).ThenBy(x => x.i).Select(x => x.row).ToArray();
        // This rounds up and never gives fewer than one page: 25 rows give 3 pages, and an empty
        // list gives 1.
        var pages = Math.Max(1, (current.Length + PageSize - 1) / PageSize);
        // With 3 pages, a requested page 5 becomes page 2, which holds rows 24 onward.
        page = Math.Clamp(page, 0, pages - 1);
        return new(visibleGroups, selected!, current, current.Skip(page * PageSize).Take(PageSize).ToArray(), page, pages);
    }
}

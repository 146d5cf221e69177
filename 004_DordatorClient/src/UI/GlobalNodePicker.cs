using System.Data;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

/// <summary>
/// Turns the live group tree into the Global menu's finite route choices without requiring clients.json.
/// A route such as Global → P-tttGame → ROOT is encoded by choosing ROOT inside P-tttGame, while every
/// group between Global and the leaf keeps its current persisted selection.
/// </summary>
internal static class GlobalNodePicker
{
    /// <summary>
    /// Parent links run from the leaf back toward Global; the root step has a null Parent.
    /// </summary>
    internal sealed record Route(NodeGroupItem Group, string Member, Route? Parent)
    {
        /// <summary>Yields the destination group followed by every intermediate group up to Global.</summary>
        internal IEnumerable<Route> Steps()
        {
            for (var step = this; step is not null; step = step.Parent) yield return step;
        }
    }

    internal static List<Route> Routes(NodeGroupItem global, IReadOnlyList<NodeGroupItem> groups)
    {
        var options = new List<Route>();
        // Only a manual Global yields choices; any other kind gives an empty list.
        if (!NodeGroupPresentation.IsManual(global.Kind)) return options;
        var byName = groups.ToDictionary(g => g.Name, StringComparer.Ordinal);
        // Global is pre-marked visited so a cycle back to it, or a group reached twice, is
        // expanded only once.
        var visited = new HashSet<string>(StringComparer.Ordinal) { global.Name };
        var queue = new Queue<(NodeGroupItem Group, Route? Parent)>();
        queue.Enqueue((global, null));
        while (queue.TryDequeue(out var step))
            foreach (var member in step.Group.Members)
            {
                // Empty member names are skipped rather than treated as leaves.
                if (member.Length == 0) continue;
                if (byName.TryGetValue(member, out var next))
                {
                    // Non-manual subgroups are neither expanded nor offered as leaves.
                    if (NodeGroupPresentation.IsManual(next.Kind) && visited.Add(member))
                        queue.Enqueue((next, new Route(step.Group, member, step.Parent)));
                }
                else if (!NodeGroupPresentation.IsSystemMember(member) || step.Parent is null && member == "直连")
                    options.Add(new Route(step.Group, member, step.Parent));
            }
        return options;
    }

    /// <summary>Follows persisted choices by default. A user-selected route can override later steps; this is still
    /// the same finite direction as clients.json, never a runtime selector partner.</summary>
    internal static Route? Follow(
        NodeGroupItem global,
        IReadOnlyList<NodeGroupItem> groups,
        IReadOnlyDictionary<string, string>? choices = null)
    {
        var byName = groups.ToDictionary(g => g.Name, StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        Route? parent = null;
        var current = global;
        // The visited set stops a selection cycle; revisiting a group ends the walk with null.
        while (NodeGroupPresentation.IsManual(current.Kind) && visited.Add(current.Name))
        {
            var selected = choices?.GetValueOrDefault(current.Name) ?? current.Selected;
            // A persisted or overridden choice that is no longer a member invalidates the whole
            // route.
            if (!current.Members.Contains(selected, StringComparer.Ordinal)) return null;
            var route = new Route(current, selected, parent);
            if (!byName.TryGetValue(selected, out var next))
                return NodeGroupPresentation.IsSystemMember(selected) && (parent is not null || selected != "直连") ? null : route;
            parent = route;
            current = next;
        }
        return null;
    }

    /// <summary>Expands callbacks immediately before rendering. Unlike file-backed DealerNode switch-selectors, choosing
    /// an entry changes that one manual group and then follows its already configured descendants to their final leaf.
    /// The selected leaf is always injected even if the loaded file omits it; otherwise the only visible
    /// checkmark would claim a path the proxy core had never been told to use.</summary>
    internal static IReadOnlyList<(NodeItem Option, Route Route)> Options(ClientSnapshot state, NodeGroupItem global)
    {
        var groups = state.NodeGrouping.Groups;
        // TargetId is node identity. Unlike Clash selector's name-only Now, the same coordinate is kept in every
        // duplicate target pool and offline snapshot; multiple groups may use the same coordinate.
        var source = state.Nodes.ToLookup(row => (row.Group, row.Name));
        var options = new Dictionary<(string Name, string? TargetId), (NodeItem Option, Route Route)>();
        // The selected leaf is only marked while connected, so a disconnected menu shows no
        // checkmark from it.
        var selected = state.Phase == ConnectionPhase.Connected
            ? NodeGroupPresentation.SelectedLeaf(global, groups)
            : null;
        var selectedRow = selected is null
            ? null
            : source[(selected.Value.Group, selected.Value.Name)].FirstOrDefault();
        // Leaves exposed by Global and every option whose selection can move it. Target selectors double as parent
        // groups, so the two sets deliberately overlap (for example P-yun/P-tttGame/ROOT).
        var directions = Routes(global, groups);
        // A member name reachable through several direction routes would make leaf-only callbacks ambiguous; require
        // the exact action. GroupMember has that exact payload; NodeSelect resolves one explicit node-pool target.
        var duplicateRouteMembers = directions.GroupBy(route => route.Member)
            .Where(group => group.Skip(1).Any()).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        // The currently followed route is appended after duplicates are counted, so it never makes
        // its own member look ambiguous.
        if (Follow(global, groups) is { } followed) directions.Add(followed);
        void Add(NodeItem row, bool isSelected)
        {
            var key = (row.Name, row.TargetId);
            // An existing entry is replaced only when this call marks it selected and the stored
            // one is not.
            if (options.TryGetValue(key, out var existing) && (!isSelected || existing.Option.IsSelected)) return;
            options[key] = (row with { Group = global.Name, Kind = global.Kind, CanSelect = false, IsSelected = isSelected,
                IsOfflineSelection = false }, null!);
        }
        foreach (var route in directions)
        {
            var pools = source[(route.Group.Name, route.Member)];
            // Zero or several pool rows for one route member give no single node to show, so the
            // route is skipped.
            if (pools.Count() != 1) continue;
            var row = pools.First();
            var current = route.Steps().All(step => step.Group.Selected == step.Member);
            // Without a TargetId the match also needs the same group, since names alone may repeat
            // across groups.
            var expected = selectedRow is not null && selectedRow.Name == row.Name && selectedRow.TargetId == row.TargetId &&
                           (row.TargetId is not null || selectedRow.Group == route.Group.Name);
            var nodeKey = (row.Name, row.TargetId);
            // A name-only row reachable by several routes cannot be selected; every step on the
            // route must also be selectable itself.
            var canSelect = (row.TargetId is not null || !duplicateRouteMembers.Contains(row.Name)) &&
                            route.Steps().All(step => source[(step.Group.Name, step.Member)].Any(n => n.CanSelect));
            // Replacement never lets a non-selectable route displace a selectable one; among
            // equally selectable routes the one matching current selections wins.
            if (!options.TryGetValue(nodeKey, out var existing) ||
                (!existing.Option.CanSelect || canSelect) && (existing.Option.CanSelect != canSelect || current))
                // Keep this group's display fields (including kind-specific speed visibility) with the reachable route.
                options[nodeKey] = (row with { Group = global.Name, Kind = global.Kind, IsSelected = current || expected,
                    CanPinCurrentExit = expected && selectedRow is { IsOfflineSelection: false },
                    CanSelect = canSelect, IsOfflineSelection = current && row.IsOfflineSelection }, route);
        }
        // Offline grouping has no selector tree at all; this traversal is only an old-state compatibility fallback.
        if (!options.Values.Any(o => !NodeGroupPresentation.IsSystemMember(o.Option.Name)))
        {
            var indexed = groups.ToDictionary(g => g.Name, StringComparer.Ordinal);
            var visitedGroups = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<NodeGroupItem>();
            queue.Enqueue(global);
            while (queue.TryDequeue(out var group))
            {
                if (!visitedGroups.Add(group.Name)) continue;
                foreach (var member in group.Members)
                    if (indexed.TryGetValue(member, out var child)) queue.Enqueue(child);
                    else if (!NodeGroupPresentation.IsSystemMember(member)) foreach (var row in source[(group.Name, member)]) Add(row, false);
            }
        }
        // Injected last so it is shown even when no traversal above produced it.
        if (selectedRow is not null && !NodeGroupPresentation.IsSystemMember(selectedRow.Name)) Add(selectedRow, true);
        // OrderBy is stable, so system members move to the end while others keep insertion order.
        return options.Values.OrderBy(option => NodeGroupPresentation.IsSystemMember(option.Option.Name)).ToArray();
    }

    /// <summary>Rows shown by default are its declared pool. Manual groups are not special-cased: choosing an
    /// option changes that group's persisted selected member, so its menu shows that member's reachable leaves.</summary>
    internal static IReadOnlyList<NodeItem> Rows(ClientSnapshot state)
    {
        // Outside Enhanced mode, or without the named Global group, the flat node list is shown
        // unchanged.
        if (state.Settings.Mode != ProxyRouteModes.Enhanced ||
            state.NodeGrouping?.Groups.FirstOrDefault(group => group.Name == ProxyRouteModes.GroupName) is not { } global)
            return state.Nodes;
        return Options(state, global).Select(option => option.Option).ToArray();
    }
}

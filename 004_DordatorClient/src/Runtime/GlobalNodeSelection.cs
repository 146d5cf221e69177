/*
 * Turns a saved selection for the global node group into concrete choices for each downstream
 * selector group. Project is the entry point: it tries a serialized Pin first, then a saved global
 * choice, then the first non-system route from GlobalNodePicker, then the first allowed direct
 * member. It writes the result into the caller's choices dictionary, which every helper reads and
 * mutates. HasProxyExit walks groups depth-first to confirm that a member reaches a non-group
 * leaf, and in planning mode records the choices needed to get there. RouteMember applies a route
 * step by step and can record the order in which groups were set.
 */
namespace Dordator.Client.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dordator.Client.Localization;
using Dordator.Client.UI;

internal static class GlobalNodeSelection
{
    // 把全局的一次显式选择求解为下级每组的选择。
    internal static string? Project(Dictionary<string, string> choices, IReadOnlyList<NodeGroupItem> groups, bool requireSelection = false, Dictionary<string, int>? routeOrder = null, string? pin = null, Func<string, string, string?>? targetId = null)
    {
        // When requireSelection is true, failures throw instead of returning null. The indexed
        // lookup of groups by name exists only in that mode, so HasProxyExit checks run only then.
        var global = groups.FirstOrDefault(g => g.Name == LocalClientService.GlobalNodeName);
        if (global is null)
        {
            if (requireSelection) throw new InvalidOperationException(L.T("missing_global_group"));
            return null;
        }
        var indexed = requireSelection ? groups.ToDictionary(g => g.Name, StringComparer.Ordinal) : null;
        // A non-manual global group picks its own member, so any stored global choice is dropped.
        // With requireSelection, the global group must still reach a leaf.
        if (!NodeGroupPresentation.IsManual(global.Kind))
        {
            choices.Remove(LocalClientService.GlobalNodeName);
            if (requireSelection && !HasProxyExit(LocalClientService.GlobalNodeName, indexed!, choices, true))
                throw new InvalidOperationException(L.T("session_needs_leaf"));
            return null;
        }
        var routes = GlobalNodePicker.Routes(global, groups);

        if (pin is not null)
        {
            // The pin is first restored exactly. Failing that, any route ending at the pin's last
            // path entry with a matching target id is accepted; otherwise the global choice resets
            // to the default.
            if (Pin.Restore(pin, global, groups, targetId) is { } located)
                return RouteMember(located, choices, routeOrder);
            var savedPin = Pin.Decode(pin);
            if (savedPin?.Path is { Length: > 0 } path && savedPin.Target is { Length: > 0 } target && targetId is not null && routes.FirstOrDefault(route => route.Member == path[^1] && targetId(route.Group.Name, route.Member) == savedPin.Target) is { } route)
                return RouteMember(route, choices, routeOrder);
            return ApplyDefault();
        }

        if (choices.TryGetValue(LocalClientService.GlobalNodeName, out var directSaved))
        {
            // directSaved names a subgroup that the global group lists directly, and Follow tries
            // to walk the saved choices down from it.
            if (groups.Any(g => g.Name == directSaved) && global.Members.Contains(directSaved, StringComparer.Ordinal))
            {
                if (GlobalNodePicker.Follow(global, groups, choices) is { } route)
                    return RouteMember(route, choices, routeOrder);
                if (NodeGroupPresentation.SelectedLeaf(global, groups, choices) is { } observed && !NodeGroupPresentation.IsSystemMember(observed.Name))
                {
                    // The observed leaf is accepted only when a route ends at the same member with
                    // the same target id. A null id counts only when no targetId resolver was
                    // given.
                    var observedId = targetId?.Invoke(observed.Group, observed.Name);
                    if (routes.FirstOrDefault(r => r.Member == observed.Name && targetId?.Invoke(r.Group.Name, r.Member) == observedId) is { } observedRoute && (observedId is not null || targetId is null))
                        return RouteMember(observedRoute, choices, routeOrder);
                }
                // Without validation the saved subgroup is kept as it is; with validation it must
                // reach a leaf.
                if (indexed is null || HasProxyExit(directSaved, indexed, choices, true))
                    return directSaved;
            }
            // directSaved may instead be a leaf reachable through several routes. For example, if
            // two routes end at member X and their ids differ, or the first id is null, the choice
            // is ambiguous and resets to the default rather than picking one.
            var compatible = routes.Where(r => r.Member == directSaved).ToArray();
            if (compatible.Length > 0)
            {
                var firstId = targetId?.Invoke(compatible[0].Group.Name, directSaved);
                if (compatible.Length > 1 && (firstId is null || compatible.Any(r => targetId?.Invoke(r.Group.Name, directSaved) != firstId)))
                    return ApplyDefault();
                return RouteMember(compatible[0], choices, routeOrder);
            }
            return ApplyDefault();
        }

        // With no saved global choice, take the first route whose member is not a system member.
        if (routes.FirstOrDefault(r => !NodeGroupPresentation.IsSystemMember(r.Member)) is { } route2)
            return RouteMember(route2, choices, routeOrder);

        // As a last resort, a direct member of the global group that passes IsAllowed is stored as
        // the global choice.
        var preferred = directSaved is not null && global.Members.Contains(directSaved, StringComparer.Ordinal) && IsAllowed(directSaved)
            ? directSaved
            : global.Members.FirstOrDefault(IsAllowed);
        if (preferred is not null)
        {
            choices[LocalClientService.GlobalNodeName] = preferred;
            return preferred;
        }

        choices.Remove(LocalClientService.GlobalNodeName);
        if (requireSelection) throw new InvalidOperationException(L.T("start_needs_single_leaf"));
        return null;

        string? ApplyDefault()
        {
            // The default is written to choices before the throw, so the reset stays in the
            // dictionary even when the caller catches the exception.
            choices[LocalClientService.GlobalNodeName] = LocalClientService.DefaultGlobalMember;
            if (requireSelection) throw new InvalidOperationException(L.T("selected_missing_leaf"));
            return null;
        }

        bool IsAllowed(string member)
            => member != LocalClientService.GlobalNodeName && !NodeGroupPresentation.IsSystemMember(member)
                && (indexed is null || HasProxyExit(member, indexed, choices, true));
    }

    internal static bool HasProxyExit(string member, Dictionary<string, NodeGroupItem> groups, Dictionary<string, string> choices, bool planning)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Seeding the global name into visited stops the search from looping back through the
        // global group, unless the search starts there.
        if (member != LocalClientService.GlobalNodeName)
            visited.Add(LocalClientService.GlobalNodeName);
        var stack = new Stack<(string Name, Choice? Path)>();
        stack.Push((member, null));
        (string Name, Choice? Path) item;
        while (true)
        {
            if (!stack.TryPop(out item)) return false;
            // Skipping empty names, system members and already-visited names also ends cycles
            // between groups.
            if (item.Name.Length == 0 || NodeGroupPresentation.IsSystemMember(item.Name) || !visited.Add(item.Name)) continue;
            // A name that is not a group is a leaf, so the search stops with item holding the path
            // that reached it.
            if (!groups.TryGetValue(item.Name, out var group)) break;
            // A random group may use any member, so every member is explored under the same path
            // and no choice is recorded.
            if (NodeGroupPresentation.Normalize(group.Kind) == LocalClientService.RandomNodeKind)
            {
                foreach (var candidate in group.Members)
                    stack.Push((candidate, item.Path));
                continue;
            }
            var manual = NodeGroupPresentation.IsManual(group.Kind);
            var saved = manual ? choices.GetValueOrDefault(item.Name) : null;
            // A saved choice that the group no longer lists is ignored.
            if (saved is not null && !group.Members.Contains(saved, StringComparer.Ordinal)) saved = null;
            var selected = planning ? saved ?? group.Selected : group.Selected;
            // Outside planning, a manual group whose live selection differs from its saved choice
            // is a dead end.
            if (!planning && saved is not null && selected != saved) continue;
            // A saved choice of DefaultNodeMember that is also the live selection counts as an
            // exit by itself.
            if (saved == LocalClientService.DefaultNodeMember && selected == saved) break;
            // Alternatives are pushed in reverse so they pop in listed order, and each carries a
            // Choice recording that pick. The current selection is pushed last, so it is tried
            // first.
            if (planning && manual && saved is null)
            {
                foreach (var candidate in Enumerable.Reverse(group.Members).Where(n => n != selected && !NodeGroupPresentation.IsSystemMember(n)))
                    stack.Push((candidate, new Choice(item.Name, candidate, item.Path)));
            }
            if (group.Members.Contains(selected, StringComparer.Ordinal))
                stack.Push((selected, item.Path));
        }
        // Only a successful search writes to choices. For example, if manual group A has no saved
        // choice, its selection leads nowhere and alternative Y is a leaf, then the chain is
        // Choice(A, Y, null) and choices[A] becomes Y.
        for (var steps = item.Path; steps is not null; steps = steps.Previous)
            choices[steps.Group] = steps.Member;
        return true;
    }

    /// <summary>
    /// A backward-linked chain of picks made along one search branch, where Previous points to the
    /// pick made higher up.
    /// </summary>
    private sealed record Choice(string Group, string Member, Choice? Previous);

    // Encoding the literal leaf names makes the restored path observable instead of guessing selector fold state.
    internal sealed record Pin(string[] Path, string Target)
    {
        /// <summary>
        /// Stores the step members in reverse, which is the order Restore walks them starting from
        /// the global group, plus the caller's target id.
        /// </summary>
        internal static string? Encode(GlobalNodePicker.Route route, string target)
            => JsonSerializer.Serialize(new Pin(route.Steps().Reverse().Select(step => step.Member).ToArray(), target));

        internal static Pin? Decode(string? text)
        {
            if (text is null) return null;
            // Malformed JSON yields null instead of an exception.
            try { return JsonSerializer.Deserialize<Pin>(text); }
            catch (JsonException) { return null; }
        }

        internal static GlobalNodePicker.Route? Restore(string? text, NodeGroupItem global, IReadOnlyList<NodeGroupItem> groups, Func<string, string, string?>? targetId)
        {
            var pin = Decode(text);
            // A usable path has no empty entries and is no longer than the number of groups.
            if (pin?.Path is not { Length: > 0 } path || path.Length > groups.Count || path.Any(string.IsNullOrEmpty)) return null;
            var selected = new Dictionary<string, string>(StringComparer.Ordinal);
            var parent = global.Name;
            foreach (var member in path)
            {
                // Each parent is mapped to the next path entry, starting at the global group. A
                // repeated parent means a cycle, so the pin is rejected.
                if (!selected.TryAdd(parent, member)) return null;
                parent = member;
            }
            // Follow must reproduce exactly this path, with the same step count, final member and
            // target id. With no targetId resolver, the last check passes only if the stored
            // target is null.
            if (GlobalNodePicker.Follow(global, groups, selected) is not { } route || route.Steps().Count() != path.Length || route.Member != path[^1] || targetId?.Invoke(route.Group.Name, route.Member) != pin.Target) return null;
            return route;
        }
    };

    private static string RouteMember(GlobalNodePicker.Route route, Dictionary<string, string> choices, Dictionary<string, int>? routeOrder)
    {
        // Each step's group-to-member pick is written to choices, and routeOrder gives each group
        // the next index in Steps order. For example, a two-step route into an empty dictionary
        // yields 0 then 1; Dictionary.Add throws if a group is already present.
        foreach (var step in route.Steps())
        {
            choices[step.Group.Name] = step.Member;
            routeOrder?.Add(step.Group.Name, routeOrder.Count);
        }
        return route.Member;
    }
}

/*
 * Turns the proxy group state into what the node picker shows: which groups are visible in a mode,
 * which one is primary, how a group's members are ordered, and what summary text a group gets.
 * Create filters the groups and picks the primary one, and CurrentSelection and SelectionSummary
 * build on it and on SelectedLeaf, which follows each group's selection through nested groups down
 * to a node. Group kinds are compared only after Normalize, and user-facing text comes from L.T
 * lookups keyed by ProxyGroupKinds constants. The helpers are static and keep no state between
 * calls.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
namespace Dordator.Client.UI;

/// <summary>
/// Primary is the group the picker focuses on and can be null when no rule in Create picks one.
/// Choices are the groups visible in the mode, and OtherGroups are the state's groups other than
/// the primary.
/// </summary>
internal sealed record NodeGroupPresentation(NodeGroupItem Primary, IReadOnlyList<NodeGroupItem> Choices, IReadOnlyList<NodeGroupItem> OtherGroups)
{
    /// <summary>The group that the rule mode's final match hands traffic to.</summary>
    internal const string MatchHandlerName = ProxyGroupKinds.Global;
    /// <summary>The latency label of a node that has not been tested.</summary>
    internal const string UntestedLabel = "Untested";
    /// <summary>The group that lists every node when the mode chooses nodes automatically.</summary>
    internal const string DefaultName = ProxyGroupKinds.Global;
    /// <summary>
    /// Known lowercase aliases map to ProxyProtocols constants, so "SS" and "shadowsocks" give the
    /// same label. An unknown protocol comes back as passed in, untrimmed. A blank protocol gives
    /// fallback.
    /// </summary>
    internal static string ProtocolLabel(string protocol, string name = "", string fallback = "") => (string.IsNullOrWhiteSpace(protocol) ? name : protocol).Trim().ToLowerInvariant() switch { _ when string.IsNullOrWhiteSpace(protocol) => fallback, "ssr" => ProxyProtocols.Ssr, "anytls" => ProxyProtocols.AnyTls, "hysteria2" => ProxyProtocols.Hysteria2, "vmess" => ProxyProtocols.Vmess, "trojan" => ProxyProtocols.Trojan, "http" => ProxyProtocols.Http, "socks5" => ProxyProtocols.Socks5, "vless" => ProxyProtocols.Vless, "tuic" => ProxyProtocols.Tuic, "hysteria" => ProxyProtocols.Hysteria1, "ss" or "shadowsocks" => ProxyProtocols.Shadowsocks, "wireguard" => ProxyProtocols.WireGuard, "ssh" => ProxyProtocols.Ssh, _ => protocol };
    internal static NodeGroupPresentation Create(NodeGroupState state, string mode, string requested)
    {
        // Global mode shows only the Global group. Other modes hide Global unless it is the only
        // group or a rule sends traffic to it.
        var visible = state.Groups.Where(x => mode == ProxyGroupKinds.GlobalMode ? x.Name == ProxyGroupKinds.Global : state.Groups.Count == 1 || x.Name != ProxyGroupKinds.Global || state.RuleTargets.Contains(ProxyGroupKinds.Global, StringComparer.Ordinal)).ToArray();
        var selected = visible.FirstOrDefault(x => x.Name == requested);
        // Global mode ignores the requested name.
        if (mode == ProxyGroupKinds.GlobalMode) selected = visible.FirstOrDefault(x => x.Name == ProxyGroupKinds.Global);
        else if (selected is null && mode == ProxyGroupKinds.RuleMode)
        {
            // In rule mode the rules' terminal target is tried first. If it is not visible, a
            // group is chosen only when exactly one visible group is a rule target, so two targets
            // leave the primary null.
            selected = visible.FirstOrDefault(x => x.Name == state.TerminalTarget);
            if (selected is null) { var targets = visible.Where(x => state.RuleTargets.Contains(x.Name, StringComparer.Ordinal)).ToArray(); if (targets.Length == 1) selected = targets[0]; }
        }
        else if (selected is null && mode == ProxyGroupKinds.Direct) selected = visible.FirstOrDefault();
        // OtherGroups is drawn from all groups, not just the visible ones, so a hidden Global can
        // still appear there.
        return new NodeGroupPresentation(selected, visible, mode == ProxyGroupKinds.GlobalMode ? [] : state.Groups.Where(x => x.Name != selected?.Name).ToArray());
    }
    internal static string CurrentSelection(NodeGroupState state, string mode)
    {
        if (mode == ProxyGroupKinds.Direct) return ProxyGroupKinds.Direct;
        // An empty request makes Create fall back to its per-mode choice.
        var primary = Create(state, mode, "").Primary;
        // If the selection chain reaches a node, that node's name is the answer; a broken or
        // cyclic chain falls through to the prompts below.
        if (primary is not null && SelectedLeaf(primary, state.Groups) is var (leaf, _, _)) return leaf;
        if (primary is not null && Normalize(primary.Kind) == ProxyGroupKinds.Direct) return L.T(ProxyGroupKinds.DirectConnection);
        return mode == ProxyGroupKinds.RuleMode ? L.T(ProxyGroupKinds.SelectNode) : L.T(ProxyGroupKinds.SelectOutbound);
    }
    internal static IEnumerable<string> OrderedMembers(NodeGroupItem group, IReadOnlyList<NodeGroupItem> groups, string mode = ProxyGroupKinds.RuleMode)
    {
        // Automatic, fallback and direct groups keep their member order.
        if (!IsManual(group.Kind)) return group.Members;
        if (mode == ProxyGroupKinds.GlobalMode) return GlobalManualMembers(group, groups).OrderBy(IsSystemMember);
        var automatic = groups.Where(x => IsAutomatic(x.Kind)).Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
        var fallback = groups.Where(x => Normalize(x.Kind) == ProxyGroupKinds.Fallback).Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
        // OrderBy is stable, so ties keep their order. For members [DIRECT, A, auto, fb], with
        // auto an automatic group and fb a fallback group, the result is [auto, A, fb, DIRECT].
        return group.Members.OrderBy(name => IsSystemMember(name) ? 3 : automatic.Contains(name) ? 0 : fallback.Contains(name) ? 2 : 1);
    }
    internal static bool IsSystemMember(string name) => name == ProxyGroupKinds.Direct || name == ProxyGroupKinds.Compatible || name == ProxyGroupKinds.Pass || name == ProxyGroupKinds.RejectDrop || name == ProxyGroupKinds.Reject || name == ProxyGroupKinds.RejectAlt;
    internal static bool IsAutomatic(string kind) => Normalize(kind) == ProxyGroupKinds.Auto;
    /// <summary>
    /// Distinct keeps the first occurrence of each member, so route order is kept.
    /// </summary>
    internal static IEnumerable<string> GlobalManualMembers(NodeGroupItem global, IReadOnlyList<NodeGroupItem> groups) => GlobalNodePicker.Routes(global, groups).Select(r => r.Member).Distinct(StringComparer.Ordinal);
    internal static string? FirstGlobalSelection(IReadOnlyList<NodeGroupItem> groups)
    {
        var global = groups.FirstOrDefault(g => g.Name == ProxyGroupKinds.Global && IsManual(g.Kind));
        // Returns null when there is no manual Global group or no route leads to a real node.
        return global is null ? null : GlobalManualMembers(global, groups).FirstOrDefault(n => n != ProxyGroupKinds.Global && !IsSystemMember(n));
    }
    internal static (string Name, string Group, bool Direct)? SelectedLeaf(NodeGroupItem group, IReadOnlyList<NodeGroupItem> groups, IReadOnlyDictionary<string, string>? choices = null)
    {
        // ToDictionary throws if two groups share a name.
        var byName = groups.ToDictionary(x => x.Name, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var direct = true;
        // seen stops the walk on a cycle, such as two groups selecting each other, and then null
        // is returned.
        while (seen.Add(group.Name))
        {
            // Direct stays true only while every group walked so far is manual.
            direct &= IsManual(group.Kind);
            // A choice from choices overrides a manual group's stored selection, but only if it is
            // one of that group's members.
            var name = IsManual(group.Kind) && choices is not null && choices.TryGetValue(group.Name, out var choice) && group.Members.Contains(choice, StringComparer.Ordinal) ? choice : group.Selected;
            if (Normalize(group.Kind) == ProxyGroupKinds.Direct || name.Length == 0 || !group.Members.Contains(name, StringComparer.Ordinal)) return null;
            // A name that is not a group is a node. For Global selecting "auto" and auto selecting
            // "HK", the result is ("HK", "auto", false).
            if (!byName.TryGetValue(name, out var next)) return (name, group.Name, direct);
            group = next;
        }
        return null;
    }
    internal static string SelectionSummary(NodeGroupItem group, ConnectionPhase phase, string mode, IReadOnlyList<NodeGroupItem>? groups = null)
    {
        var selected = groups?.FirstOrDefault(x => x.Name == group.Selected);
        var selection = selected is null ? group.Selected : DisplayName(selected);
        if (mode == ProxyGroupKinds.Direct) return L.T(ProxyGroupKinds.DirectConnection);
        if (group.Name == ProxyGroupKinds.Global && mode != ProxyGroupKinds.GlobalMode) return L.T(ProxyGroupKinds.GlobalNode);
        // Here group.Selected names the group that Global mode follows, and the summary comes from
        // the node at the end of its chain.
        if (mode == ProxyGroupKinds.GlobalMode)
        {
            var global = groups?.FirstOrDefault(x => x.Name == group.Selected);
            if (global is not null && (phase == ConnectionPhase.Connected || GlobalNodePicker.Follow(group, groups!) is not null))
                if (SelectedLeaf(global, groups!) is var (globalLeaf, _, _)) return $"{L.T(ProxyGroupKinds.FollowingGlobalSelection)}{globalLeaf}";
                else return Normalize(global.Kind) == ProxyGroupKinds.Direct ? L.T(ProxyGroupKinds.DirectConnection) : L.T(ProxyGroupKinds.SelectOutbound);
            if (global is not null) return L.T(ProxyGroupKinds.SelectGlobalNode);
        }
        // Manual groups show "Current" once connected and "Selected" before, followed by the
        // chosen member or its group's display name.
        if (IsManual(group.Kind)) return group.Selected.Length == 0 ? L.T(ProxyGroupKinds.NotAvailable) : (phase == ConnectionPhase.Connected ? L.T(ProxyGroupKinds.Current) : L.T(ProxyGroupKinds.Selected)) + selection;
        if (Normalize(group.Kind) == ProxyGroupKinds.Direct) return phase == ConnectionPhase.Connected ? L.T(ProxyGroupKinds.Direct) : L.T(ProxyGroupKinds.PendingDirect);
        // Automatic and fallback groups have no settled choice until connected, and an empty
        // selection then means latency is still being measured.
        return phase != ConnectionPhase.Connected ? L.T(ProxyGroupKinds.SelectGlobalNode) : group.Selected.Length == 0 ? L.T(ProxyGroupKinds.Measuring) : L.T(ProxyGroupKinds.FollowingGlobalSelection) + selection;
    }
    /// <summary>
    /// Only automatic groups with one of the two standard names and a fallback group named after
    /// its kind get localized names. Any other group shows its own name.
    /// </summary>
    internal static string DisplayName(NodeGroupItem group) => IsAutomatic(group.Kind) && group.Name.ToLowerInvariant() is ProxyGroupKinds.FastestSelection or ProxyGroupKinds.AutomaticSelection ? L.T(ProxyGroupKinds.FastestAutomatic) : Normalize(group.Kind) == ProxyGroupKinds.Fallback && group.Name.Equals(ProxyGroupKinds.Fallback, StringComparison.OrdinalIgnoreCase) ? L.T(ProxyGroupKinds.Fallback) : group.Name;
    /// <summary>
    /// Unknown kinds are shown as given.
    /// </summary>
    internal static string TypeTitle(string kind) => Normalize(kind) switch { ProxyGroupKinds.Private or ProxyGroupKinds.Main => L.T(ProxyGroupKinds.ManualMode), ProxyGroupKinds.Auto => L.T(ProxyGroupKinds.AutomaticMode), ProxyGroupKinds.Direct => L.T(ProxyGroupKinds.Direct), ProxyGroupKinds.Fallback => L.T(ProxyGroupKinds.Fallback), _ => kind };
    internal static bool IsManual(string kind) { var value = Normalize(kind); return value == ProxyGroupKinds.Private || value == ProxyGroupKinds.Main; }
    /// <summary>
    /// Lowercases the kind and drops "clash" and "proxy" anywhere in it, so "URLProxy" becomes
    /// "url".
    /// </summary>
    internal static string Normalize(string kind) => kind.ToLowerInvariant().Replace("clash", "", StringComparison.Ordinal).Replace("proxy", "", StringComparison.Ordinal);
}

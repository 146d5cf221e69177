/*
 * Builds the proxy-group snapshot for the UI by joining the runtime group map with the parsed
 * effective configuration, then decorates node rows with nesting, detail and selection. Create
 * orders each group's runtime members by the configured declaration, placing unranked members
 * after them, and sorts groups by their position in the proxy-groups list. It also collects the
 * distinct rule targets and the target of the first match or final rule. DecorateNodes needs the
 * NodeGroupState from Create, and gives rows that name a group the latency fields of that group's
 * selected leaf.
 */
using System.Text.Json.Nodes;
namespace Dordator.Client.Runtime;
/// <summary>把校验后的代理组配置收敛为当前 UI 可直接消费的有限快照。</summary>
internal static class NodeGroupSnapshot
{
    /// <summary>从互相绑定的 JSON 快照生成分组与排序结果。</summary>
    internal static Dordator.Client.UI.NodeGroupState Create(JsonObject all, string? effectiveConfiguration, IReadOnlySet<string> hiddenNames)
    {
        // A null or non-object configuration yields an empty root, so every group keeps its
        // runtime member order.
        JsonObject root = effectiveConfiguration is null ? new JsonObject() : JsonNode.Parse(effectiveConfiguration) as JsonObject ?? new JsonObject();
        // Unnamed groups are dropped and a repeated name keeps its first declaration, so the
        // dictionaries built from this array never meet duplicate keys.
        JsonObject[] groups = Objects(root[SchemaText.ProxyGroups]).Where(x => Text(x, SchemaText.Name).Length > 0).GroupBy(x => Text(x, SchemaText.Name), StringComparer.Ordinal).Select(x => x.First()).ToArray();
        // Groups A then B map to A=0 and B=1; names missing here later sort last via int.MaxValue.
        Dictionary<string, int> declarationOrder = groups.Select((x, i) => (Name: Text(x, SchemaText.Name), I: i)).ToDictionary(x => x.Name, x => x.I, StringComparer.Ordinal);
        Dictionary<string, JsonObject> memberships = groups.ToDictionary(x => Text(x, SchemaText.Name), StringComparer.Ordinal);
        string[] builtIn = Objects(root[SchemaText.Proxies]).Select(x => Text(x, SchemaText.Name)).ToArray();
        JsonObject providers = root[SchemaText.ProxyProviders] as JsonObject ?? new JsonObject();
        List<Dordator.Client.UI.NodeGroupItem> items = [];
        foreach (KeyValuePair<string, JsonNode?> item in all)
        {
            // Entries without an all array are not groups and are skipped.
            if (item.Value is not JsonObject raw || raw[SchemaText.All] is not JsonArray) continue;
            // Hidden names are removed, and Distinct keeps each name at its first runtime
            // position.
            string[] providersOfGroup = Strings(raw[SchemaText.All]).Where(x => !hiddenNames.Contains(x)).Distinct(StringComparer.Ordinal).ToArray();
            List<string> ordered = [];
            if (memberships.TryGetValue(item.Key, out JsonObject? definition))
            {
                ordered.AddRange(Strings(definition[SchemaText.Proxies]));
                if (Flag(definition, SchemaText.IncludeAll) || Flag(definition, SchemaText.IncludeAllProxies))
                    ordered.AddRange(builtIn);
                // Either include flag takes every provider in ordinal name order; otherwise the
                // group's own provider list in its order. An unknown provider adds nothing.
                foreach (string provider in Flag(definition, SchemaText.IncludeAll) || Flag(definition, SchemaText.IncludeAllProviders) ? providers.Select(x => x.Key).Order(StringComparer.Ordinal) : Strings(definition[SchemaText.Providers]))
                    ordered.AddRange(Objects(providers[provider]?[SchemaText.ProviderProxies]).Select(x => Text(x, SchemaText.Name)));
            }
            else if (item.Key == SchemaText.Proxy) ordered.AddRange(builtIn.Concat(declarationOrder.Keys).Concat([SchemaText.RejectDrop, SchemaText.Pass]));
            // Distinct keeps a repeated name at its earliest rank.
            var rank = ordered.Distinct(StringComparer.Ordinal).Select((name, i) => (name, i)).ToDictionary(x => x.name, x => x.i, StringComparer.Ordinal);
            // Runtime members [x, y, z] with rank {z:0, x:1} become [z, x, y]; unranked names keep
            // their runtime order through the index tie-break.
            string[] members = providersOfGroup.Select((name, i) => (name, i)).OrderBy(x => rank.GetValueOrDefault(x.name, int.MaxValue)).ThenBy(x => x.i).Select(x => x.name).ToArray();
            items.Add(new Dordator.Client.UI.NodeGroupItem(item.Key, Text(raw, SchemaText.Type), Text(raw, SchemaText.Now), members));
        }
        string[] rules = Strings(root[SchemaText.Rules]).ToArray();
        // Undeclared groups come after declared ones, ordered by name.
        Dordator.Client.UI.NodeGroupItem[] sorted = items.OrderBy(x => declarationOrder.GetValueOrDefault(x.Name, int.MaxValue)).ThenBy(x => x.Name, StringComparer.Ordinal).ToArray();
        // Rules without a usable target drop out; the rest are listed once in rule order.
        string[] usable = rules.Select(RuleTarget).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        // Only the first comma field, trimmed and upper-cased, decides the kind; with no such rule
        // the main target is null.
        string? main = rules.FirstOrDefault(x => { string kind = x.Split(',')[0].Trim().ToUpperInvariant(); return kind == SchemaText.Match || kind == SchemaText.FinalName; });
        return new Dordator.Client.UI.NodeGroupState(sorted, usable, main is null ? null : RuleTarget(main));
    }
    /// <summary>把分组展示名称、嵌套标记和当前节点合并进已经确定顺序的节点列表。</summary>
    internal static List<Dordator.Client.UI.NodeItem> DecorateNodes(IEnumerable<Dordator.Client.UI.NodeItem> nodes, Dordator.Client.UI.NodeGroupState grouping, Dordator.Client.UI.ConnectionPhase phase)
    {
        Dictionary<string, Dordator.Client.UI.NodeGroupItem> groups = grouping.Groups.ToDictionary(x => x.Name, StringComparer.Ordinal);
        Dordator.Client.UI.NodeItem[] all = nodes.ToArray();
        // A repeated group and name pair keeps its first row.
        Dictionary<(string Group, string Name), Dordator.Client.UI.NodeItem> members = all.GroupBy(x => (Group: x.Group, x.Name)).ToDictionary(x => x.Key, x => x.First());
        return all.Select(node =>
        {
            // 模式节点也可能把当前节点填充为首个可选成员；只有本身可选的组节点可成为用户选择。
            bool manual = Dordator.Client.UI.NodeGroupPresentation.Normalize(node.Kind) == SchemaText.Selector;
            // Rows of known groups compare against the group's Selected name; others keep their
            // own flag. Selector kinds are marked only when IsManual holds, other kinds also when
            // connected.
            bool selected = (groups.TryGetValue(node.Group, out var group) ? group.Selected == node.Name : node.IsSelected) && (Dordator.Client.UI.NodeGroupPresentation.IsManual(node.Kind) || (phase == Dordator.Client.UI.ConnectionPhase.Connected && !manual));
            if (!groups.TryGetValue(node.Name, out var state))
                return node with { IsNestedGroup = false, VisibleName = "", Detail = "", IsSelected = selected };
            var leaf = Dordator.Client.UI.NodeGroupPresentation.SelectedLeaf(state, grouping.Groups, null);
            // A nested group shows the latency of its resolved leaf row, or none when that row is
            // absent.
            var selectedNode = leaf.HasValue ? members.GetValueOrDefault((leaf.Value.Group, leaf.Value.Name)) : null;
            // Non-selector groups show the leaf as "→ name" when connected, "→|name" otherwise, or
            // "-" with no leaf.
            string detail = Dordator.Client.UI.NodeGroupPresentation.Normalize(state.Kind) != SchemaText.Selector ? (leaf is null ? "-" : (phase == Dordator.Client.UI.ConnectionPhase.Connected ? "→ " : "→|") + leaf.Value.Name) : "";
            return node with { IsNestedGroup = true, VisibleName = Dordator.Client.UI.NodeGroupPresentation.DisplayName(state), Detail = detail, IsSelected = selected, DelayMs = selectedNode?.DelayMs, RawDelayMs = selectedNode?.RawDelayMs, DelayDivisor = selectedNode?.DelayDivisor ?? 1d, IsLatencyStale = selectedNode?.IsLatencyStale ?? false, IsTesting = selectedNode?.IsTesting ?? false };
        }).ToList();
    }
    /// <summary>只把运行时策略转换成组快照需要的目标名称；subrule 没有本地激活目标。</summary>
    private static string? RuleTarget(string rule)
    {
        // Fields are trimmed, so spaces around commas do not affect matching.
        string[] parts = rule.Split(',', StringSplitOptions.TrimEntries);
        if (parts[0].Equals(SchemaText.SubRule, StringComparison.OrdinalIgnoreCase)) return null;
        int index = CustomRoutingRules.TargetIndex(parts);
        // Index 0 is the rule kind, so only a later, in-range, non-empty field counts as a target.
        return index > 0 && index < parts.Length && parts[index].Length > 0 ? parts[index] : null;
    }
    /// <summary>
    /// Wrong types give "", false or an empty sequence in these helpers, so malformed JSON never
    /// throws here.
    /// </summary>
    private static string Text(JsonObject value, string key) => value[key] is JsonValue text && text.TryGetValue<string>(out string? parsed) ? parsed : "";
    private static bool Flag(JsonObject value, string key) => value[key] is JsonValue flag && flag.TryGetValue(out bool parsed) && parsed;
    private static IEnumerable<JsonObject> Objects(JsonNode? value) => value is JsonArray array ? array.OfType<JsonObject>() : [];
    private static IEnumerable<string> Strings(JsonNode? value) => value is JsonArray array ? array.OfType<JsonValue>().Select(x => x.TryGetValue(out string? text) ? text : null).OfType<string>() : [];
}

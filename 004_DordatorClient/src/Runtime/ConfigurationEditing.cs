/*
 * Static helpers that edit a proxy configuration held as a JSON tree: validating a single node,
 * adding, renaming or deleting nodes, chaining one node through another, and writing DNS settings.
 * SaveNode, DeleteNode and ApplyChains each deep-clone their input, change only the clone and hand
 * it back after ValidateGraph finds no detour loop, so a thrown error leaves the caller's tree as
 * it was. RenameReferences keeps tags consistent across groups, detours, route and dns sections,
 * and string rules. ApplyChains swaps an entry node for an exit node that detours through a hidden
 * copy of the entry, then uses HideHelpers to keep those copies out of groups.
 */
namespace Dordator.Client.Runtime;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dordator.Client.UI;
using Dordator.Client.Localization;
using Dordator.Shared;

internal static class ConfigurationEditing
{
    /// <summary>
    /// Tags that ParseNode refuses as node names; matching ignores case, so "direct" is refused as
    /// well. Helper names generated in ApplyChains are also kept out of this set.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase) { "DIRECT", "REJECT", "BLACK", "geosite-cn", "自动切换", "Final" };
    /// <summary>
    /// Builds a fingerprint from a SHA-256 over the JSON of the listed profile fields, so a change
    /// to any of them changes the result, while other profile fields do not.
    /// </summary>
    public static string Revision(StoredProfile profile)
    {
        string revision = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { profile.Id, profile.Name, profile.Content, profile.SourceUrl, profile.IsManaged, profile.AccountScope, profile.Chains, profile.ProfileTransform, profile.SubscriptionDownload })));
        // File resources are folded into a second hash only when the list is non-empty, so a null
        // or empty list yields the first-level hash unchanged.
        return profile.FileResources is { Count: > 0 } resources
            ? Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { embedded = revision, files = resources })))
            : revision;
    }

    /// <summary>
    /// Turns one node's JSON text into a checked object with a trimmed tag and an integer port, or
    /// throws InvalidDataException with a localized message.
    /// </summary>
    public static JsonObject ParseNode(string json)
    {
        // The size limit is 2040 × 1024 = 2,088,960 UTF-8 bytes, checked before any parsing work.
        if (Encoding.UTF8.GetByteCount(json) > 2040 * 1024) throw new InvalidDataException(L.T("节点配置过大"));
        // A literal null, an array or a scalar all end at the second throw, because none of them
        // casts to JsonObject.
        JsonObject node = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 35 }) as JsonObject ?? throw new InvalidDataException(L.T("必须是 JSON 对象"));
        // A field counts as missing when Text returns empty or only whitespace.
        void RequireText(params string[] fields) { if (fields.Any(field => string.IsNullOrWhiteSpace(Text(node, field)))) throw new InvalidDataException(L.T("节点名称、类型及必要连接字段不能为空")); }
        string name = Text(node, "tag").Trim();
        if (name.Length == 0 || name.Length > 512 || name.Any(char.IsControl) || Reserved.Contains(name)) throw new InvalidDataException(L.T("节点名称无效"));
        // The trimmed name is written back, so a tag of "  A " is stored as "A".
        node["tag"] = name;
        string type = Text(node, "type").ToLowerInvariant();
        if (type.Length == 0) throw new InvalidDataException(L.T("节点类型不能为空"));
        // Types outside this list must carry a server and a port in 1..65535. The port is parsed
        // from its text, so both 443 and "443" pass and are stored back as the number 443.
        if (type is not ("direct" or "selector" or "block" or "warp" or "dns" or "custom" or "reject"))
        {
            if (string.IsNullOrWhiteSpace(Text(node, "server"))) throw new InvalidDataException(L.T("自定义代理节点缺少服务器地址"));
            if (int.TryParse(node["server_port"]?.ToString(), out int port) is false || port is < 1 or > 65535) throw new InvalidDataException(L.T("服务器端口必须为 1 到 65535 的整数"));
            node["server_port"] = port;
        }
        switch (type)
        {
            case "vless": RequireText("server", "user"); break;
            case "vmess" or "socks": RequireText("server"); break;
            case "trojan" or "anytls" or "hysteria2": RequireText("user"); break;
            case "ssh" when Text(node, "server").Length == 0: RequireText("server", "user"); break;
            case "wireguard": RequireText("server", "user", "local_address", "private_key"); break;
            case "shadowsocksr": RequireText("private_key"); break;
        }
        // The node is wrapped as the only member of an outbounds array for the core policy check.
        // A clone is wrapped because a JsonNode can have only one parent; the returned node must
        // stay free to be inserted elsewhere.
        var rejected = new JsonObject { ["outbounds"] = new JsonArray(node.DeepClone()) };
        CoreConfigurationPolicy.Validate(rejected.ToJsonString());
        return node;
    }

    /// <summary>
    /// With an empty previousName this adds a node; otherwise it replaces the node currently tagged
    /// previousName and carries a tag change through every reference.
    /// </summary>
    public static JsonObject SaveNode(JsonObject original, string? previousName, string json)
    {
        JsonObject root = (JsonObject)original.DeepClone();
        JsonObject node = ParseNode(json);
        string name = Text(node, "tag");
        // A missing outbounds key is created, but one that exists and is not an array is refused.
        root["outbounds"] ??= new JsonArray();
        var outbounds = root["outbounds"] as JsonArray ?? throw new InvalidDataException(L.T("代理配置无效"));
        int index = string.IsNullOrEmpty(previousName) ? -1 : outbounds.ToList().FindIndex(x => x is JsonObject o && Text(o, "tag") == previousName);
        // The old tag no longer being present means the tree changed after the editor opened.
        if (!string.IsNullOrEmpty(previousName) && index < 0) throw new InvalidDataException(L.T("编辑期间节点已更改，请重新打开编辑器"));
        // The node's own slot is skipped, so re-saving a node under its current name is allowed,
        // while a tag already used by another outbound or by a group is refused.
        if (outbounds.Where((_, i) => i != index).OfType<JsonObject>().Any(o => Text(o, "tag") == name) ||
            Objects(root["endpoints"]).Any(o => Text(o, "tag") == name)) throw new InvalidDataException(L.T("节点名称已存在"));
        if (index >= 0) outbounds[index] = node;
        else
        {
            outbounds.Add(node);
            // A new node joins each group tagged "自动切换" just before that group's last member: with
            // three members it is inserted at index 2; an empty list gets it at index 0.
            foreach (JsonObject group in Objects(root["endpoints"]).Where(g => Text(g, "tag") == "自动切换"))
                if (group["outbounds"] is JsonArray members) members.Insert(Math.Max(0, members.Count - 1), name);
        }
        // References are only rewritten for an edited node whose tag changed; a new node has
        // nothing pointing at it yet.
        if (index >= 0 && previousName != name) RenameReferences(root, previousName!, name);
        ValidateGraph(root);
        return root;
    }

    /// <summary>
    /// Projects each object in outbounds into an editor item, using the tag as both identifier and
    /// label and the compact JSON as the text to edit. Entries that are not objects are skipped.
    /// </summary>
    internal static EditableNodeItem[] EditableNodes(JsonObject root) => Objects(root["outbounds"]).Select(node =>
    {
        string tag = Text(node, "tag");
        return new EditableNodeItem(tag, tag, Text(node, "type"), node.ToJsonString());
    }).ToArray();

    /// <summary>
    /// Removes the first outbound with the given tag, after confirming no group would be left empty
    /// and nothing outside group membership still names it.
    /// </summary>
    public static JsonObject DeleteNode(JsonObject original, string name)
    {
        JsonObject root = (JsonObject)original.DeepClone();
        if (root["outbounds"] is not JsonArray outbounds) throw new InvalidDataException(L.T("代理配置无效"));
        JsonObject node = outbounds.OfType<JsonObject>().FirstOrDefault(o => Text(o, "tag") == name) ?? throw new InvalidDataException(L.T("节点不存在"));
        outbounds.Remove(node);
        var incomplete = new List<string>();
        if (root["endpoints"] is JsonArray groups)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i] is not JsonObject group || group["outbounds"] is not JsonArray members) continue;
                int previous = members.Count;
                for (int j = members.Count - 1; j >= 0; j--) if (members[j] is JsonValue value && value.TryGetValue<string>(out string? member) && member == name) members.RemoveAt(j);
                // A group is reported only if this deletion emptied it and it has no provider list
                // and neither include flag, since such a group would have no candidates at all.
                // Unnamed groups are labelled by 1-based position.
                if (members.Count != previous && members.Count == 0 && group["providers"] is not JsonArray { Count: > 0 } && Flag(group, "include_all") is false && Flag(group, "include_all_providers") is false) incomplete.Add(group["tag"]?.GetValue<string>() ?? $"第{i + 1}");
            }
        }
        if (incomplete.Count > 0) throw new InvalidDataException(L.F("删除后以下组将没有候选节点：{0}。请先启用“引用所有节点”或添加其他候选项。", string.Join("、", incomplete)));
        // Dry run: renaming the deleted tag to "DIRECT" on a copy changes something only if a
        // detour, inbound, route, rule or DNS entry still names it. Group members were already
        // removed above, so they don't trigger this.
        JsonObject previewRoot = (JsonObject)root.DeepClone();
        RenameReferences(previewRoot, name, "DIRECT", true);
        if (!JsonNode.DeepEquals(root, previewRoot)) throw new InvalidDataException(L.T("节点仍被路由或 DNS 引用，请先调整这些规则"));
        ValidateGraph(root);
        return root;
    }

    /// <summary>
    /// Replaces every exact occurrence of the tag from with to. It covers group member lists
    /// (optional), outbound detours, inbound and group outbound fields, the object entries of route
    /// and dns, comma-separated rule strings, and DNS address fragments.
    /// </summary>
    internal static void RenameReferences(JsonObject root, string from, string to, bool includeGroupMembers = true)
    {
        if (includeGroupMembers)
        foreach (JsonObject group in Objects(root["endpoints"])) if (group["outbounds"] is JsonArray members) for (int i = 0; i < members.Count; i++) if (members[i]?.ToString() == from) members[i] = to;
        // Only a value whose text equals from exactly is replaced; partial matches are left alone.
        void Ref(JsonObject obj, string key) { if (obj[key]?.ToString() == from) obj[key] = to; }
        foreach ((string section, string key) in new[] { ("outbounds", "detour"), ("inbounds", "outbound"), ("endpoints", "outbound") })
            foreach (JsonObject obj in Objects(root[section])) Ref(obj, key);
        // Each object-valued property of route and dns is treated as a rule carrying outbound or
        // detour fields; a route rule may also list options with their own detour.
        foreach (string section in new[] { "route", "dns" })
            if (root[section] is JsonObject obj)
                foreach (JsonObject rule in obj.Select(x => x.Value).OfType<JsonObject>())
                {
                    Ref(rule, "outbound");
                    Ref(rule, "detour");
                    if (rule["action"] is JsonObject action) Ref(action, "detour");
                    if (section == "route") foreach (JsonObject option in Objects(rule["outbounds"])) Ref(option, "detour");
                }
        // Rewrites comma-separated rule strings in place. The field to change is the one
        // CustomRoutingRules.TargetIndex picks, and only if it equals from after trimming. Rules
        // starting with "logical" are never touched.
        void Rewrite(JsonNode? value, string location)
        {
            if (value is not JsonArray rules) return;
            for (int i = 0; i < rules.Count; i++)
            {
                if (rules[i] is not JsonValue rawValue || rawValue.TryGetValue(out string? text) is false) continue;
                string[] fields = text.Split(',');
                int index = fields[0].Trim().Equals("logical", StringComparison.OrdinalIgnoreCase) ? -1 : CustomRoutingRules.TargetIndex(fields);
                if (index < 0 || index >= fields.Length || fields[index].Trim() != from) continue;
                // A replacement containing a comma would split into extra fields when the rule is
                // read back, so it is refused.
                if (to.Contains(',')) throw new InvalidDataException(L.F("{0} 项 {1} 是逻辑规则，没有单个出站字段可以直接替换。", location, i));
                // The chosen field is replaced without its surrounding spaces; other fields keep
                // their original spacing.
                fields[index] = to;
                rules[i] = string.Join(',', fields);
            }
        }
        // Returns a fresh node or null in every case, so the result can be assigned back into the
        // dns section. Arrays are rebuilt element by element, with the index added to the location
        // used in errors.
        JsonNode? RewriteAddress(JsonNode? value, string location)
        {
            if (value is JsonArray items) return new JsonArray(items.Select((item, i) => RewriteAddress(item, $"{location}[{i}]")).ToArray());
            if (value is not JsonValue raw || raw.TryGetValue(out string? text) is false) return value?.DeepClone();
            int hash = text.IndexOf('#');
            if (hash < 0) return value.DeepClone();
            string[] parts = Uri.UnescapeDataString(text[(hash + 1)..]).Split('&');
            int target = Array.FindLastIndex(parts, x => !x.Contains('='));
            if (target < 0 || parts[target] != from) return value.DeepClone();
            // '&' or '=' in the new name would change how the fragment splits, so the name would
            // no longer be found as the outbound part.
            if (to.IndexOfAny(['&', '=']) >= 0) throw new InvalidDataException(L.F("{0} 中的出站名称不能包含 & 或 =", location));
            parts[target] = to;
            // Each part is escaped again, with "%2F" turned back into "/" so slashes stay
            // readable.
            return JsonValue.Create(text[..(hash + 1)] + string.Join('&', parts.Select(x => Uri.EscapeDataString(x).Replace("%2F", "/", StringComparison.Ordinal))));
        }
        Rewrite(root["rules"], "rules");
        // An endpoints object, rather than an array of groups, is read as a map whose values are
        // rule-string arrays.
        if (root["endpoints"] is JsonObject providers) foreach (var provider in providers) Rewrite(provider.Value, "endpoints");
        if (root["dns"] is not JsonObject dns) return;
        foreach (string key in new[] { "servers", "final", "fallback", "bootstrap", "direct_servers" })
            if (dns.ContainsKey(key)) dns[key] = RewriteAddress(dns[key], "dns." + key);
        // The snapshot taken by ToArray allows values to be reassigned while iterating over the
        // object.
        foreach (string section in new[] { "rules", "policy" })
            if (dns[section] is JsonObject policies)
                foreach (var entry in policies.ToArray()) policies[entry.Key] = RewriteAddress(entry.Value, "dns." + section);
    }

    /// <summary>
    /// Applies chain rules in order. Each enabled rule is tried on a copy of the current tree and
    /// committed only if every check passes, so one failing rule does not undo or block the others.
    /// Returns the final tree, the helper tags created, the target ids that were chained, and each
    /// rule with a status.
    /// </summary>
    public static ChainResult ApplyChains(JsonObject original, IReadOnlyList<ProfileChainItem> rules, bool strict = false, IReadOnlyList<NodeInventoryTarget>? editorInventory = null)
    {
        JsonObject root = (JsonObject)original.DeepClone();
        var helpers = new HashSet<string>(StringComparer.Ordinal);
        var usedTargets = new HashSet<string>(StringComparer.Ordinal);
        var activeEntries = new HashSet<ChainExitChoice>();
        var result = new List<ProfileChainItem>();
        // Each distinct offline entry provider used by an enabled rule is materialized once,
        // before any rule runs.
        foreach (string provider in rules.Where(r => r.IsEnabled && r.EntryProvider is not null).Select(r => r.EntryProvider!).Distinct(StringComparer.Ordinal))
            if (root["route"]?[provider] is JsonObject offlineGroup) ChainNodeReferences.MaterializeEntryProvider(offlineGroup, provider, editorInventory);
        var cyclicEntries = ChainNodeReferences.CyclicEntries(rules);
        foreach (var rule in rules)
        {
            if (!rule.IsEnabled)
            {
                // Disabled rules go into the result unchanged apart from their status, so the list
                // keeps the input order.
                result.Add(rule with { Status = "已停用" });
                continue;
            }
            try
            {
                var work = (JsonObject)root.DeepClone();
                var entries = EntryNodes(work, rule) ?? throw new InvalidDataException(L.T("链头分组不存在"));
                int entryIndex = entries.ToList().FindIndex(x => x is JsonObject o && Text(o, "tag") == rule.EntryName);
                // The entry must be present exactly once in its list; a duplicate tag would make
                // the swap ambiguous.
                if (entryIndex < 0 || entries.OfType<JsonObject>().Count(n => Text(n, "tag") == rule.EntryName) != 1) throw new InvalidDataException(L.T("没有唯一的待链接节点"));
                if (activeEntries.Contains(rule.Entry)) throw new InvalidDataException(L.T("相同节点和分组添加了多条链式规则"));
                // An empty ExitNodeJson means the exit is an existing node. It is resolved against
                // the unmodified original, so changes made by earlier rules don't affect which
                // node is found.
                bool useCurrent = rule.ExitNodeJson.Length == 0;
                if (useCurrent && cyclicEntries.Contains(rule.Entry)) throw new InvalidDataException(rule.Entry == new ChainExitChoice(rule.ExitName, rule.ExitProvider) ? L.T("出口节点不能经由自己的链式规则连接自己") : L.T("添加该规则后会形成经由节点的环路"));
                if (!useCurrent && rule.ExitProvider is not null) throw new InvalidDataException(L.T("自定义出口必须在链头标签中，不能指定来源"));
                JsonObject exit = useCurrent ? ChainNodeReferences.Resolve(original, rule, editorInventory) : ParseNode(rule.ExitNodeJson);
                if (Text(exit, "tag") != rule.ExitName || string.IsNullOrWhiteSpace(rule.ExitName)) throw new InvalidDataException(L.T("出口节点已永久重命名或为空名称"));
                // An exit may already have a detour only if it points at the entry's own tag.
                if (exit["detour"]?.ToString() is { } exitDetour && exitDetour != rule.EntryName) throw new InvalidDataException(L.T("出口节点已绑定到其他网络通道"));
                var entry = (JsonObject)entries[entryIndex]!;
                ValidateTypeFilters(entry, exit, Objects(work["endpoints"]), rule.EntryProvider);
                var names = Objects(work["outbounds"]).Concat(Objects(work["endpoints"])).Select(x => Text(x, "tag")).ToHashSet(StringComparer.Ordinal);
                if (work["route"] is JsonObject sourceGroups) foreach (JsonObject group in sourceGroups.Select(x => x.Value).OfType<JsonObject>()) foreach (JsonObject member in Objects(group["outbounds"])) names.Add(Text(member, "tag"));
                // Helper tags are "_AX" plus the Base64 of the entry's name or provider target id;
                // entry "A" gives "_AXQQ==", and on a clash "_AXQQ==_2", "_AXQQ==_3" and so on.
                string baseName = $"_AX{Convert.ToBase64String(Encoding.UTF8.GetBytes(rule.EntryProvider is null ? rule.EntryName : OfflineNodeInventory.TargetId(rule.EntryProvider, rule.EntryName)))}";
                string helperName = baseName;
                for (int suffix = 2; names.Contains(helperName) || Reserved.Contains(helperName); suffix++) helperName = $"{baseName}_{suffix}";
                var helper = (JsonObject)entry.DeepClone();
                helper["tag"] = helperName;
                // The exit takes over the entry's tag and slot, so everything that referred to the
                // entry now reaches the exit, which reaches the network through the helper copy of
                // the entry.
                exit["tag"] = rule.EntryName;
                exit["detour"] = helperName;
                entries[entryIndex] = exit;
                if (work["outbounds"] is not JsonArray outbounds) work["outbounds"] = outbounds = new JsonArray();
                outbounds.Add(helper);
                // Helpers from earlier committed rules are hidden again together with the new one,
                // because work was cloned from a root that may not list them in every group.
                var activeHelpers = new HashSet<string>(helpers, StringComparer.Ordinal) { helperName };
                HideHelpers(work, original, activeHelpers);
                ValidateGraph(work, includeProviders: rule.EntryProvider is not null);
                // Commit point: the copy becomes the root only after HideHelpers and ValidateGraph
                // succeed.
                root = work;
                helpers.Add(helperName);
                activeEntries.Add(rule.Entry);
                usedTargets.Add(OfflineNodeInventory.TargetId(rule.EntryProvider, rule.EntryName));
                // The softer status is used only when an editor inventory was passed and the entry
                // or exit provider is an offline group in the original.
                bool attention = editorInventory is not null && (Used(rule.EntryProvider) || Used(rule.ExitProvider));
                bool Used(string? provider) => provider is not null && original["route"]?[provider]?["type"]?.ToString() == "offline";
                result.Add(rule with { Status = attention ? L.T("状态：已应用（下一次保存或刷新时重新选择）") : "状态：已应用" });
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException or ArgumentException or RegexMatchTimeoutException)
            {
                // In strict mode the first failing rule aborts the whole call instead of being
                // skipped.
                if (strict) throw new InvalidDataException(L.F("配置中的链式规则无效：{0}", ex.Message), ex);
                // For a rule that used an existing exit or a provider entry, the entry node in the
                // committed root is replaced by an empty selector with the same tag, so references
                // to it stay valid. An entry already chained by an earlier rule is left as it is.
                if (rule.ExitNodeJson.Length == 0 || rule.EntryProvider is not null)
                    if (activeEntries.Contains(rule.Entry) is false && EntryNodes(root, rule) is { } candidates)
                        for (int index = 0; index < candidates.Count; index++)
                            if (candidates[index] is JsonObject node && Text(node, "tag") == rule.EntryName)
                                candidates[index] = new JsonObject { ["tag"] = rule.EntryName, ["type"] = "selector" };
                // JSON syntax errors get a fixed message instead of the parser's text.
                result.Add(rule with { Status = "已跳过：" + (ex is JsonException ? "配置 JSON 格式不正确" : ex.Message) });
            }
        }
        return new(root, helpers, usedTargets, result);
    }

    /// <summary>
    /// Lists target ids of nodes whose detour is one of the given helpers: top-level outbounds get
    /// a null provider, and nodes inside each route group are keyed by that group's name.
    /// </summary>
    internal static HashSet<string> ChainedTargetIds(JsonObject runtime, IReadOnlySet<string> helpers)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        void Scan(JsonNode? nodes, string? provider)
        {
            foreach (JsonObject node in Objects(nodes))
                if (helpers.Contains(Text(node, "detour"))) ids.Add(OfflineNodeInventory.TargetId(provider, Text(node, "tag")));
        }
        Scan(runtime["outbounds"], null);
        var groups = runtime["route"] as JsonObject ?? new();
        foreach (var group in groups) Scan(group.Value?["outbounds"], group.Key);
        return ids;
    }

    /// <summary>
    /// Top-level outbounds for a rule without a provider; otherwise that provider's outbounds under
    /// route. Null if the list is missing.
    /// </summary>
    private static JsonArray? EntryNodes(JsonObject root, ProfileChainItem rule) => rule.EntryProvider is null
        ? root["outbounds"] as JsonArray
        : root["route"]?[rule.EntryProvider]?["outbounds"] as JsonArray;

    /// <summary>
    /// Keeps helper copies out of every group. They are removed from explicit member lists, and
    /// include-all groups get an anchored exclusion pattern. A "Final" group is added if none
    /// exists.
    /// </summary>
    private static void HideHelpers(JsonObject root, JsonObject original, HashSet<string> helpers)
    {
        root["endpoints"] ??= new JsonArray();
        var rules = (JsonArray)root["endpoints"]!;
        // A single anchored alternation of the escaped helper tags, so only whole tags are
        // excluded and never names that merely contain one.
        string suffix = "^(?:" + string.Join('|', helpers.Select(Regex.Escape)) + ")$";
        foreach (var rule in Objects(rules))
        {
            if (rule["outbounds"] is JsonArray options) foreach (JsonNode? option in options.ToArray()) if (helpers.Contains(option?.ToString() ?? string.Empty)) options.Remove(option);
            if (Flag(rule, "include_all") || Flag(rule, "include_all_providers"))
            {
                string value = Text(rule, "filter_not_regex");
                // Patterns are joined with a backtick because Excluded splits filter_not_regex on
                // that character and checks each piece separately.
                rule["filter_not_regex"] = value.Length == 0 ? suffix : value + "`" + suffix;
            }
        }
        if (Objects(rules).Any(x => Text(x, "tag") == "Final")) return;
        // The new "Final" group lists DIRECT, REJECT and every tag from the original outbounds and
        // endpoints; helpers are not in the original, so they never appear here.
        rules.Add(new JsonObject { ["tag"] = "Final", ["type"] = "route", ["outbounds"] = Strings(["DIRECT", "REJECT", .. Objects(original["outbounds"]).Select(x => Text(x, "tag")), .. Objects(original["endpoints"]).Select(x => Text(x, "tag"))]) });
    }

    /// <summary>
    /// Refuses a chain when swapping the entry for the exit would move the node into or out of a
    /// group's type_filter. Only groups that actually contain the entry, explicitly or through
    /// include flags and filters, and do not exclude it are considered.
    /// </summary>
    private static void ValidateTypeFilters(JsonObject entry, JsonObject exit, IEnumerable<JsonObject> groups, string? provider)
    {
        // Maps node types to the names used in type_filter; "tuic" becomes "TUIC", and unmapped
        // types pass through unchanged.
        string CoreType(string type) => type.ToLowerInvariant() switch { "vless" => "VLESS+Reality", "wireguard" => "WARP_IPv6", "tuic" => "TUIC", "hysteria" => "hysteria2", var value => value };
        string name = Text(entry, "tag");
        foreach (var group in groups)
        {
            // Example: with type_filter "TUIC|hysteria2", a "tuic" entry is in the set and a
            // "vless" exit ("VLESS+Reality") is not. If the group contains the entry, this throws.
            // An empty filter gives the set {""}, which named types do not match.
            HashSet<string> kernels = Text(group, "type_filter").Split('|').ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (kernels.Contains(CoreType(Text(entry, "type"))) != kernels.Contains(CoreType(Text(exit, "type"))) && (provider is not null
                ? (Flag(group, "include_all") || Flag(group, "include_all_providers") || group["providers"] is JsonArray providers && providers.Any(n => n?.ToString() == provider)) && Match(name, Text(group, "filter"))
                : group["outbounds"] is JsonArray members && members.Any(n => n?.ToString() == name) || (Flag(group, "include_all") || Flag(group, "include_all_providers")) && Match(name, Text(group, "filter"))) && !Excluded(name, group))
                throw new InvalidDataException(L.T("对端链式节点会改变自动切换组的内核分类"));
        }
    }

    /// <summary>
    /// Builds a directed graph of detours and group memberships and fails if any loop exists.
    /// Provider nodes are added only when includeProviders is set, keyed by tag plus provider.
    /// </summary>
    private static void ValidateGraph(JsonObject root, bool includeProviders = false)
    {
        var outbounds = Objects(root["outbounds"]).ToArray();
        var groups = Objects(root["endpoints"]).ToArray();
        var graph = new Dictionary<ChainExitChoice, List<ChainExitChoice>>();
        var providers = includeProviders ? root["route"] as JsonObject : null;
        foreach (var outbound in outbounds)
            if (Text(outbound, "detour") is { Length: > 0 } detour) graph[new(Text(outbound, "tag"))] = [new(detour)];
        if (providers is not null)
            foreach (var provider in providers)
                foreach (JsonObject node in Objects(provider.Value?["outbounds"]))
                    if (Text(node, "detour") is { Length: > 0 } detour) graph[new(Text(node, "tag"), provider.Key)] = [new(detour)];
        foreach (var group in groups)
        {
            var edges = group["outbounds"] is JsonArray members ? members.Select(x => new ChainExitChoice(x?.ToString() ?? string.Empty)).ToList() : [];
            // Groups with an include flag also point at every top-level outbound that passes the
            // group filter and is not excluded.
            if (Flag(group, "include_all") || Flag(group, "include_all_providers"))
                edges.AddRange(outbounds.Select(x => Text(x, "tag")).Where(name => Match(name, Text(group, "filter")) && !Excluded(name, group)).Select(name => new ChainExitChoice(name)));
            if (providers is not null)
                foreach (var provider in providers)
                {
                    // A provider's nodes count only for groups with an include flag or a providers
                    // list naming it.
                    if (!(Flag(group, "include_all") || Flag(group, "include_all_providers")) && (group["providers"] is not JsonArray providerTargets || !providerTargets.Any(n => n?.ToString() == provider.Key))) continue;
                    edges.AddRange(Objects(provider.Value?["outbounds"]).Select(x => Text(x, "tag")).Where(name => Match(name, Text(group, "filter")) && !Excluded(name, group)).Select(name => new ChainExitChoice(name, provider.Key)));
                }
            graph[new(Text(group, "tag"))] = edges;
        }
        // state holds the nodes on the current path; finished holds nodes fully explored, which
        // are never searched again.
        var state = new HashSet<ChainExitChoice>();
        var finished = new HashSet<ChainExitChoice>();
        foreach (var node in graph.Keys)
        {
            if (finished.Contains(node)) continue;
            var stack = new Stack<(ChainExitChoice Name, bool Exit)>();
            // Iterative depth-first search. An exit marker is pushed before a node's edges so the
            // node leaves the path after all its children. Example: A detours to B and B to A; A
            // enters, then B, then A is met again while still in state, so it throws.
            stack.Push((node, false));
            while (stack.TryPop(out var item))
            {
                if (item.Exit)
                {
                    state.Remove(item.Name);
                    finished.Add(item.Name);
                    continue;
                }
                if (finished.Contains(item.Name)) continue;
                if (!state.Add(item.Name)) throw new InvalidDataException(L.T("添加该规则后会形成经由节点的环路"));
                stack.Push((item.Name, true));
                if (graph.TryGetValue(item.Name, out var edges))
                    for (int i = edges.Count - 1; i >= 0; i--) stack.Push((edges[i], false));
            }
        }
    }

    /// <summary>
    /// Succeeds if any backtick-separated part matches. An empty part matches everything, so an
    /// empty filter accepts all names. Each match times out after 250 ms with
    /// RegexMatchTimeoutException, which ApplyChains catches.
    /// </summary>
    private static bool Match(string value, string pattern) => pattern.Split('`').Any(part => part.Length == 0 || Regex.IsMatch(value, part, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)));
    /// <summary>
    /// Empty pieces are dropped, so an empty filter_not_regex excludes nothing.
    /// </summary>
    private static bool Excluded(string name, JsonObject group) => Text(group, "filter_not_regex").Split('`', StringSplitOptions.RemoveEmptyEntries).Any(x => Match(name, x));
    /// <summary>
    /// Writes the client's DNS settings into a configuration. For a profile the user owns, the
    /// advanced DNS text is merged over the profile's dns section key by key; enabled custom servers
    /// then replace the nameservers and set the chosen mode. Invalid server lines are refused.
    /// </summary>
    internal static void ApplyDns(JsonObject root, ClientSettings settings, bool managed)
    {
        // The advanced DNS text is merged only for profiles that are not managed. Values are
        // deep-cloned so they can be attached to this tree.
        if (!managed && !string.IsNullOrWhiteSpace(settings.Dns))
        {
            var dns = DnsSection(root);
            foreach (var (key, value) in ProfileRepository.Parse(settings.Dns)) dns[key] = value?.DeepClone();
        }
        // With DNS disabled, the nameserver text is not validated at all.
        if (!settings.DnsEnabled) return;
        if (DnsAddressValidation.BasicIssue(settings.DnsNameservers) is { } issue) throw new InvalidDataException(issue);
        if (!settings.UsesCustomDnsServers) return;
        var section = DnsSection(root);
        section["enable"] = true;
        // An empty mode leaves any existing enhanced-mode value in place.
        if (settings.DnsMode.Length > 0) section["enhanced-mode"] = settings.DnsMode;
        section["nameserver"] = new JsonArray(DnsAddressValidation.Lines(settings.DnsNameservers)
            .Select(line => (JsonNode?)JsonValue.Create(DnsAddressValidation.RuntimeAddress(line))).ToArray());
    }

    /// <summary>
    /// Creates an empty dns object when the key is missing or null; any other non-object value is
    /// refused.
    /// </summary>
    private static JsonObject DnsSection(JsonObject root)
    {
        if (root["dns"] is null) root["dns"] = new JsonObject();
        return root["dns"] as JsonObject ?? throw new InvalidDataException(L.T("profiles.dnsInvalid"));
    }

    /// <summary>
    /// The TUN section and its enable key, as the service reads them: a start is sent with
    /// TUN deferred when the prepared configuration enables TUN.
    /// </summary>
    internal const string UnifiedDelayField = CoreConfigurationSchema.TunKey;
    internal const string UnifiedDelayEnabledField = CoreConfigurationSchema.EnabledKey;

    /// <summary>
    /// A non-array, including null, yields no items, and array entries that are not objects are
    /// skipped.
    /// </summary>
    internal static IEnumerable<JsonObject> Objects(JsonNode? node) => node is JsonArray array ? array.OfType<JsonObject>() : [];
    /// <summary>
    /// Missing or null keys give an empty string; a value that is not a JSON string makes GetValue
    /// throw InvalidOperationException.
    /// </summary>
    internal static string Text(JsonObject obj, string key) => obj[key]?.GetValue<string>() ?? string.Empty;
    /// <summary>
    /// True counts, as does a nonzero integer such as 1. The string "1" or a fraction such as 1.5
    /// counts as false.
    /// </summary>
    private static bool Flag(JsonObject obj, string key) { JsonNode? value = obj[key]; return value?.GetValueKind() == JsonValueKind.True || value?.GetValueKind() == JsonValueKind.Number && long.TryParse(value.ToJsonString(), CultureInfo.InvariantCulture, out long number) && number != 0; }
    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
    /// <summary>
    /// Lowercases addresses unless they start with "[" or a lowercase "fd"; "Example.COM" becomes
    /// "example.com", while "[FE80::1]" stays as written.
    /// </summary>
    internal static string NormalizeAddress(string value) => value.StartsWith("[", StringComparison.Ordinal) || value.StartsWith("fd", StringComparison.Ordinal) ? value : value.ToLowerInvariant();
    internal static bool NonEmptyValue(JsonNode? value) => value is JsonArray array ? array.Count > 0 : value is JsonValue raw && raw.TryGetValue(out string? text) && !string.IsNullOrWhiteSpace(text);
    /// <summary>
    /// ActiveEntries is filled from the target ids of chained entries, not from the rules' entry
    /// choices.
    /// </summary>
    internal sealed record ChainResult(JsonObject Configuration, HashSet<string> Helpers, HashSet<string> ActiveEntries, IReadOnlyList<ProfileChainItem> Rules);
}

/*
 * Parses, edits and serializes a line-based list of custom routing rules, and merges those rules,
 * a JSON/YAML template, top-level config overrides and custom proxy groups into a JSON
 * configuration tree. Read and Write convert between text and Rule records, and Make builds and
 * checks one new rule. ApplyTemplateAndGroups and ApplyRules each deep-clone their input, so the
 * caller's tree is never changed, and both cap the result at 16 MiB. ValidateGraph rejects
 * duplicate or unknown names and cycles between groups. The parse delegate turns template,
 * override and group text into JSON objects, and small helpers read the tree without changing it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

internal static class CustomRoutingRules
{
    /// <summary>
    /// One rule line plus its enabled flag. Read gives plain '#' lines IsEnabled false, but Write
    /// emits any comment as its raw text whatever the flag.
    /// </summary>
    internal sealed record Rule(string Text, bool IsEnabled = true)
    {
        /// <summary>
        /// This looks at Text after the disabled prefix has been removed, so a disabled rule counts
        /// as a comment only if its inner text starts with '#'.
        /// </summary>
        public bool IsComment => Text.StartsWith('#');
        // The fields of a "TYPE,VALUE,POLICY" rule, as the routing rules editor names them.
        public string Type => Field(0);
        public string Value => Field(1);
        public string Policy => Field(2);
        /// <summary>
        /// Splits on every comma and trims, so "DOMAIN-SUFFIX, a.com ,P" gives Value "a.com". An
        /// index past the last field gives an empty string.
        /// </summary>
        private string Field(int index) => Text.Split(',') is var fields && index < fields.Length ? fields[index].Trim() : "";
        public override string ToString() => Text;
    }
    /// <summary>
    /// Write puts this in front of disabled non-comment rules, and Read removes it and sets
    /// IsEnabled false. Because it starts with '#', the line also reads as a comment.
    /// </summary>
    const string DisabledPrefix = "# relaydesk-disabled: ";
    /// <summary>
    /// 2,040 × 1,024 = 2,088,960 bytes, counted in UTF-8 by CheckSize.
    /// </summary>
    const int MaximumBytes = 2_040 * 1_024;
    /// <summary>
    /// Built-in targets that are accepted as rule targets and group members even though no proxy or
    /// group defines them.
    /// </summary>
    static readonly HashSet<string> Reserved = new(StringComparer.Ordinal) { "DIRECT", "MATCH", "REJECT", "REJECT-DROP", "PASS", "COMPATIBLE" };
    /// <summary>
    /// Top-level keys that templates, overrides and subscription overlays may not set. Keys are
    /// compared after '_' becomes '-' and lowercasing, so "Mixed_Port" matches "mixed-port".
    /// </summary>
    static readonly HashSet<string> WindowsSettings = new(StringComparer.Ordinal)
    {
        "tun", "auto-route", "ipv6", "dns", "dns-nameserver",
        "dns-nameserver-policy", "enhanced-mode", "strict-route", "mtu", "port",
        "mixed-port", "http-port", "socks-port", "tproxy-port", "allow-lan", "bind-address",
        "custom-rules", "template-include-direct", "config-override"
    };

    /// <summary>
    /// The size check comes first, and a null source throws there. Lines split on LF or CRLF, are
    /// trimmed, and blank lines are dropped. Prefixed lines become disabled rules with the prefix
    /// removed, other '#' lines become comments with IsEnabled false, and the rest are enabled.
    /// </summary>
    internal static IReadOnlyList<Rule> Read(string source)
    {
        CheckSize(source);
        return [.. Regex.Split(source, "\r?\n").Select(x => x.Trim()).Where(x => x.Length != 0)
            .Select(x => x.StartsWith(DisabledPrefix, StringComparison.Ordinal)
                ? new Rule(x[DisabledPrefix.Length..], false) : new Rule(x, !x.StartsWith('#')))];
    }

    /// <summary>
    /// Lines are joined with LF only, so CRLF input comes back with LF, and blank lines dropped by
    /// Read do not return. The size is checked after joining, so an oversized list throws instead
    /// of returning text.
    /// </summary>
    internal static string Write(IEnumerable<Rule> rules)
    {
        var output = string.Join('\n', rules.Select(x => x.IsComment ? x.Text : (x.IsEnabled ? "" : DisabledPrefix) + x.Text));
        CheckSize(output);
        return output;
    }

    /// <summary>
    /// Value is trimmed, but action and type are not. Commas and control or U+2028/U+2029
    /// characters are rejected because they would split the output line into extra fields or rules.
    /// </summary>
    internal static Rule Make(string type, string value, string action)
    {
        value = value.Trim();
        if (string.IsNullOrWhiteSpace(action) || action.Contains(',') || action.Any(c => char.IsControl(c) || c is '\u2028' or '\u2029'))
        {
            throw new InvalidDataException(Client.Localization.L.T("自定义规则动作不能包含逗号、换行或控制字符"));
        }
        if (value.Length is 0 || value.Contains(',')
            || value.Any(c => char.IsControl(c) || c is '\u2028' or '\u2029'))
        {
            throw new InvalidDataException(Client.Localization.L.T("文本和动作不能为空且不能包含逗号/换行"));
        }
        if (type is "DOMAIN" or "DOMAIN-SUFFIX" or "DOMAIN-KEYWORD")
        {
            if (value.Contains("://", StringComparison.Ordinal) || value.Contains('/') || value.Any(char.IsWhiteSpace)) throw new InvalidDataException(Client.Localization.L.T("域名规则不能包含协议、路径或空白"));
        }
        else if (type is "IP-CIDR" or "IP-CIDR6")
        {
            if (!value.Contains('/')) throw new InvalidDataException(Client.Localization.L.T("IP 段必须使用 CIDR 格式"));
        }
        else if (type is not ("DST-PORT" or "PROCESS-NAME")) throw new InvalidDataException(Client.Localization.L.T("直链和模式规则不添加什么"));
        return new($"{type},{value},{action}");
    }

    /// <summary>
    /// Compares only the five settings this class uses: four strings by ordinal == and one bool.
    /// </summary>
    internal static bool SameSettings(ClientSettings a, ClientSettings b)
        => a.CustomRules == b.CustomRules && a.CustomProxyGroups == b.CustomProxyGroups
            && a.TemplateContent == b.TemplateContent && a.TemplateIncludeDirect == b.TemplateIncludeDirect
            && a.ConfigOverride == b.ConfigOverride;

    /// <summary>
    /// Checks only top-level keys, and nested values are not inspected.
    /// </summary>
    internal static void CheckSubscriptionOverlayKeys(System.Text.Json.Nodes.JsonObject overlay)
    {
        if (overlay.Any(x => WindowsSettings.Contains(x.Key.Replace('_', '-').ToLowerInvariant())))
        {
            throw new InvalidDataException(Client.Localization.L.T("订阅不能覆盖当前客户端设置"));
        }
    }

    /// <summary>
    /// With managed set, the template and override are neither size-checked nor applied, and only
    /// custom proxy groups take effect.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject ApplyTemplateAndGroups(
        System.Text.Json.Nodes.JsonObject source, ClientSettings settings, bool managed,
        Func<string, System.Text.Json.Nodes.JsonObject> parse)
    {
        var output = (System.Text.Json.Nodes.JsonObject)source.DeepClone();
        CheckSize(settings.CustomRules);
        CheckSize(settings.CustomProxyGroups);
        if (!managed)
        {
            CheckSize(settings.TemplateContent);
            CheckSize(settings.ConfigOverride);
        }
        // The clone comes back unvalidated when there is nothing to apply. For example, managed
        // with empty groups, or unmanaged with template, override and groups all blank.
        if ((managed || string.IsNullOrWhiteSpace(settings.TemplateContent) && string.IsNullOrWhiteSpace(settings.ConfigOverride))
            && string.IsNullOrWhiteSpace(settings.CustomProxyGroups)) return output;
        if (!managed && !string.IsNullOrWhiteSpace(settings.TemplateContent))
        {
            // The output becomes a clone of the template that carries the source proxies and
            // chosen providers. Other source keys, including its rules, are not carried over.
            output = RenderTemplate(output, ParseMap(settings.TemplateContent, parse, "API JSON 模板"), settings.TemplateIncludeDirect);
        }
        if (!managed && !string.IsNullOrWhiteSpace(settings.ConfigOverride))
        {
            // Overrides run after the template, so an override key replaces the template's value.
            // Each value is deep-cloned because a JsonNode that still belongs to the parsed map
            // cannot be attached to another parent.
            foreach (var pair in ParseMap(settings.ConfigOverride, parse, "覆盖配置"))
                output[pair.Key] = pair.Value?.DeepClone();
        }
        if (!string.IsNullOrWhiteSpace(settings.CustomProxyGroups))
        {
            // Custom groups replace the whole proxy-groups array, template groups included.
            output["proxy-groups"] = ParseGroups(settings.CustomProxyGroups, parse);
        }
        ValidateGraph(output);
        // 16 × 1,024 × 1,024 = 16,777,216 bytes for the merged tree.
        CheckSize(output.ToJsonString(), 16 * 1_024 * 1_024);
        return output;
    }

    /// <summary>
    /// Text starting with '[' is read as JSON. Other text is indented two spaces under a
    /// "proxy-groups:" key and passed to parse, so "- name: A" becomes "proxy-groups:\n  - name:
    /// A". The result must be an array of objects, and it is returned as a parentless clone that
    /// can be attached to another tree.
    /// </summary>
    static System.Text.Json.Nodes.JsonArray ParseGroups(string text,
        Func<string, System.Text.Json.Nodes.JsonObject> parse)
    {
        text = text.Trim();
        System.Text.Json.Nodes.JsonNode? groups;
        try
        {
            groups = text.StartsWith('[')
                ? System.Text.Json.Nodes.JsonNode.Parse(text)
                : parse("proxy-groups:\n" + string.Join('\n', text.Split('\n').Select(x => "  " + x)))["proxy-groups"];
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            throw new InvalidDataException(Client.Localization.L.T("策略组 JSON/YAML 解析失败"), error);
        }
        if (groups is not System.Text.Json.Nodes.JsonArray array || array.Any(x => x is not System.Text.Json.Nodes.JsonObject))
        {
            throw new InvalidDataException(Client.Localization.L.T("策略组 JSON/YAML 解析失败"));
        }
        return (System.Text.Json.Nodes.JsonArray)array.DeepClone();
    }

    /// <summary>
    /// Returns null when every defined group name already exists as a proxy, group, provider
    /// payload entry or reserved word. Otherwise it returns a new array holding clones of the
    /// existing groups with the missing definitions appended, and the configuration itself is left
    /// unchanged.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonArray? AddMissingImportGroups(
        System.Text.Json.Nodes.JsonObject configuration, string definitions)
    {
        var existing = Names(configuration).ToHashSet(StringComparer.Ordinal);
        existing.UnionWith(Reserved);
        var missing = ParseGroups(definitions, ProfileRepository.Parse).OfType<System.Text.Json.Nodes.JsonObject>()
            .Where(group => !existing.Contains(Text(group, "name"))).ToArray();
        if (missing.Length == 0) return null;
        var output = configuration["proxy-groups"]?.DeepClone().AsArray() ?? [];
        foreach (var group in missing) output.Add(group.DeepClone());
        return output;
    }

    /// <summary>
    /// Checks rules only for target position. Groups are checked for names and cycles with
    /// resolveMembers false, because there are no proxies to resolve members against.
    /// </summary>
    internal static void ValidateWithoutProfile(ClientSettings settings,
        Func<string, System.Text.Json.Nodes.JsonObject> parse)
    {
        _ = ParseEnabledRules(settings.CustomRules);
        CheckSize(settings.CustomProxyGroups);
        if (!string.IsNullOrWhiteSpace(settings.CustomProxyGroups))
        {
            ValidateGraph(new System.Text.Json.Nodes.JsonObject
            {
                ["proxy-groups"] = ParseGroups(settings.CustomProxyGroups, parse)
            }, resolveMembers: false);
        }
    }

    /// <summary>
    /// Numbering counts only enabled non-comment rules, not text lines. With "#
    /// note\nDOMAIN,a.com", rule 1 has target index 2 but only two fields, so it throws naming rule
    /// 1.
    /// </summary>
    static (string[] Fields, int Target)[] ParseEnabledRules(string text)
        => [.. Read(text).Where(rule => rule.IsEnabled && !rule.IsComment).Select((rule, index) =>
        {
            var fields = rule.Text.Split(',').Select(x => x.Trim()).ToArray();
            var target = TargetIndex(fields);
            if (target < 1 || target >= fields.Length || fields[target].Length == 0)
            {
                throw new InvalidDataException(Client.Localization.L.F("自定义规则第 {0} 行缺少目标策略", index + 1));
            }
            return (fields, target);
        })];

    /// <summary>
    /// Each rule is rejoined from trimmed fields, so " DOMAIN , a.com , P " becomes
    /// "DOMAIN,a.com,P". Custom rules come first in the new rules array, followed by clones of the
    /// existing entries.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject ApplyRules(
        System.Text.Json.Nodes.JsonObject source, string text, bool managed)
    {
        var output = (System.Text.Json.Nodes.JsonObject)source.DeepClone();
        if (string.IsNullOrWhiteSpace(text)) return output;
        var parsed = ParseEnabledRules(text);
        if (parsed.Length == 0) return output;
        var targets = Names(output).ToHashSet(StringComparer.Ordinal);
        targets.UnionWith(Reserved);
        var ruleProviders = (output["rule-providers"] as System.Text.Json.Nodes.JsonObject)?.Select(x => x.Key).ToHashSet(StringComparer.Ordinal) ?? [];
        var defaultTarget = DefaultTarget(output);
        var custom = new System.Text.Json.Nodes.JsonArray();
        for (var index = 0; index < parsed.Length; index++)
        {
            var (fields, target) = parsed[index];
            var ruleSet = fields[0].Equals("RULE-SET", StringComparison.OrdinalIgnoreCase);
            // GLOBAL is replaced only when DefaultTarget finds a target. If a GLOBAL name exists,
            // it maps to itself.
            if (fields[target] == "GLOBAL" && defaultTarget is not null)
            {
                fields[target] = defaultTarget;
            }
            // A RULE-SET rule must name a key of rule-providers. Every target must be a proxy,
            // group, provider payload name or reserved word.
            var missing = ruleSet && !ruleProviders.Contains(fields[1]) ? fields[1]
                : targets.Contains(fields[target]) ? null : fields[target];
            if (missing is not null)
            {
                throw new InvalidDataException(Client.Localization.L.F("自定义规则第 {0} 行的目标策略/规则集不存在：{1}", index + 1, missing));
            }
            custom.Add(string.Join(',', fields));
        }
        // This check runs only after every custom rule has been validated.
        if (output["rules"] is not null and not System.Text.Json.Nodes.JsonArray)
        {
            throw new InvalidDataException(Client.Localization.L.T("自定义规则 rules 字段必须是字符串数组"));
        }
        var existing = output["rules"] as System.Text.Json.Nodes.JsonArray ?? [];
        foreach (var rule in existing) custom.Add(rule?.DeepClone());
        output["rules"] = custom;
        CheckSize(output.ToJsonString(), 16 * 1_024 * 1_024);
        return output;
    }

    /// <summary>
    /// Order of choice: an existing name GLOBAL; then the first two-field "MATCH,X" or "FINAL,X"
    /// rule whose X is a known name; then the first select group, else the first group; then the
    /// first proxy; otherwise null.
    /// </summary>
    internal static string? DefaultTarget(System.Text.Json.Nodes.JsonObject root)
    {
        var names = Names(root).ToHashSet(StringComparer.Ordinal);
        if (names.Contains("GLOBAL")) return "GLOBAL";
        var rules = root["rules"] as System.Text.Json.Nodes.JsonArray ?? [];
        foreach (var rule in rules)
        {
            var fields = rule?.ToString().Split(',').Select(x => x.Trim()).ToArray();
            if (fields is [var first, var target] && first is "MATCH" or "FINAL"
                && names.Contains(target)) return target;
        }
        var groups = Objects(root["proxy-groups"]).ToArray();
        var primary = groups.FirstOrDefault(x => Text(x, "type") == "select") ?? groups.FirstOrDefault();
        if (primary is not null) return Text(primary, "name");
        var primaryProvider = Objects(root["proxies"]).FirstOrDefault();
        return primaryProvider is null ? null : Text(primaryProvider, "name");
    }

    /// <summary>
    /// The type is matched case-insensitively, and an empty first field gives -1, which the callers
    /// reject. Logic and path types use the last field, so "AND,((DOMAIN,a),(DST-PORT,443)),P"
    /// splits into six fields with target index 5. Other types use index 2, so in
    /// "DOMAIN,a.com,P,no-resolve" the target is P.
    /// </summary>
    internal static int TargetIndex(string[] fields) => fields.Length == 0 ? -1 : fields[0].Trim().ToUpperInvariant() switch
    {
        "" => -1,
        "FINAL" or "MATCH" => 1,
        "AND" or "OR" or "NOT" or "RULE-SET" or "PROCESS-PATH" or "PROCESS-NAME-REGEX" or "PROCESS-PATH-REGEX" => fields.Length - 1,
        _ => 2
    };

    /// <summary>
    /// Parse failures are rethrown with the label, except OutOfMemoryException. Protected keys are
    /// matched with the same normalization as the overlay check.
    /// </summary>
    static System.Text.Json.Nodes.JsonObject ParseMap(string text,
        Func<string, System.Text.Json.Nodes.JsonObject> parse, string label)
    {
        System.Text.Json.Nodes.JsonObject map;
        try { map = parse(text); }
        catch (Exception error) when (error is not OutOfMemoryException)
        { throw new InvalidDataException(Client.Localization.L.F("{0} 解析失败", Client.Localization.L.T(label)), error); }
        if (map.Any(x => WindowsSettings.Contains(x.Key.Replace('_', '-').ToLowerInvariant())))
            throw new InvalidDataException(Client.Localization.L.F("{0} 不能覆盖 Windows 守卫、DNS、TUN 或本地端口", Client.Localization.L.T(label)));
        return map;
    }

    /// <summary>
    /// Throws when there are no source proxies and neither side has providers. Names of the
    /// template's own proxies act as placeholders: a group listing one is filled with source
    /// proxies, and the template proxies themselves are replaced by the source list.
    /// </summary>
    static System.Text.Json.Nodes.JsonObject RenderTemplate(System.Text.Json.Nodes.JsonObject source,
        System.Text.Json.Nodes.JsonObject template, bool includeDirect)
    {
        var sourceProxies = Objects(source["proxies"]).ToArray();
        var sourceProviders = source["proxy-providers"] as System.Text.Json.Nodes.JsonObject;
        var templateProviders = template["proxy-providers"] as System.Text.Json.Nodes.JsonObject;
        if (sourceProxies.Length == 0 && (sourceProviders is null || sourceProviders.Count == 0)
            && (templateProviders is null || templateProviders.Count == 0))
            throw new InvalidDataException(Client.Localization.L.T("订阅没有提供可复用的节点或规则"));
        var templateProxies = Objects(template["proxies"])
            .Select(x => Text(x, "name")).ToHashSet(StringComparer.Ordinal);
        var result = (System.Text.Json.Nodes.JsonObject)template.DeepClone();
        result["proxies"] = source["proxies"]?.DeepClone() ?? new System.Text.Json.Nodes.JsonArray();
        var generatedProxies = sourceProxies.Select(x => Text(x, "name")).ToArray();
        if (result["proxy-groups"] is not null and not System.Text.Json.Nodes.JsonArray)
            throw new InvalidDataException(Client.Localization.L.T("API JSON 模板的 proxy-groups 格式非法"));
        var templatePolicies = (result["proxy-groups"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray())
            .Select(x => x as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException(Client.Localization.L.T("策略组必须是对象数组")))
            .ToArray();
        // A template with no groups and no rules key gets a single generated select group and
        // rule.
        var fallback = templatePolicies.Length == 0 && result["rules"] is null;
        if (sourceProviders is not null && sourceProviders.Count != 0)
        {
            // All source providers are copied in fallback mode with no source proxies, or when
            // some group includes all or is a filtered placeholder group. Otherwise only providers
            // named in some group's "use" are copied. TryAdd keeps the template's provider when
            // keys clash.
            var includeSource = fallback && generatedProxies.Length == 0
                || templatePolicies.Any(group => Flag(group, "include-all-proxies") || Flag(group, "include-all") || Flag(group, "include-all-providers")
                    || (Strings(group["proxies"]).Any(templateProxies.Contains) || Strings(group["proxies"]).Count == 0 && group["use"] is null)
                        && (Text(group, "include-filter").Length != 0 || Text(group, "exclude-filter").Length != 0));
            var referencedProviders = templatePolicies.SelectMany(group => Strings(group["use"])).ToHashSet(StringComparer.Ordinal);
            var outputProviders = result["proxy-providers"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            foreach (var provider in sourceProviders)
            {
                if (!includeSource && !referencedProviders.Contains(provider.Key)) continue;
                outputProviders.TryAdd(provider.Key, provider.Value?.DeepClone());
            }
            if (outputProviders.Count != 0 && result["proxy-providers"] is null) result["proxy-providers"] = outputProviders;
        }
        // Only source proxies, template group names and reserved words survive in member lists, so
        // placeholder names are dropped.
        var valid = generatedProxies.Concat(templatePolicies.Select(x => Text(x, "name"))).Concat(Reserved).ToHashSet(StringComparer.Ordinal);
        foreach (var group in templatePolicies)
        {
            var name = Text(group, "name");
            if (name.Length == 0) throw new InvalidDataException(Client.Localization.L.T("订阅包含缺少名称的策略组"));
            var proxies = Strings(group["proxies"]);
            var members = proxies.Where(x => valid.Contains(x) && x != name).ToList();
            // Example: group G with proxies ["tmpl","DIRECT"] and source proxies A, B. tmpl is
            // dropped and A and B are appended, giving [DIRECT, A, B]. If the group had a filter,
            // it would instead get include-all true.
            if (!(Flag(group, "include-all-proxies") || Flag(group, "include-all") || Flag(group, "include-all-providers"))
                && (proxies.Any(templateProxies.Contains)
                    || (proxies.Count == 0 && group["use"] is null)))
            {
                if (Text(group, "include-filter").Length != 0 || Text(group, "exclude-filter").Length != 0) group["include-all"] = true;
                else foreach (var generated in generatedProxies.Where(x => x != name && !members.Contains(x, StringComparer.Ordinal))) members.Add(generated);
            }
            // DIRECT is added to every group except relay groups, and when includeDirect is false
            // it is removed from every group, relay groups included.
            if (includeDirect && Text(group, "type") != "relay" && !members.Contains("DIRECT", StringComparer.Ordinal)) members.Add("DIRECT");
            if (!includeDirect) members.RemoveAll(x => x == "DIRECT");
            group["proxies"] = Array(members);
        }
        // The groups still belong to the old array, so they are cloned before being placed in a
        // new one.
        result["proxy-groups"] = new System.Text.Json.Nodes.JsonArray(templatePolicies.Select(x => x.DeepClone()).ToArray());
        if (fallback)
        {
            var group = new System.Text.Json.Nodes.JsonObject { ["name"] = "机场节点", ["type"] = "select" };
            if (generatedProxies.Length == 0 && result["proxy-providers"] is System.Text.Json.Nodes.JsonObject providers && providers.Count != 0)
            {
                group["use"] = Array(providers.Select(provider => provider.Key));
            }
            else group["proxies"] = Array(generatedProxies.Append("DIRECT"));
            result["proxy-groups"] = new System.Text.Json.Nodes.JsonArray(group);
            result["rules"] = new System.Text.Json.Nodes.JsonArray("MATCH,机场节点");
        }
        return result;
    }

    /// <summary>
    /// Proxy and group names must be non-empty, free of control characters and unique across both
    /// lists. Each entry refers to its "proxies" list plus any dialer-proxy.
    /// </summary>
    static void ValidateGraph(System.Text.Json.Nodes.JsonObject root, bool resolveMembers = true)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        var children = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var members = Objects(root["proxies"]).Concat(Objects(root["proxy-groups"]));
        foreach (var group in members)
        {
            var name = Text(group, "name");
            if (name.Length is 0 || name.Any(char.IsControl) || !names.Add(name)) throw new InvalidDataException(Client.Localization.L.T("策略组名称为空、含控制字符或重复"));
            var refs = Strings(group["proxies"]); var dialer = Text(group, "dialer-proxy"); if (dialer.Length > 0) refs.Add(dialer);
            children.Add(name, refs);
        }
        var providers = root["proxy-providers"] as System.Text.Json.Nodes.JsonObject;
        // If any provider has type classical, the unknown-reference check is skipped, but the
        // cycle check still runs.
        var hasProviderBackedPolicy = providers is not null && providers.Any(
            x => x.Value is System.Text.Json.Nodes.JsonObject provider && Text(provider, "type") == "classical");
        if (resolveMembers && !hasProviderBackedPolicy)
        {
            var targets = Names(root).ToHashSet(StringComparer.Ordinal); targets.UnionWith(Reserved);
            if (children.Values.SelectMany(x => x).Any(target => !targets.Contains(target))) throw new InvalidDataException(Client.Localization.L.T("存在指向未知策略/源/规则集的引用"));
        }
        // Depth-first search without recursion. An Exit marker moves a name from active to done
        // after its children. For A→B and B→A, B pushes A while A is still active, so it throws,
        // and a self-reference throws the same way.
        var done = new HashSet<string>(StringComparer.Ordinal); var active = new HashSet<string>(StringComparer.Ordinal);
        foreach (var start in names)
        {
            var stack = new Stack<(string Name, bool Exit)>(); stack.Push((start, false));
            while (stack.TryPop(out var item))
            {
                if (item.Exit) { active.Remove(item.Name); done.Add(item.Name); continue; }
                if (done.Contains(item.Name)) continue;
                if (!active.Add(item.Name)) throw new InvalidDataException(Client.Localization.L.T("策略组之间存在循环引用"));
                stack.Push((item.Name, true));
                if (children.TryGetValue(item.Name, out var refs)) { for (var i = refs.Count - 1; i >= 0; i--) stack.Push((refs[i], false)); }
            }
        }
    }

    /// <summary>
    /// Entries without a name add an empty string.
    /// </summary>
    static IEnumerable<string> Names(System.Text.Json.Nodes.JsonObject root)
        => Objects(root["proxies"]).Concat(Objects(root["proxy-groups"])).Select(x => Text(x, "name"))
            .Concat(((root["proxy-providers"] as System.Text.Json.Nodes.JsonObject) ?? new()).SelectMany(x => x.Value is System.Text.Json.Nodes.JsonObject provider
                ? Objects(provider["payload"]).Select(n => Text(n, "name"))
                : Enumerable.Empty<string>()));

    /// <summary>
    /// Non-array values give an empty sequence, and non-object elements are skipped.
    /// </summary>
    static IEnumerable<System.Text.Json.Nodes.JsonObject> Objects(System.Text.Json.Nodes.JsonNode? value)
        => value is System.Text.Json.Nodes.JsonArray a ? a.OfType<System.Text.Json.Nodes.JsonObject>() : [];
    /// <summary>
    /// A missing key gives an empty string, and a value that is not a JSON string makes GetValue
    /// throw.
    /// </summary>
    static string Text(System.Text.Json.Nodes.JsonObject value, string key) => value[key]?.GetValue<string>() ?? "";
    static bool Flag(System.Text.Json.Nodes.JsonObject value, string key)
        => value[key]?.GetValue<bool>() ?? false;
    /// <summary>
    /// Returns a new mutable list, and ValidateGraph appends dialer-proxy to it. A non-array value
    /// or a null entry throws.
    /// </summary>
    static List<string> Strings(System.Text.Json.Nodes.JsonNode? value)
    {
        if (value is null) return [];
        if (value is not System.Text.Json.Nodes.JsonArray a) throw new InvalidDataException(Client.Localization.L.T("策略节点列表必须是数组"));
        return a.Select(x => x?.GetValue<string>() ?? throw new InvalidDataException(Client.Localization.L.T("策略节点名称必须是字符串"))).ToList();
    }
    static System.Text.Json.Nodes.JsonArray Array(IEnumerable<string> values)
        => new(values.Select(x => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(x)).ToArray());
    /// <summary>
    /// Null text throws as well. ApplyTemplateAndGroups and ApplyRules pass 16 MiB for merged
    /// trees.
    /// </summary>
    static void CheckSize(string? text, int maximum = MaximumBytes) { if (text is null || System.Text.Encoding.UTF8.GetByteCount(text) > maximum) throw new InvalidDataException(Client.Localization.L.T("规则或策略组超过 2 MB")); }
}

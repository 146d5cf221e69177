/*
 * RewriteSettings holds the user options for a local rewrite engine and turns them into the
 * engine's JSON config, a routing plan and a set of script cache keys. Each public entry reparses
 * RulesJson through ReadPayload, which throws InvalidDataException on oversize text, duplicate
 * properties, unknown fields or malformed rules. Rules come either as a bare array or as an object
 * with "rules" and "rewrite_groups". When groups exist, only the rules of active groups are
 * effective. Host lists merge the Hostnames text with the hostnames of active groups. Nothing is
 * cached between calls, so each call validates the current values afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Dordator.Client.Runtime;

public sealed record RewriteSettings
{
    /// <summary>
    /// A 2 MiB cap on the rules text, measured in UTF-8 bytes and checked in ReadPayload before any
    /// parsing.
    /// </summary>
    public const int MaximumRulesBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The accepted values of a rule's Type, compared exactly and case-sensitively. ValidateRule
    /// checks it only for active rules that are in effect.
    /// </summary>
    public static IReadOnlyList<string> SupportedActions { get; } = Array.AsReadOnly(new[] {
        "url-replace","url-replace-regex","url-302","header-add","header-delete","header-replace",
        "body-replace","body-replace-local","body-jq","body-regex-replace","status","img-302","response-script",
        "request-script",
    });
    public bool Enabled { get; init; }
    public int Port { get; init; } = 18899;
    public int UpstreamPort { get; init; } = 18900;
    public string Hostnames { get; init; } = string.Empty;
    public string ExcludedHostnames { get; init; } = string.Empty;
    /// <summary>
    /// The default is the object form with empty arrays, so an untouched setting parses to zero
    /// rules rather than failing the blank-text check.
    /// </summary>
    public string RulesJson { get; init; } = "{\"rules\":[],\"rewrite_groups\":[]}";
    public int MaxBodyBytes { get; init; } = 1024 * 1024;
    public int ScriptTimeoutMilliseconds { get; init; } = 2000;
    // The user-level options of the rewrite route.
    public bool AllowUdp { get; init; }
    public bool DisableQuic { get; init; }
    public string? ResourceMirror { get; init; }
    public string? CustomGeoSite { get; init; }
    public string? CustomGeoIp { get; init; }
    public string? CustomMmdb { get; init; }
    /// <summary>Asks an apply to clear the script cache afterwards; never stored.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool ClearCache { get; init; }
    /// <summary>
    /// The only property names a rule object may carry. Any other key rejects the whole payload,
    /// even on an inactive rule.
    /// </summary>
    private static readonly HashSet<string> RuleFields = new(StringComparer.Ordinal)
    {
        "IsActive","Content","Type","Flag","Group","Comment","IsBuiltin","Protocol","Method","Status",
        "Size","Original","Replacement","Pattern","IsRegex","IsCaseInsensitive","Script","Args","Rule",
    };
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Yields the lowercase hex SHA-256 of the UTF-8 Replacement of each active script rule whose
    /// Original is empty. For example, one request-script rule with Replacement "u" gives one
    /// 64-character key. Empty Replacements are skipped and repeated URLs collapse into one key.
    /// </summary>
    internal IReadOnlySet<string> ScriptCacheKeys()
    {
        var payload = ReadPayload(RulesJson);
        return payload.EffectiveRules.Where(rule => { bool active = Active(rule); if (active) { string type = Text(rule, "Type"); active = type is "response-script" or "request-script"; } return active && Text(rule, "Original").Length == 0; })
            .Select(rule => Text(rule, "Replacement"))
            .Where(url => url.Length > 0)
            .Select(url => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
    }

    public byte[] GenerateConfig()
    {
        // Limits are checked before the rules are parsed, so a bad port fails first.
        ValidateLimits();
        var payload = ReadPayload(RulesJson);
        var hosts = Hosts(payload);
        var excludedHosts = SplitHosts(ExcludedHostnames);
        // Both endpoints bind to loopback. Rules and groups are deep-cloned because a JsonNode can
        // belong to only one parent.
        var config = new System.Text.Json.Nodes.JsonObject
        {
            ["listen"] = $"127.0.0.1:{Port}", ["upstream"] = $"127.0.0.1:{UpstreamPort}",
            ["hostnames"] = Strings(hosts), ["excluded_hostnames"] = Strings(excludedHosts),
            ["rules"] = payload.Rules.DeepClone(), ["rewrite_groups"] = payload.Groups.DeepClone(),
            ["max_body_bytes"] = MaxBodyBytes, ["script_timeout_ms"] = ScriptTimeoutMilliseconds,
        }.ToJsonString(JsonOptions);
        var bytes = System.Text.Encoding.UTF8.GetBytes(config);
        // The finished config is capped at 4 MiB. This is above the 2 MiB rules cap because hosts
        // and structure are added to it.
        if (bytes.Length > 4096 * 1024) throw new InvalidDataException("重写配置超过 4 MiB");
        return bytes;
    }

    /// <summary>
    /// reservedPorts are the ports of other enabled listeners. Any of them equal to Port or
    /// UpstreamPort makes the plan fail.
    /// </summary>
    public RewriteRoutingPlan GetRoutingPlan(IEnumerable<int>? reservedPorts = null)
    {
        ValidateLimits();
        if (reservedPorts?.Any(p => p == Port || p == UpstreamPort) == true) throw new InvalidDataException("重写端口与已启用的 DNS、HTTP、HTTPS 或 SOCKS5 监听重叠");
        var payload = ReadPayload(RulesJson);
        var hosts = Hosts(payload);
        // A rule is meaningful when it is active and either its Content starts with event-network
        // or event-thready, or its Rule object has IsInline true. A missing IsInline counts as
        // false.
        bool meaningful = payload.EffectiveRules.Any(rule => Active(rule) && (Text(rule, "Content").StartsWith("event-network", StringComparison.Ordinal) || Text(rule, "Content").StartsWith("event-thready", StringComparison.Ordinal) || rule["Rule"] is System.Text.Json.Nodes.JsonObject native && (native["IsInline"]?.GetValue<bool>() ?? false)));
        // Enabled settings need at least one host or one meaningful rule. Disabled settings pass
        // even when both are empty.
        if (Enabled && hosts.Length == 0 && !meaningful) throw new InvalidDataException("启用重写服务必须至少填写一个有效的重写域名，或提供可用规则");
        // The last flag is true only when meaningful rules have to carry the route without any
        // host.
        return new RewriteRoutingPlan(Port, UpstreamPort, hosts, meaningful && hosts.Length == 0);
    }

    /// <summary>
    /// Validates imported text and returns it re-serialized. Array input stays an array, and object
    /// input keeps only rules and rewrite_groups, with its original formatting dropped.
    /// </summary>
    public static string ImportRulesJson(string text)
    {
        var payload = ReadPayload(text);
        return payload.IsArray
            ? payload.Rules.ToJsonString()
            : new System.Text.Json.Nodes.JsonObject { ["rules"] = payload.Rules.DeepClone(), ["rewrite_groups"] = payload.Groups.DeepClone() }.ToJsonString();
    }

    /// <summary>
    /// Prints only Enabled; the rules, hosts and other members are left out.
    /// </summary>
    public override string ToString() => $"RewriteSettings {{ Enabled = {Enabled} }}";

    /// <summary>The same settings for the engine and the route, whatever one-shot request flags they carry.</summary>
    public bool EquivalentTo(RewriteSettings other) => this with { ClearCache = false } == other with { ClearCache = false };

    /// <summary>
    /// Ports must each lie in 1..65535 and differ from each other. The body limit runs from 1 byte
    /// to 16 MiB and the script timeout from 1 to 20000 ms.
    /// </summary>
    private void ValidateLimits()
    {
        if (Port is < 1 or > 65535 || UpstreamPort is < 1 or > 65535 || Port == UpstreamPort) throw new InvalidDataException("重写端口不可用");
        if (MaxBodyBytes is < 1 or > 16 * 1024 * 1024 || ScriptTimeoutMilliseconds is < 1 or > 20000) throw new InvalidDataException("重写限制超出安全范围");
    }

    /// <summary>
    /// Rules and Groups are the parsed top-level arrays, and EffectiveRules are the rule objects
    /// that apply. IsArray records whether the input was a bare array.
    /// </summary>
    private sealed record Payload(System.Text.Json.Nodes.JsonArray Rules, System.Text.Json.Nodes.JsonArray Groups, System.Text.Json.Nodes.JsonObject[] EffectiveRules, bool IsArray);

    /// <summary>
    /// Setting hosts come first, then those of active groups. Distinct keeps the first spelling, so
    /// "A.com" then "a.com" leaves "A.com".
    /// </summary>
    private string[] Hosts(Payload payload) => SplitHosts(Hostnames).Concat(payload.Groups.OfType<System.Text.Json.Nodes.JsonObject>().Where(Active).SelectMany(g => HostArray(g, "Hostnames"))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    private static string[] SplitHosts(string? text)
    {
        if (text is null || text.Length > 64 * 1024) throw new InvalidDataException("重写域名列表无效");
        // Splits on CR, LF and comma, then trims and drops blanks. For example, "a.com,
        // b.com\n\nA.com" yields a.com and b.com.
        var hosts = text.Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var host in hosts) ValidateHost(host);
        return hosts.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    private static void ValidateHost(string host)
    {
        // Accepts 1..253 characters with no whitespace, control character, comma, slash, backslash
        // or colon, so a host with a port or path is refused.
        if (host.Length is > 253 or 0 || host.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is ',' or '/' or '\\' or ':')) throw new InvalidDataException("重写域名无效");
    }
    private static IEnumerable<string> HostArray(System.Text.Json.Nodes.JsonObject parent, string key)
    {
        // A missing key or a JSON null yields no hosts.
        if (parent[key] is null) return [];
        if (parent[key] is not System.Text.Json.Nodes.JsonArray array) throw new InvalidDataException("重写组的 Hostnames 必须是字符串数组");
        // ToArray forces every entry to be checked now, which is why ReadPayload can call this
        // only for validation and discard the result.
        return array.Select(n => n is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var host) ? host : throw new InvalidDataException("重写组的 Hostnames 必须是字符串数组")).Select(h => { ValidateHost(h); return h; }).ToArray();
    }
    private static System.Text.Json.Nodes.JsonArray Strings(IEnumerable<string> values) => new(values.Select(s => System.Text.Json.Nodes.JsonValue.Create(s)).ToArray());
    private static bool Active(System.Text.Json.Nodes.JsonObject obj)
    {
        // An absent or null IsActive counts as active, while a non-boolean throws.
        if (obj["IsActive"] is null) return true;
        if (obj["IsActive"] is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue<bool>(out var active)) throw new InvalidDataException("规则 IsActive 必须是布尔值");
        return active;
    }
    private static string Text(System.Text.Json.Nodes.JsonObject obj, string key)
    {
        // An absent or null key reads as empty text; a number or other non-string throws.
        if (obj[key] is null) return string.Empty;
        if (obj[key] is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue<string>(out var text)) throw new InvalidDataException(key + " 必须是字符串");
        return text;
    }
    private static Payload ReadPayload(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text) > MaximumRulesBytes) throw new InvalidDataException("重写规则 JSON 无效或过大");
        try
        {
            // Parsing is capped at depth 32. Duplicate keys are checked on this document before
            // the JsonNode tree is built from its raw text.
            using var document = System.Text.Json.JsonDocument.Parse(text, new() { MaxDepth = 32 });
            RejectDuplicates(document.RootElement);
            var root = System.Text.Json.Nodes.JsonNode.Parse(document.RootElement.GetRawText());
            bool isArray; System.Text.Json.Nodes.JsonArray rules, groups;
            if (root is System.Text.Json.Nodes.JsonArray array) { isArray = true; rules = array; groups = new(); }
            else if (root is System.Text.Json.Nodes.JsonObject obj && obj.All(p => p.Key is "rewrite_groups" or "rules")) { isArray = false; rules = ArrayField(obj, "rules"); groups = ArrayField(obj, "rewrite_groups"); }
            else throw new InvalidDataException("重写规则格式无效");
            // Top-level rules get the full check only when there are no groups. With groups they
            // are ignored, so only their field names are checked.
            foreach (var node in rules) ValidateRule(node, groups.Count == 0);
            foreach (var node in groups)
            {
                if (node is not System.Text.Json.Nodes.JsonObject g || g.Any(p => p.Key is not ("IsActive" or "Hostnames" or "ExcludedHostnames" or "rules"))) throw new InvalidDataException("重写组字段无效");
                // The host results are discarded; these calls run only for their validation.
                bool active = Active(g); HostArray(g, "Hostnames"); HostArray(g, "ExcludedHostnames");
                foreach (var rule in ArrayField(g, "rules")) ValidateRule(rule, active);
            }
            // OfType only narrows the type here, since validation has already rejected any
            // non-object rule or group.
            IEnumerable<System.Text.Json.Nodes.JsonObject> effective = groups.Count != 0 ? groups.OfType<System.Text.Json.Nodes.JsonObject>().Where(Active).SelectMany(g => ArrayField(g, "rules").OfType<System.Text.Json.Nodes.JsonObject>()) : rules.OfType<System.Text.Json.Nodes.JsonObject>();
            return new(rules, groups, effective.ToArray(), isArray);
        }
        catch (System.Text.Json.JsonException) { throw new InvalidDataException("重写规则 JSON 格式无效"); }
    }
    /// <summary>
    /// A missing or null key gives a fresh empty array, and a present non-array throws.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray ArrayField(System.Text.Json.Nodes.JsonObject obj, string key) => obj[key] is null ? new() : obj[key] as System.Text.Json.Nodes.JsonArray ?? throw new InvalidDataException(key + " 必须是数组");
    private static void ValidateRule(System.Text.Json.Nodes.JsonNode node, bool inActiveGroup)
    {
        if (node is not System.Text.Json.Nodes.JsonObject obj || obj.Any(p => !RuleFields.Contains(p.Key))) throw new InvalidDataException("重写规则字段无效");
        // Inactive rules, and rules outside an active group, stop after the field-name check.
        if (!Active(obj) || !inActiveGroup) return;
        var type = Text(obj, "Type");
        if (!SupportedActions.Contains(type)) throw new InvalidDataException("重写规则的 Type 无效");
        if (Text(obj, "Content").Length == 0) throw new InvalidDataException("有效重写规则的 Content 不能为空");
        // A header rule needs exactly one of Original and Replacement to be non-empty; both or
        // neither throws.
        if (type.StartsWith("header-", StringComparison.Ordinal) && (Text(obj, "Original").Length == 0) == (Text(obj, "Replacement").Length == 0)) throw new InvalidDataException("有效 header 规则必须且只能填写 Original 或 Replacement，与脚本分支的非空要求一致");
        if (obj["Rule"] is System.Text.Json.Nodes.JsonObject native)
        {
            // A nested Rule object may hold only Protocol and IsInline, and an IsInline that is
            // present must be a boolean.
            if (native.Any(p => p.Key is not ("Protocol" or "IsInline"))) throw new InvalidDataException("原生洁净规则只能包含 Protocol 和 IsInline");
            if (native["IsInline"] is { } inlineNode && (inlineNode is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue<bool>(out _))) throw new InvalidDataException("原生洁净规则 IsInline 必须是布尔值");
        }
        else if (obj["Rule"] is not null) throw new InvalidDataException("重写规则的 Rule 必须是对象");
    }
    /// <summary>
    /// Walks the whole tree and fails on the first repeated name in any object. Names compare
    /// ordinally, so "a" and "A" are distinct.
    /// </summary>
    private static void RejectDuplicates(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("重写规则 JSON 含重复属性"); RejectDuplicates(property.Value); }
        }
        else if (element.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
    }
}

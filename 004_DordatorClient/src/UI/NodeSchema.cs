/*
 * Loads the node editor's schema, its compatibility mappings and its default values from embedded
 * JSON when the class is first used, and turns the schema into the form's groups for a draft.
 * Groups always starts with the common group; for a protocol found in the schema it then adds the
 * basic fields and each listed group whose fields survive filtering. Fields are kept by evaluating
 * their condition against the draft's protocol and text values in Matches, together with the
 * draft's own IsActive check. FormProtocol and WireProtocol convert between the names the form
 * uses and the names written out, and Supports checks a name through that conversion.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using static System.StringComparison;

namespace Dordator.Client.UI;

/// <summary>
/// The node editor's schema data, loaded from the JSON resources embedded in the assembly.
/// </summary>
internal static class NodeSchema
{
    /// <summary>
    /// Filled in by the static initializer, so a missing or unreadable resource surfaces as a
    /// TypeInitializationException on the first use of any member of this class.
    /// </summary>
    internal static readonly Definition Data =
        Load<Definition>(nameof(Data));

    internal static readonly Mapping[] Mappings =
        Load<Mapping[]>(nameof(Mappings));

    internal static readonly JsonObject Defaults =
        Load<JsonObject>(nameof(Defaults));

    private static T Load<T>(string name)
    {
        // The resource name is built from the field name, so Data reads "Schema.Data.json"; a
        // missing resource yields a null stream and is turned into an exception here.
        using var stream = typeof(NodeSchema).Assembly
            .GetManifestResourceStream($"Schema.{name}.json")
            ?? throw new InvalidOperationException(Localization.L.T("找不到节点编辑器的架构资源。"));
        // Property names match case-insensitively; malformed JSON makes Deserialize throw, while a
        // document that is just null is caught by the next check.
        var value = JsonSerializer.Deserialize<T>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (value is null)
            throw new InvalidOperationException(Localization.L.T("无法读取节点编辑器的架构资源。"));
        return value;
    }

    /// <summary>The form's groups, in order.</summary>
    internal static IReadOnlyList<Group> Groups(NodeSchemaDraft draft)
    {
        // The protocol group comes first and is built from the common fields for every protocol.
        var groups = new List<Group>
        {
            new($"protocol", $"Name", Visible(Data.Common))
        };
        // A protocol absent from the schema gets only the protocol group.
        if (!Data.Protocols.TryGetValue(draft.Protocol, out var fields))
            return groups;
        groups.Add(new Group("basic", $"Basic parameters",
            Visible(fields.Fields)));

        foreach (var id in fields.Groups)
        {
            // The TLS group is skipped for vless, vmess or trojan when the network text is exactly
            // TCP, or for freedom while the sni flag is off; && binds tighter than ||, so these
            // are two separate cases.
            if (id == "tls" &&
                ((draft.Protocol is "vless" or "vmess" or "trojan") &&
                 draft.Text("network") == "TCP" ||
                 draft.Protocol == "freedom" && !draft.Flag("sni")))
                continue;
            // First throws if a protocol lists a group id that is not defined in Data.Groups.
            var group = Data.Groups.First(x => x.Id == id);
            var visible = Visible(group.Fields);
            // A group with no visible fields is left out, and kept groups take their label from
            // GroupLabel rather than from the JSON.
            if (visible.Length != 0)
                groups.Add(group with
                {
                    Label = GroupLabel(id),
                    Fields = visible
                });
        }

        return groups;

        // With wireguard the tls and public fields are always dropped; with shadowsocks2022 the
        // method field is copied with only two choices, so the shared schema arrays are left
        // unchanged.
        Field[] Visible(IEnumerable<Field> fields) =>
            fields.Where(f => Matches(f.Condition, draft) && draft.IsActive(f.Id))
                .Where(f => draft.Protocol != "wireguard" ||
                            f.Id is not ("tls" or "public"))
                .Select(f => draft.Protocol == "shadowsocks2022" && f.Id == "method"
                        ? f with { Choices = ["aes-128-gcm", "aes-256-gcm"] }
                        : f)
                .ToArray();
    }

    /// <summary>A group's display label; unknown ids are shown as they are.</summary>
    internal static string GroupLabel(string id) => id switch
    {
        "protocol"    => Localization.L.T("协议"),
        "vless"       => Localization.L.T("VLESS 设置"),
        "reality"     => $"REALITY",
        "vmess"       => Localization.L.T("VMess 设置"),
        "shadowsocks" => $"Shadowsocks",
        "trojan"      => $"Trojan",
        "xhttp"       => $"XHTTP",
        "websocket"   => $"WebSocket",
        "grpc"        => $"gRPC",
        "httpupgrade" => $"HTTPUpgrade",
        "kcp"         => $"mKCP",
        "socks"       => Localization.L.T("Socks 设置"),
        "mux"         => $"Mux",
        "wireguard"   => Localization.L.T("WireGuard 设置"),
        "tls"         => Localization.L.T("TLS 设置"),
        "transfer"    => Localization.L.T("传输设置"),
        "sni"         => $"SNI",
        "sockopt"     => Localization.L.T("Sockopt 设置"),
        "fallbacks"   => $"Fallbacks",
        "vless_e"     => $"VLESS Encryption",
        "hysteria"    => $"Hysteria",
        "http"        => Localization.L.T("HTTP 设置"),
        "network"     => Localization.L.T("传输协议"),
        _             => id,
    };

    /// <summary>
    /// Whether a field's condition holds for the draft. Conditions under the host
    /// prefix always hold.
    /// </summary>
    private static bool Matches(string condition, NodeSchemaDraft draft)
    {
        // Checked before anything else, so a host condition never consults the draft.
        if (condition.StartsWith("host.", Ordinal))
            return true;

        var protocol = draft.Protocol;
        // Only the transport and fallbacksDest tests read this transfer value; the other tests
        // read the network text directly.
        var network = draft.Text("transfer");
        // Each listed condition string is matched whole and answered by the fixed test beside it,
        // not parsed; any unrecognized condition, including an empty one, yields false and hides
        // the field. For "protocolName == vless", dropping the 16-character prefix leaves "vless",
        // which is compared to the protocol.
        return condition switch
        {
            "network == socks5" => protocol != "freedom",
            "network == socks5 || hysteria" => protocol is not ("freedom" or "http"),
            "network == socks5 || tls"      => protocol is "vless" or "vmess",
            "network == socks5 || shadowsocks2022 || tls" => protocol is "vless" or "vmess" or
                                                                "trojan",
            "network == kcp" => protocol is "shadowsocks" or "hysteria",
            "network == grpc || tls" => (protocol  is "vless" or "vmess") &&
                                        draft.Text("network") == "XHTTP",
            "network == tcp || http2 || ws || grpc" => protocol is "socks" or "freedom" or
                "wireguard" or "blackhole" or "hysteria" or "vless_e" or "dns" or "trojan" or
                "shadowsocks" or "shadowsocks2022" || draft.Text("network") != "TCP",
            "headerType != none" => draft.Text("headerType") != "none",
            _ when condition.StartsWith("protocolName == ", Ordinal) =>
                protocol == condition[16..],
            _ when condition.StartsWith("transport == ", Ordinal) =>
                network == condition[13..],
            _ when condition.StartsWith("fallbacksDest=", Ordinal) && condition.EndsWith(']') =>
                condition[14..^1].Split(',').Contains(network),
            _ => false,
        };
    }

    /// <summary>
    /// Shape of the Data resource; Protocols is keyed by the same names that drafts carry in
    /// Protocol.
    /// </summary>
    internal sealed record Definition(
        string[] ProtocolNames,
        Field[] Common,
        Dictionary<string, ProtocolFields> Protocols,
        Group[] Groups);

    /// <summary>
    /// Groups lists group ids in the order they appear in the form.
    /// </summary>
    internal sealed record ProtocolFields(Field[] Fields, string[] Groups);

    internal sealed record Group(string Id, string Label, Field[] Fields);

    internal sealed record Field(
        string Id,
        string Label,
        string Kind,
        string[] Choices,
        bool Secure,
        string Condition);

    /// <summary>
    /// A row of the compatibility table, applied per protocol.
    /// </summary>
    internal sealed record Mapping(
        string[] Protocols,
        string Field,
        string Path,
        string Kind,
        string Condition)
    {
        /// <summary>
        /// A "*" entry matches every protocol, and a "非直连" entry matches every protocol except
        /// freedom.
        /// </summary>
        internal bool Applies(string protocol) => Protocols.Contains("*") ||
                                                  Protocols.Contains(protocol) ||
                                                  Protocols.Contains("非直连") &&
                                                  protocol != "freedom";
    }

    internal static string FormProtocol(string protocol) => protocol switch
    {
        "vmess" => "vmess_z",
        "vless" => "vless_e",
        _       => protocol
    };

    /// <summary>
    /// For vmess and vless this reverses FormProtocol; any other name passes through unchanged.
    /// </summary>
    internal static string WireProtocol(string protocol) => protocol switch
    {
        "vmess_z" => "vmess",
        "vless_e" => "vless",
        _         => protocol
    };

    /// <summary>Whether the protocol is part of the node editor's scope.</summary>
    internal static bool Supports(string protocol)
        => Data.ProtocolNames.Contains(FormProtocol(protocol));
}

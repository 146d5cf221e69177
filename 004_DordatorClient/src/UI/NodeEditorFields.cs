/*
 * Maps a node's JSON object to a flat set of string editor fields and back. Read turns nested
 * values into a Fields record and marks keys whose stored shape can't round-trip as unsupported.
 * Visible picks the keys that apply to a protocol, security and transport. Apply deep-clones the
 * original and writes only the visible fields whose edited text differs from what Read produced.
 * It then validates the result and throws InvalidOperationException on any broken rule. FieldPath
 * gives Read and Apply the same nested slot for each key, and Apply expects the Fields that Read
 * returned for the same original object.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

internal static partial class NodeEditorFields
{
    /// <summary>
    /// The only non-empty Flow value that Read leaves editable and that Apply accepts for vless.
    /// </summary>
    internal const string VisionFlow = "xtls-rprx-vision";

    /// <summary>
    /// Security and Transport are derived separately in Read; every other key is located through
    /// FieldPath.
    /// </summary>
    internal static readonly string[] Keys =
    [
        "Security", "Transport", "Flow", "Sni", "AllowInsecure", "Alpn", "Fingerprint",
        "CertificatePin", "PublicKey", "ShortId", "WsPath", "WsHost", "GrpcServiceName",
        "H2Host", "H2Path", "HttpMethod", "HttpPath", "HttpHost",
        Encryption, LineLayer, PrependFlags, Ech, EchSni, VerifyPeerCertByName
    ];

    /// <summary>
    /// The empty entry means no fingerprint, which Apply's REALITY check rejects along with "none".
    /// </summary>
    internal static readonly string[] ClientFingerprints =
    [
        "", "none", "chrome", "firefox", "safari", "ios", "android", "edge", "360",
        "qq", "random", "randomized", "randomizednoalpn", "unsafe_utls", "unsafe_utls_legacy",
        "unsafe_utls_ecdsa_leg", "unsafe_utls_ecdsa_ios", "unsafe_utls_webos_venc",
        "unsafe_utls_atvc_vic", "unsafe_utls_internet_explorer_11"
    ];

    /// <summary>
    /// Values holds one string per key, with list items joined by newlines; Unsupported names keys
    /// whose stored JSON can't be shown faithfully, so Apply refuses to change them.
    /// </summary>
    internal sealed record Fields(Dictionary<string, string> Values, HashSet<string> Unsupported);

    /// <summary>
    /// For protocols outside this set Visible returns an empty set and Apply returns an unmodified
    /// clone.
    /// </summary>
    internal static bool Supported(string protocol) => protocol is "vmess" or "vless" or "trojan" or "socks" or "anytls" or "http" or "xmieru" or "mieru";

    /// <summary>
    /// Only these protocols have a user-chosen tls flag; for the rest Read reports "tls" and Apply
    /// assumes it.
    /// </summary>
    internal static bool VariableSecurity(string protocol) => protocol is "vmess" or "vless" or "http" or "socks";
    internal static bool TransportSupported(string protocol) => protocol is "vmess" or "vless" or "trojan";

    /// <summary>
    /// vmess and vless store SNI under OutboundTlsOptions, other protocols under Sni; FieldPath and
    /// the REALITY check both resolve it here.
    /// </summary>
    internal static string SniKey(string protocol) => protocol is "vmess" or "vless" ? "OutboundTlsOptions" : "Sni";

    /// <summary>
    /// A missing key, JSON null and a non-string value all give "", so callers can't tell these
    /// cases apart.
    /// </summary>
    internal static string Text(JsonObject node, string key) =>
        node[key] is JsonValue value && value.TryGetValue<string>(out string? text) ? text : "";

    private static bool Flag(JsonObject node, string key) =>
        node[key] is JsonValue value && value.TryGetValue<bool>(out bool flag) && flag;

    /// <summary>
    /// True only for a vless node over tcp with tls or reality, whose Packet is absent, "" or
    /// "none", and that has none of the listed mux or fast-open keys; Apply requires this before
    /// allowing the vision flow.
    /// </summary>
    internal static bool CommonVisionContext(JsonObject node, string security, string transport) =>
        Text(node, "Protocol") == "vless" && transport == "tcp" && security is "reality" or "tls" &&
            (node["Packet"] is null || node["Packet"] is JsonValue packetValue &&
                packetValue.TryGetValue<string>(out string? packet) && packet is "" or "none") &&
            !new[] { "Mux", "MuxPadding", "MuxPaddingScheme", "TcpFastOpen", "TcpMultipath", "Multiplex" }.Any(node.ContainsKey);

    internal static Fields Read(JsonObject node)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var unsupported = new HashSet<string>(StringComparer.Ordinal);
        string protocol = Text(node, "Protocol");
        // For example, vless with tls true gives "tls"; trojan gives "tls" even when tls is false;
        // socks without tls gives "none".
        values["Security"] = !VariableSecurity(protocol) || Flag(node, "tls") ? "tls" : "none";
        // A non-empty RealityOptions.PublicKey turns vmess or vless into "reality", even if tls is
        // false.
        if (protocol is "vmess" or "vless" &&
            Get(node, new[] { "RealityOptions", "PublicKey" }) is JsonValue realityPublicKeyValue &&
            realityPublicKeyValue.TryGetValue<string>(out string? realityPublicKey) &&
            realityPublicKey.Length > 0)
        {
            values["Security"] = "reality";
        }
        // A tls value that is not a JSON boolean, such as the string "true", locks Security so
        // Apply can't rewrite it.
        if (node["tls"] is { } tlsEnableNode && (tlsEnableNode as JsonValue)?.TryGetValue<bool>(out _) != true) unsupported.Add("Security");
        values["Transport"] = Text(node, "Transport") is "" or "tcp" ? "tcp" : Text(node, "Transport");
        // A ws transport with TransportOptions.IdleTimeout set to true is shown as httpupgrade;
        // Apply writes the same encoding back.
        if (values["Transport"] == "ws" &&
            Get(node, new[] { "TransportOptions", "IdleTimeout" }) is JsonValue upgradeValue &&
            upgradeValue.TryGetValue<bool>(out bool upgrade) &&
            upgrade)
        {
            values["Transport"] = "httpupgrade";
        }
        if (node["Transport"] is { } transportNode && (transportNode as JsonValue)?.TryGetValue<string>(out _) != true) unsupported.Add("Transport");
        foreach (string key in Keys.Where(x => x is not ("Security" or "Transport")))
        {
            // The path is resolved against this node, so WsHost and HttpHost reuse the node's
            // existing Host header casing.
            string[] path = FieldPath(node, key);
            JsonNode? raw = Get(node, path);
            // The key starts editable only if every parent on the path is an object or absent; the
            // checks below can only clear this.
            bool parentsEditable = ParentsEditable(node, path);
            string value = "";
            // An absent AllowInsecure reads as "false"; a non-boolean value also reads as "false"
            // but locks the field.
            if (key == "AllowInsecure")
            {
                value = "false";
                if (raw is not null && (raw as JsonValue)?.TryGetValue<bool>(out bool allowInsecure) == true)
                    value = allowInsecure ? "true" : "false";
                else if (raw is not null)
                    parentsEditable = false;
            }
            else if (IsList(key))
            {
                // Lists must be arrays of non-empty strings without control characters, e.g.
                // ["h2","http/1.1"] becomes "h2\nhttp/1.1"; any other shape, including a bare
                // string, locks the key and leaves "".
                if (raw is JsonArray array)
                {
                    if (array.All(x => x is JsonValue v && v.TryGetValue<string>(out string? item) && item.Length > 0 && !item.Any(char.IsControl)))
                        value = string.Join('\n', array.Select(x => x!.GetValue<string>()));
                    else parentsEditable = false;
                }
                else if (raw is not null)
                    parentsEditable = false;
            }
            else if ((raw as JsonValue)?.TryGetValue<string>(out string? text) == true)
                value = text;
            else if (raw is not null)
                parentsEditable = false;
            // An unknown flow is still shown but locked, so Apply never overwrites it.
            if (key == "Flow" && value is not "" and not VisionFlow)
                parentsEditable = false;
            // Two header keys differing only in case, such as "Host" and "host", leave HostKey's
            // target unclear, so the field is locked.
            if (key is "WsHost" or "HttpHost")
            {
                bool hasAmbiguousHost = AmbiguousHost(node, key == "WsHost" ? "TransportOptions" : "HttpOptions");
                if (hasAmbiguousHost)
                    parentsEditable = false;
            }
            // Every key gets a value even when locked, so Apply can compare against initial.Values
            // for any key.
            values[key] = value;
            if (!parentsEditable) unsupported.Add(key);
        }
        return new(values, unsupported);
    }

    /// <summary>
    /// The result depends only on the three strings, not on node contents; Apply uses it to limit
    /// which edits are written.
    /// </summary>
    internal static HashSet<string> Visible(string protocol, string security, string transport)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (!Supported(protocol)) return set;
        if (VariableSecurity(protocol)) set.Add("Security");
        if (TransportSupported(protocol)) set.Add("Transport");
        if (protocol == "vless") set.Add("Flow");
        if (security != "none")
        {
            set.UnionWith(["Sni", "AllowInsecure", "CertificatePin"]);
            // Alpn is hidden for ws, httpupgrade, h2 and grpc on protocols with a transport
            // choice; for other protocols it appears whenever security is not "none".
            if (transport is not ("ws" or "httpupgrade" or "h2" or "grpc") || !TransportSupported(protocol)) set.Add("Alpn");
            if (protocol is not "mieru" and not "xmieru") set.Add("Fingerprint");
            if (security == "reality" && protocol is "vmess" or "vless") set.UnionWith(["PublicKey", "ShortId"]);
        }
        // For example, vless over h2 adds H2Host and H2Path, while tcp adds no transport fields.
        if (TransportSupported(protocol))
            set.UnionWith(transport is "ws" or "httpupgrade" ? ["WsPath", "WsHost"] :
                transport == "grpc" ? ["GrpcServiceName"] :
                transport == "h2" ? ["H2Host", "H2Path"] :
                transport == "http" ? ["HttpMethod", "HttpPath", "HttpHost"] : []);
        return set;
    }

    /// <summary>
    /// Neither original nor initial is changed; all writes go to the deep clone that is returned.
    /// </summary>
    internal static JsonObject Apply(JsonObject original, Fields initial, IReadOnlyDictionary<string, string> edited)
    {
        // Keys absent from edited fall back to Read's value, so they count as unchanged.
        string Edited(string key) => edited.TryGetValue(key, out string? editedValue) ? editedValue : initial.Values[key];

        var root = (JsonObject)original.DeepClone();
        string protocol = Text(original, "Protocol");
        if (!Supported(protocol)) return root;
        // Protocols without a security or transport choice are treated as tls and tcp regardless
        // of edits.
        string security = VariableSecurity(protocol) ? Edited("Security") : "tls";
        string transport = TransportSupported(protocol) ? Edited("Transport") : "tcp";
        // Only keys visible under the edited security and transport and actually changed are
        // written; switching ws to grpc hides WsPath, so an edited WsPath is dropped.
        var visible = Visible(protocol, security, transport).Where(key => Edited(key) != initial.Values[key]).ToHashSet(StringComparer.Ordinal);
        // With no effective change the clone is returned before any validation runs.
        if (visible.Count == 0) return root;
        if (visible.Overlaps(initial.Unsupported)) throw new InvalidOperationException(L.T("Modified controls are unmapped."));
        // Changing Flow, Security or Transport can each invalidate the vless flow, so any of them
        // triggers these checks.
        if (protocol == "vless" && visible.Overlaps(["Flow", "Security", "Transport"]))
        {
            string flow = Edited("Flow");
            if (initial.Unsupported.Contains("Flow")) throw new InvalidOperationException(L.T("The Flow field is not preserved."));
            if (visible.Contains("Flow") && flow is not "" and not VisionFlow) throw new InvalidOperationException(L.T("VLESS Flow must be empty or xtls-rprx-vision."));
            // Vision also needs the original node to be in the common context, evaluated with the
            // new security and transport.
            if (flow == VisionFlow && (initial.Unsupported.Overlaps(["Security", "Transport"]) || !CommonVisionContext(original, security, transport)))
                throw new InvalidOperationException(L.T("xtls-rprx-vision must be the only fields changed from the common VLESS context."));
        }
        if (protocol is "mieru" or "xmieru")
        {
            // Rejects any top-level key that becomes "utls" after removing hyphens and underscores
            // and ignoring case, e.g. "uTLS" or "u_tls".
            if (original.Any(x => x.Key.Replace("-", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal)
                .Equals("utls", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(L.T("The existing embedded UTLS option differs from Fingerprint's independent field."));
        }

        if (visible.Contains("Security"))
        {
            if (security is not ("none" or "tls" or "reality") || security == "reality" && protocol is not ("vmess" or "vless"))
                throw new InvalidOperationException(L.T("Security is unsupported."));
            if (new[] { "Mux", "MuxPadding", "MuxPaddingScheme", "TcpFastOpen", "TcpMultipath", "Multiplex" }.Any(original.ContainsKey))
                throw new InvalidOperationException(L.T("Security cannot be changed with unmapped transport/multiplex settings."));
            // RealityOptions is removed only when it holds nothing beyond the three known keys;
            // otherwise Apply throws rather than silently drop other settings.
            if (security != "reality" && root.ContainsKey("RealityOptions"))
            {
                if (root["RealityOptions"] is not JsonObject reality ||
                    reality.Any(x => x.Key is not ("PublicKey" or "ShortId" or "MaxTimeDifference")))
                    throw new InvalidOperationException(L.T("RealityOptions contains fields outside this editor scope."));
                root.Remove("RealityOptions");
            }
            // Switching to none also removes top-level Alpn and Fingerprint, which Visible then
            // hides, so the loop below won't write them back.
            root["tls"] = security != "none";
            if (security == "none")
            {
                root.Remove("Alpn");
                root.Remove("Fingerprint");
            }
        }

        if (visible.Contains("Transport"))
        {
            // trojan allows four transports; vmess and vless also allow http and h2.
            if (!(protocol == "trojan" ? new[] { "tcp", "ws", "grpc", "httpupgrade" } : new[] { "tcp", "http", "h2", "ws", "grpc", "httpupgrade" }).Contains(transport))
                throw new InvalidOperationException(L.T("Transport is unsupported."));
            // httpupgrade is stored as ws plus IdleTimeout true, mirroring Read; plain ws removes
            // the flag, and other transports leave it untouched.
            root["Transport"] = transport == "httpupgrade" ? "ws" : transport;
            if (transport == "httpupgrade")
                Write(root, ["TransportOptions", "IdleTimeout"], JsonValue.Create(true));
            else if (transport == "ws")
                Write(root, ["TransportOptions", "IdleTimeout"], null);
        }

        // FieldPath uses the original node so header casing matches what Read resolved.
        foreach (string key in visible.Where(x => x is not ("Security" or "Transport")))
        {
            string value = Edited(key);
            // List keys may contain line breaks as item separators; every other key rejects any
            // control character.
            if (value.Any(c => char.IsControl(c) && c is not '\n' and not '\r')) throw new InvalidOperationException(L.T("The value contains an unsupported control character."));
            if (!IsList(key) && value.Any(char.IsControl)) throw new InvalidOperationException(L.T("The value contains an unsupported control character."));
            if (key == "Sni" && value.Any(char.IsWhiteSpace)) throw new InvalidOperationException(L.T("SNI and its Host header must not contain whitespace."));
            JsonNode? parsed;
            if (key == "AllowInsecure")
            {
                if (value is not ("true" or "false")) throw new InvalidOperationException(L.T("AllowInsecure must be true or false."));
                parsed = JsonValue.Create(value == "true");
            }
            else if (IsList(key))
            {
                // CRLF is normalized before splitting, so "h2\r\nhttp/1.1" gives two items, while
                // a trailing newline yields an empty item and is rejected.
                string[] items = value.Length == 0 ? [] : value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
                if (items.Any(x => x.Length == 0 || x.Any(char.IsControl))) throw new InvalidOperationException(L.T("A list contains an empty or invalid item."));
                if (key == "Alpn" && items.Any(x => x.Any(char.IsWhiteSpace))) throw new InvalidOperationException(L.T("ALPN items must not contain whitespace."));
                // Empty text deletes the key through Write instead of storing an empty array or
                // string.
                parsed = items.Length == 0 ? null : new JsonArray([.. items.Select(x => JsonValue.Create(x))]);
            }
            else parsed = value.Length == 0 ? null : JsonValue.Create(value);
            Write(root, FieldPath(original, key), parsed);
        }

        // The pin is read after the writes, so a pin left unchanged while Security changed is
        // still checked.
        if (security != "none" && (visible.Contains("CertificatePin") || visible.Contains("Security")))
        {
            string pin = Text(root, "CertificatePin");
            if (pin.Length > 0 && !CertificatePin(pin))
                throw new InvalidOperationException(L.T("The certificate pin must be a SHA-256 hash in hex."));
        }
        if (visible.Contains("Fingerprint") && !ClientFingerprints.Contains(Text(root, "Fingerprint")))
            throw new InvalidOperationException(L.T("UTLS fingerprint must be a supported fingerprint or empty."));
        // The http protocol accepts only h2 and http/1.1 as ALPN items.
        if (protocol == "http" && (visible.Contains("Alpn") || visible.Contains("Security")) &&
            root["Alpn"] is JsonArray alpn &&
            alpn.Any(x => x is not JsonValue item || !item.TryGetValue<string>(out string? text) || text is not ("h2" or "http/1.1")))
            throw new InvalidOperationException(L.T("HTTP ALPN items must be h2 or http/1.1."));
        // These checks run on every non-empty apply with reality security, even when only an
        // unrelated field changed.
        if (security == "reality")
        {
            if (protocol is not ("vmess" or "vless") || transport is not ("tcp" or "http" or "h2" or "grpc"))
                throw new InvalidOperationException(L.T("REALITY requires VMess or VLESS over TCP, HTTP, H2 or gRPC."));
            string publicKey = Get(root, ["RealityOptions", "PublicKey"])?.GetValue<string>() ?? "";
            string shortId = Get(root, ["RealityOptions", "ShortId"])?.GetValue<string>() ?? "";
            if (!RealityKey(publicKey))
                throw new InvalidOperationException(L.T("The REALITY public key is invalid."));
            // For example, "" and "0a1b" pass, while "abc" fails for odd length.
            if (shortId.Length > 16 || shortId.Length % 2 != 0 || shortId.Any(x => !char.IsAsciiHexDigit(x)))
                throw new InvalidOperationException(L.T("The REALITY short ID must be at most 16 hex digits of even length."));
            string fingerprint = Text(root, "Fingerprint");
            // REALITY needs tls true, a non-blank SNI at SniKey's location and a fingerprint other
            // than "" or "none".
            if (!Flag(root, "tls") || string.IsNullOrWhiteSpace(Text(root, SniKey(protocol))) || fingerprint is "" or "none" ||
                !ClientFingerprints.Contains(fingerprint))
                throw new InvalidOperationException(L.T("REALITY requires TLS, an SNI and a client fingerprint."));
        }
        return root;
    }

    /// <summary>
    /// For example, switching to none reports Alpn and Fingerprint when the original had them.
    /// </summary>
    internal static string[] RemovedSecurityFields(JsonObject original, JsonObject candidate) =>
        new[] { "RealityOptions", "Alpn", "Fingerprint" }.Where(x => original.ContainsKey(x) && !candidate.ContainsKey(x)).ToArray();

    /// <summary>
    /// Accepts either 64 hex digits or 32 colon-separated two-digit hex pairs.
    /// </summary>
    private static bool CertificatePin(string value)
    {
        if (!value.Contains(':')) return value.Length == 64 && value.All(char.IsAsciiHexDigit);
        string[] parts = value.Split(':');
        return parts.Length == 32 && parts.All(x => x.Length == 2 && x.All(char.IsAsciiHexDigit));
    }

    /// <summary>
    /// Accepts only unpadded base64url for 32 bytes: 43 characters, with one '=' added to form a
    /// padded length of 44. Re-encoding and comparing rejects strings whose last character carries
    /// nonzero unused bits, so each key has one accepted spelling.
    /// </summary>
    private static bool RealityKey(string value)
    {
        if (value.Length != 43 || value.Any(x => !char.IsAsciiLetterOrDigit(x) && x is not ('-' or '_'))) return false;
        try
        {
            byte[] bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + '=');
            return bytes.Length == 32 && Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') == value;
        }
        catch (FormatException) { return false; }
    }

    private static bool IsList(string name) => name is "Alpn" or "H2Host" or "HttpPath" or "HttpHost";

    /// <summary>
    /// Read and Apply share these paths; only WsHost and HttpHost depend on node contents beyond
    /// Protocol.
    /// </summary>
    private static string[] FieldPath(JsonObject original, string name) => name switch
    {
        "Sni" => [SniKey(Text(original, "Protocol"))],
        "PublicKey" or "ShortId" => ["RealityOptions", name],
        "WsPath" => ["TransportOptions", "Path"],
        "WsHost" => ["TransportOptions", "Headers", HostKey(original, "TransportOptions")],
        "GrpcServiceName" => ["GrpcOptions", "GrpcServiceName"],
        "H2Host" => ["H2Options", "Hosts"],
        "H2Path" => ["H2Options", "Path"],
        "HttpMethod" => ["HttpOptions", "Method"],
        "HttpPath" => ["HttpOptions", "Path"],
        "HttpHost" => ["HttpOptions", "Headers", HostKey(original, "HttpOptions")],
        _ => [name]
    };

    /// <summary>
    /// Reuses an existing header key equal to "Host" ignoring case, such as "host", so an edit
    /// replaces it instead of adding a second; otherwise "Host".
    /// </summary>
    private static string HostKey(JsonObject root, string options) =>
        root[options] is JsonObject o && o["Headers"] is JsonObject h
            ? h.Select(x => x.Key).FirstOrDefault(x => x.Equals("Host", StringComparison.OrdinalIgnoreCase)) ?? "Host"
            : "Host";

    private static bool AmbiguousHost(JsonObject root, string options) =>
        root[options] is JsonObject o && o["Headers"] is JsonObject h && h.Count(x => x.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)) > 1;

    /// <summary>
    /// Returns null as soon as a segment is not an object, so a missing parent and a mistyped
    /// parent look the same.
    /// </summary>
    private static JsonNode? Get(JsonObject root, string[] path)
    {
        JsonNode? current = root;
        foreach (string part in path)
        {
            if (current is not JsonObject o) return null;
            current = o[part];
        }
        return current;
    }

    /// <summary>
    /// Walks every segment but the last: a missing parent returns true because Write can create it,
    /// and a non-object parent returns false.
    /// </summary>
    private static bool ParentsEditable(JsonObject root, string[] path)
    {
        JsonNode? current = root;
        foreach (string part in path[..^1])
        {
            if (current is null) return true;
            if (current is not JsonObject o) return false;
            current = o[part];
        }
        return current is null or JsonObject;
    }

    /// <summary>
    /// Creates missing parents only when writing a value; a removal through a missing parent
    /// changes nothing, and a non-object parent throws. After a removal, emptied ancestors are
    /// removed upward, so removing Host from {"TransportOptions":{"Headers":{"Host":"a"}}} also
    /// removes Headers and TransportOptions. The root itself is never removed.
    /// </summary>
    private static void Write(JsonObject root, string[] path, JsonNode? value)
    {
        JsonObject current = root;
        var ancestry = new Stack<(JsonObject Parent, string Name)>();
        foreach (string part in path[..^1])
        {
            if (current[part] is null)
            {
                if (value is null) return;
                current[part] = new JsonObject();
            }
            if (current[part] is not JsonObject next) throw new InvalidOperationException(L.T("The structure cannot be modified."));
            ancestry.Push((current, part));
            current = next;
        }
        string name = path[^1];
        if (value is not null)
        {
            current[name] = value;
            return;
        }
        if (!current.Remove(name)) return;
        while (current.Count == 0 && ancestry.TryPop(out (JsonObject Parent, string Name) parent))
        {
            parent.Parent.Remove(parent.Name);
            current = parent.Parent;
        }
    }
}

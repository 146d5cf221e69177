/*
 * Turns pieces of a share link into validated settings and rejects anything the code does not map.
 * Query splits a link's query string into a case-sensitive dictionary, and ValidateQuery then
 * checks it against the parameter set allowed for the link type, removing the parameters it
 * consumes along the way. XhttpOptions reads the xhttp keys and the embedded "extra" JSON into a
 * JsonObject, and ParsePlugin converts a semicolon-separated plugin string into plugin and
 * pluginOpts entries. The query dictionary is the shared state: Take, Copy and Reject delete keys
 * as they read them, so each later step sees only what earlier steps left. The remaining helpers
 * parse text, integers, booleans and base64, and format manual-import failures.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes instead of substituting, so TryBase64
    /// can turn undecodable payloads into null.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Removes path, host, mode and extra from the query. Keys under extra are renamed where their
    /// names differ and nested objects are rebuilt by the local helpers. Without an extra
    /// parameter, only the copied plain values are returned.
    /// </summary>
    private static JsonObject XhttpOptions(Dictionary<string, string> query)
    {
        // Accepts only JSON true or false; strings such as "true" and numbers are rejected.
        static bool Flag(JsonElement value)
        {
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Rejected();
            return value.GetBoolean();
        }

        // Uses the raw JSON text, so an integral value written with a zero fraction or an exponent
        // is accepted: 5.0 gives 5 and 1e3 gives 1000, while 1.5 or a value outside the long range
        // fails and is rejected.
        static long Integral(JsonElement value) =>
            value.ValueKind != JsonValueKind.Number
            || !long.TryParse(value.GetRawText(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var number)
                ? throw Rejected()
                : number;

        static JsonArray StringArray(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Array) throw Rejected();
            return new JsonArray(value.EnumerateArray().Select(static item => JsonValue.Create(Text(item, false))).ToArray());
        }

        // When a Host value is set elsewhere, a header named Host in any letter case is rejected
        // so the host cannot be given twice.
        static JsonObject Headers(JsonElement value, bool hasHost)
        {
            var node = new JsonObject();
            foreach (var item in Keys(value, null))
            {
                if (hasHost && item.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)) throw Rejected();
                node[item.Key] = Text(item.Value, false);
            }
            return node;
        }

        // Copies the reuse fields, renaming cMaxReuseTimes to cMaxReuses; hKeepAlivePeriod is the
        // only one stored as an integer.
        static JsonObject Reuse(JsonElement value)
        {
            var fields = Keys(value, "enabled maxConnections cMaxReuseTimes hMaxRequestTimes hMaxReusableSecs hKeepAlivePeriod");
            var node = new JsonObject();
            foreach (var (source, destination) in (ReadOnlySpan<(string Source, string Destination)>)
                [
                    ("enabled", "enabled"), ("maxConnections", "maxConnections"),
                    ("cMaxReuseTimes", "cMaxReuses"), ("hMaxRequestTimes", "hMaxRequestTimes"), ("hMaxReusableSecs", "hMaxReusableSecs")
                ])
            {
                if (fields.TryGetValue(source, out var item)) node[destination] = Text(item, true);
            }
            if (fields.TryGetValue("hKeepAlivePeriod", out var keep)) node["hKeepAlivePeriod"] = Integral(keep);
            return node;
        }

        // Builds the separate download settings. The network name is lower-cased and must be
        // empty, tcp, udp or quic.
        static JsonObject Download(JsonElement value)
        {
            var fields = Keys(value, "path port network udp quic xmux");
            var node = new JsonObject();
            if (fields.TryGetValue("path", out var path)) node["path"] = Text(path, false);
            if (fields.TryGetValue("port", out var port)) node["port"] = Integral(port);
            var network = fields.TryGetValue("network", out var networkValue) ? Text(networkValue, false).ToLowerInvariant() : "";
            if (network is not ("" or "tcp" or "udp" or "quic")) throw Rejected();
            // A udp or tcp network gets a socket object with an empty mode; a quic section
            // replaces it below.
            if (network is "udp" or "tcp") node["socket"] = new JsonObject { ["mode"] = "" };
            // Sets udp to true for udp and quic and false for tcp, and leaves it unset when no
            // network is given.
            if (network.Length > 0) node["udp"] = network != "tcp";
            foreach (var protocol in (ReadOnlySpan<string>)["udp", "quic"])
                if (fields.TryGetValue(protocol, out var child))
                {
                    // A udp section requires network udp and a quic section requires network quic,
                    // so both sections can never be accepted together.
                    if (network != (protocol == "udp" ? "udp" : "quic")) throw Rejected();
                    var section = Keys(child, protocol == "udp" ? "maxConnections sendBufferSize publicKey tlsPinnedPeerCertSha256" : "maxConnections sendBufferSize receiveWindow maxIncomingStreams");
                    if (section.TryGetValue("maxConnections", out var limit)) node["maxConnections"] = Text(limit, false);
                    if (section.TryGetValue("sendBufferSize", out var buffer)) node["sndBuf"] = Text(buffer, false);
                    if (protocol == "udp")
                    {
                        if (section.TryGetValue("publicKey", out var key)) node["certificateFingerprint"] = Flag(key);
                        if (section.TryGetValue("tlsPinnedPeerCertSha256", out var pins)) node["tlsPinnedPeerCertSha256"] = StringArray(pins);
                    }
                    else
                    {
                        var socket = new JsonObject();
                        if (section.TryGetValue("receiveWindow", out var receive)) socket["mode"] = Text(receive, false);
                        if (section.TryGetValue("maxIncomingStreams", out var streams)) socket["maxIncomingStreams"] = Text(streams, false);
                        node["socket"] = socket;
                    }
                }
            // Fields from xmux are written into the same download node, so its path overwrites a
            // path set above.
            if (fields.TryGetValue("xmux", out var mux))
            {
                var section = Keys(mux, "path host headers extra");
                foreach (var name in (ReadOnlySpan<string>)["path", "host"])
                    if (section.TryGetValue(name, out var child)) node[name] = Text(child, false);
                // The Host conflict is judged by whether xmux itself contains host, not by the
                // outer settings.
                if (section.TryGetValue("headers", out var headers)) node["headers"] = Headers(headers, section.ContainsKey("host"));
                // Only the session entry inside extra is read; without it nothing is written.
                if (section.TryGetValue("extra", out var extra) && Keys(extra, "session").TryGetValue("session", out var session)) node["session"] = Reuse(session);
            }
            return node;
        }

        var result = new JsonObject();
        // Copy removes each of these keys from the query as it reads it, so an absent key just
        // leaves no entry.
        foreach (var name in new[] { "path", "host", "mode" })
            Copy(query, result, name, name);
        var document = Take(query, "extra");
        if (document == null) return result;
        try
        {
            using var json = JsonDocument.Parse(document);
            // Each key found in the list is mapped below; lookups use the case-sensitive names
            // from this list.
            var extra = Keys(json.RootElement, "noGRPCHeader noSSEHeader scMaxBufferedPosts scMaxEachPostBytes scMinPostsIntervalMs serverMaxHeaderBytes sessionPlacement sessionKey seqPlacement seqKey uplinkDataPlacement uplinkDataKey uplinkChunkSize uplinkHTTPMethod xPaddingBytes xPaddingObfsMode xPaddingKey xPaddingHeader xPaddingPlacement xPaddingMethod session scStreamUpServerSecs headers downloadSettings");
            foreach (var item in new[]
                {
                    ("xPaddingBytes", "xPaddingBytes"), ("scMaxEachPostBytes", "scMaxEachPostBytes"), ("scMinPostsIntervalMs", "scMinPostsIntervalMs"),
                    ("serverMaxHeaderBytes", "serverMaxHeaderBytes"), ("scMaxBufferedPosts", "scMaxBufferedPosts"), ("uplinkChunkSize", "uplinkChunkSize"),
                    ("scStreamUpServerSecs", "scStreamUpServerSecs"), ("sessionPlacement", "sessionPlacement"), ("sessionKey", "sessionKey"),
                    ("seqPlacement", "seqPlacement"), ("seqKey", "seqKey"), ("uplinkDataPlacement", "uplinkDataPlacement"),
                    ("uplinkDataKey", "uplinkDataKey"), ("uplinkHTTPMethod", "uplinkHTTPMethod"), ("xPaddingPlacement", "xPaddingPlacement")
                })
                if (extra.TryGetValue(item.Item1, out var value)) result[item.Item2] = Text(value, true);
            foreach (var item in new[] { ("noGRPCHeader", "noGRPCHeader"), ("noSSEHeader", "noSSEHeader") })
                if (extra.TryGetValue(item.Item1, out var value)) result[item.Item2] = Flag(value);
            // Each tuple lists two alternative input names and one output name. Supplying both
            // inputs is rejected; for example, xPaddingMethod alone is stored as xPaddingObfsMode.
            foreach (var item in new[] { ("xPaddingObfsMode", "xPaddingMethod", "xPaddingObfsMode"), ("xPaddingKey", "xPaddingHeader", "xPaddingKey") })
            {
                if (extra.ContainsKey(item.Item1) && extra.ContainsKey(item.Item2)) throw Rejected();
                if (extra.TryGetValue(item.Item1, out var value) || extra.TryGetValue(item.Item2, out value)) result[item.Item3] = Text(value, false);
            }
            // Host conflicts are checked against the host already copied from the query at the
            // start.
            if (extra.TryGetValue("headers", out var headers)) result["headers"] = Headers(headers, result.ContainsKey("host"));
            if (extra.TryGetValue("session", out var session)) result["session"] = Reuse(session);
            if (extra.TryGetValue("downloadSettings", out var settings)) result["settings"] = Download(settings);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException) { throw Rejected(); }
        return result;
    }

    /// <summary>
    /// Text before the first ';' names the plugin, and "v2ray-plugin" is treated as "shadow-tls".
    /// Each later segment is either key=value or a bare word, which becomes a flag set to true.
    /// </summary>
    private static void ParsePlugin(JsonObject node, string value)
    {
        var separator = value.IndexOf(';');
        var raw = separator < 0 ? value : value[..separator];
        var plugin = raw is "shadow-tls" or "v2ray-plugin" ? "shadow-tls" : raw;
        if (plugin is not ("shadow-tls" or "v2ray" or "v2ray-quic")) throw new InvalidDataException(L.T(E.pluginUnsupported));
        var options = new JsonObject();
        // Without a separator, the start index is past the end, so no options are parsed. A
        // trailing ';' likewise ends the loop.
        for (var index = separator < 0 ? value.Length + 1 : separator + 1; index < value.Length; index++)
        {
            // One buffer holds the key until the first '=' and then holds the value, so any later
            // '=' becomes part of the value.
            var key = new StringBuilder();
            string? field = null;
            for (; index < value.Length; index++)
            {
                var character = value[index];
                if (character == '\\')
                {
                    // Only \\, \:, \; and \= are valid escapes; they add the character itself, so
                    // "path=a\;b" gives the value "a;b". A trailing backslash is malformed.
                    if (++index == value.Length || value[index] is not ('\\' or ':' or ';' or '=')) throw new InvalidDataException(L.T(E.pluginParameterEscapeMalformed));
                    key.Append(value[index]);
                    continue;
                }
                // The outer loop's increment steps past this ';' to start the next segment.
                if (character == ';') break;
                if (character == '=' && field == null)
                {
                    field = key.ToString();
                    key.Clear();
                }
                else key.Append(character);
            }
            var named = field != null;
            var text = key.ToString();
            // A bare word becomes the field name itself. The aliases apply to both forms, so a
            // bare "shadow-tls" sets mode to true and "http=x" sets host.
            field = (field ?? text) switch
            {
                "shadow-tls" => "mode",
                "http" => "host",
                var other => other
            };
            // An empty segment, as in "v2ray;;host=a", yields an empty field name and is rejected
            // here.
            if (field is not ("mode" or "host" or "path" or "udp" or "tls" or "certificateFingerprint")) throw new InvalidDataException(L.T(E.pluginParameterUnsupported));
            if (options.ContainsKey(field)) throw new InvalidDataException(L.T(E.pluginParameterDuplicate));
            // Named udp, tls and certificateFingerprint values must parse as booleans; other named
            // values stay strings. Every bare word stores true.
            options[field] = named
                ? field is "udp" or "tls" or "certificateFingerprint"
                    ? JsonValue.Create(Boolean(text, field))
                    : JsonValue.Create(text)
                : JsonValue.Create(true);
        }
        node["plugin"] = plugin;
        node["pluginOpts"] = options;
    }

    /// <summary>
    /// A leading '?' is dropped and empty segments such as "a=1&amp;&amp;b=2" are skipped. Names
    /// and values are unescaped, and a value may itself contain '='.
    /// </summary>
    private static Dictionary<string, string> Query(string input)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in input.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = part.Split('=', 2);
            var key = Uri.UnescapeDataString(fields[0]);
            var value = Uri.UnescapeDataString(fields.Length > 1 ? fields[1] : "");
            // A segment without '=' is rejected, even though an empty value is allowed, as in
            // "a=".
            if (fields.Length != 2) throw new InvalidDataException(L.T(E.queryParameterMalformed));
            // Duplicates are checked after unescaping, so "a=1&%61=2" is rejected.
            if (!result.TryAdd(key, value)) throw new InvalidDataException(L.T(E.queryParameterDuplicate));
        }
        return result;
    }

    private static void ValidateQuery(string type, Dictionary<string, string> query)
    {
        // Every listed name must be present and is removed. With required true its value must be
        // empty; with false it must be non-empty.
        void Reject(bool required, params string[] names)
        {
            foreach (var name in names)
            {
                if (!query.Remove(name, out var value) || value.Length > 0 == required) throw new InvalidDataException(L.T(E.queryParameterRejected));
            }
        }
        Reject(false, Names.SessionResumeID, Names.SessionResumptionTicket);
        Reject(true, Names.Certificate, "publicKey", "certificateFingerprint");
        Reject(true, Names.Transport, Names.SessionKey);
        Reject(false, Names.EncryptedClientHelloConfigList, Names.EncryptedClientHello, Names.EncryptedClientHelloConfig);
        foreach (var name in new[] { Names.EncryptedClientHello, Names.EncryptedClientHelloConfig })
            if (query.Remove(name, out var value)) query[Names.EncryptedClientHelloConfigList] = value;
        // Builds the allowed name set from space-separated lists, widening it by link type.
        var allowed = new HashSet<string>(C.xhttpCommonShareParameters().Split(' '));
        if (type is not (Names.Vmess or Names.QUIC or Names.Shadowsocks)) allowed.UnionWith(C.grpcShareParameters().Split(' '));
        if (type is Names.Trojan or Names.Hysteria2) allowed.UnionWith(C.tlsShareParameters().Split(' '));
        if (type == Names.QUIC) { allowed.UnionWith(C.conditionalObfuscationShareParameters().Split(' ')); Reject(false, Names.ObfuscationPassword, "mode"); Reject(false, Names.PplPrecheckInterval, Names.PplInterval); }
        if (type == Names.Trojan) allowed.Add(Names.ValidationTls);
        if (type == Names.Vmess) allowed.UnionWith(C.quicShareParameters().Split(' '));
        if (type == Names.Snell)
        {
            allowed.UnionWith(C.snellShareParameters().Split(' '));
            foreach (var name in new[] { Names.ObfsHost, Names.ObfsUri })
                if (query.ContainsKey(name) && query.ContainsKey(name + Names.LegacySuffix)) throw new InvalidDataException(L.T(E.snellParameterConflict));
        }
        if (type == Names.Tuic) allowed.UnionWith(C.tuicShareParameters().Split(' '));
        if (type == Names.WireGuard) allowed.UnionWith(C.wireGuardShareParameters().Split(' '));
        var extra = new HashSet<string>();
        if (type is Names.Trojan or Names.Hysteria2 or Names.VLESS)
        {
            allowed.Add(Names.Network);
            // Defaults apply only to these lookups and are never written back. A missing network
            // counts as RAW and a missing mode as "tcp".
            var network = query.GetValueOrDefault(Names.Network, Names.RAW);
            var mode = query.GetValueOrDefault(Names.HTTPMode, "tcp");
            if (network == Names.RAW)
            {
                allowed.Add(Names.HTTPMode);
                if (mode == Names.StreamUp) allowed.UnionWith(C.xhttpRawShareParameters().Split(' '));
                else
                {
                    // Inferred parameters are allowed but may only appear empty; they are removed
                    // and checked again after the general pass.
                    extra.UnionWith(C.xhttpInferredShareParameters().Split(' '));
                    allowed.UnionWith(extra);
                    allowed.Add(Names.Extra);
                    // A supplied Extra value must be exactly "tcp"; it is removed either way, so
                    // it never reaches the general check.
                    if (query.TryGetValue(Names.Extra, out var extraValue) && extraValue != "tcp") throw new InvalidDataException(L.T(E.xhttpExtraModeConflict));
                    query.Remove(Names.Extra);
                }
            }
            if (network is Names.HTTP2 or Names.HTTP3 or Names.StreamUp or Names.Stream) allowed.UnionWith(C.xhttpH2H3ShareParameters().Split(' '));
            if (network == Names.HTTPS) allowed.Add(Names.StreamParameters);
            if (network == Names.StreamUp) allowed.Add(Names.XhttpUplinkHTTPMethod);
            if (network == Names.HTTP2) allowed.UnionWith(C.xhttpHTTPSStreamShareParameters().Split(' '));
            if (network == Names.PacketUp && type == Names.Trojan) allowed.UnionWith(C.xhttpRandomizedUploadShareParameters().Split(' '));
        }
        foreach (var item in query)
            if (!allowed.Contains(item.Key) || item.Value.Length == 0 && !extra.Contains(item.Key)) throw new InvalidDataException(L.T(E.queryParameterMalformed));
        foreach (var name in extra) if (query.Remove(name, out var value) && value.Length > 0) throw new InvalidDataException(L.T(E.fixedQueryParameterRejected));
        // These checks read the lowercase "network" key, and they run after the inferred
        // parameters have been removed.
        if (query.TryGetValue("network", out var network2))
        {
            if (network2 == "tcp" && type is Names.VLESS or Names.Snell or Names.Tuic or Names.WireGuard or Names.Socks) throw new InvalidDataException(L.T(E.xhttpHttp1Rejected));
            if (network2 == "quic" && type is not (Names.Trojan or Names.Hysteria2)) throw new InvalidDataException(L.T(E.xhttpHttp3Rejected));
        }
        // The dependencies are chained: the no-gRPC header needs network quic, and either SSE
        // header needs the no-gRPC header.
        if (query.ContainsKey(Names.XhttpNoGRPCHeader) && query.GetValueOrDefault("network") != "quic") throw new InvalidDataException(L.T(E.quicNetworkRequired));
        if ((query.ContainsKey(Names.XhttpNoSSEHeader) || query.ContainsKey(Names.XhttpSseHeader)) && !query.ContainsKey(Names.XhttpNoGRPCHeader)) throw new InvalidDataException(L.T(E.grpcStreamingConflict));
        if (query.ContainsKey(Names.XhttpDownloadSettings) && !query.ContainsKey(Names.XhttpRaw)) throw new InvalidDataException(L.T(E.rawXhttpAliasRequired));
        if (query.TryGetValue(Names.TransportNetwork, out var transportNetwork) && transportNetwork is not (Names.H2 or Names.H3 or Names.TransportQuic or Names.Grpc or Names.WebSocket)) throw new InvalidDataException(L.T(E.tlsTransportNetworkInvalid));
    }

    /// <summary>
    /// Reads and consumes a key in one step, so a parameter handled here is not seen by later
    /// passes.
    /// </summary>
    private static string? Take(Dictionary<string, string> query, string key) => query.Remove(key, out var value) ? value : null;
    private static void Copy(Dictionary<string, string> query, JsonObject target, string source, string destination) { if (Take(query, source) is { } value) target[destination] = value; }

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(static x => JsonValue.Create(x)).ToArray());
    /// <summary>
    /// A missing key, a JSON null and an empty string all give the fallback.
    /// </summary>
    private static string Text(JsonObject node, string key, string fallback = "") => node[key]?.ToString() is { Length: > 0 } value ? value : fallback;
    /// <summary>
    /// Accepts an invariant-culture integer in the inclusive range min to max. Anything else throws
    /// with the field name in the message.
    /// </summary>
    private static int Integer(string text, string field, int min, int max) => !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max ? throw new InvalidDataException(L.F(E.integerInvalid, field)) : value;
    /// <summary>
    /// Lower-cases first, so matching against the accepted words ignores letter case.
    /// </summary>
    private static bool Boolean(string text, string field) => text.ToLowerInvariant() switch { Names.True or Names.BinaryTrue or Names.On => true, Names.False or Names.BinaryFalse or Names.Zero => false, _ => throw new InvalidDataException(L.F(E.booleanInvalid, field)) };
    private static string? TryBase64(string text)
    {
        try
        {
            // Removes all whitespace and maps the URL-safe alphabet to the standard one, then pads
            // to a multiple of four. Ten characters get "==", eight get none, and nine get "===",
            // which fails to decode and yields null.
            var encoded = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).Replace('-', '+').Replace('_', '/');
            return StrictUtf8.GetString(Convert.FromBase64String(encoded + new string('=', (4 - encoded.Length % 4) % 4)));
        }
        catch (Exception error) when (error is FormatException or DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// Lists each recorded failure on its own line as prefix, line number, colon and reason.
    /// </summary>
    internal static string ManualImportFailures(ManualShareSummary summary)
    {
        var prefix = summary.DecodedBase64 ? L.T(E.manualImportDecodedBase64) : "";
        var message = string.Join(Environment.NewLine, summary.Failures.Select(failure => prefix + failure.LineNumber + C.colon() + failure.Reason));
        // Adds a summary when more lines were rejected than listed; for example, 12 rejected lines
        // with 10 listed pass 2 and 12.
        if (summary.RejectedLineCount > summary.Failures.Count) message += L.F(E.manualImportFailureSummary, summary.RejectedLineCount - summary.Failures.Count, summary.RejectedLineCount);
        return message;
    }
}

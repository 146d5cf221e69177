/*
 * Checks a core configuration given as JSON text and returns the parsed tree, throwing
 * InvalidDataException on the first problem it finds. Validate caps size and depth, limits
 * top-level keys and a few enum values, then walks proxies, providers, rules, groups, the section
 * Dns checks, extra inbounds and other sections. While walking it rewrites nodes in place: field
 * names are folded, and listener addresses and port lists are normalised, so callers must keep the
 * returned object. ValidateProviderPayloadChange and TryCopyRoutingUpdate compare a candidate with
 * a current tree, and use RequiredGeoData so that the set of needed geo files cannot change.
 * Further helpers gather listening ports for the controller-port check and decide whether a core
 * API path may be passed on.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dordator.Shared;

/// <summary>
/// All state is static and read-only after type initialisation, so concurrent calls share only the
/// key sets below.
/// </summary>
public static class CoreConfigurationPolicy
{
    /// <summary>Fingerprint seed of a plan that runs on the bundled geo data alone.</summary>
    public const string DefaultGeoFingerprintSeed = "default-geo:" + MihomoDistribution.DeclaredPackageId;
    /// <summary>The client's manifest resource that maps each bundled geo file to its SHA-256.</summary>
    public const string DefaultGeoHashesResource = "Dordator.Client.Resources.DefaultGeoHashes.json";
    /// <summary>
    /// Each set comes from one space-separated string via Keys and compares ordinally, so lookups
    /// are case-sensitive. Mixed-case input still matches only because RemoveCaseEquivalentFields
    /// folds field names first.
    /// </summary>
    private static readonly HashSet<string> TopKeys = Keys(ej.gb.bM());
    private static readonly HashSet<string> ProxyTypes = Keys(ej.gb.bm());
    private static readonly HashSet<string> Plugins = Keys(ej.gb.bN());
    /// <summary>
    /// Fields rejects any field whose name is in this set, at every depth it reaches.
    /// </summary>
    private static readonly HashSet<string> DangerousFields = Keys(ej.gb.bn());
    private static readonly HashSet<string> UrlPathParents = Keys(ej.gb.bO());
    private static readonly HashSet<string> DataMaps = Keys(ej.gb.bo());
    private static readonly HashSet<string> ListenerTypes = Keys(ej.gb.bP());
    /// <summary>The key that opens the core's listeners beyond loopback.</summary>
    public const string AllowLan = "allow-lan";
    /// <summary>The provider sections, a provider's type key, and the provider types the client's refresh names.</summary>
    public const string ProxyProvidersKey = "proxy-providers";
    public const string RuleProvidersKey = "rule-providers";
    public const string TypeKey = "type";
    public const string InlineType = "inline";
    public const string HttpProxyProviderType = "http";

    /// <summary>
    /// Parse throws InvalidDataException itself, and those pass straight through. The filter
    /// catches what typed reads and decoding raise instead: GetValue on a wrong-typed node, bad
    /// base64, overflow and parse errors. It rewraps them with the original as the inner exception,
    /// so callers only have to handle one exception type.
    /// </summary>
    public static JsonObject Validate(string json)
    {
        try { return Parse(json); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or FormatException or ArgumentException or OverflowException)
        { throw new InvalidDataException(ej.gb.f(), ex); }
    }

    /// <summary>
    /// Accepts the candidate only if it differs from current solely inside the payloads of
    /// providers in the two provider sections. It checks this by cloning the candidate and copying
    /// each current payload into the clone. The clone must then deep-equal current.
    /// </summary>
    public static JsonObject ValidateProviderPayloadChange(JsonObject current, string json)
    {
        var candidate = Validate(json);
        var expected = candidate.DeepClone().AsObject();
        var externalKeys = 0;
        foreach (var section in new[] { ej.gb.G(), ej.gb.g() })
        {
            // A section missing on both sides is skipped. If it is present on either side, both
            // must be objects with the same count.
            if (current[section] is null && candidate[section] is null) continue;
            if (current[section] is not JsonObject currentSection ||
                candidate[section] is not JsonObject candidateSection ||
                currentSection.Count != candidateSection.Count)
                throw new InvalidDataException(ej.gb.H());
            var expectedSection = expected[section]!.AsObject();
            foreach (var item in currentSection)
            {
                // Each current provider must exist under the same key in the candidate, and both
                // must carry the one accepted type. Combined with the equal counts, this makes the
                // key sets identical.
                if (item.Value is not JsonObject currentProvider || candidateSection[item.Key] is not JsonObject candidateProvider ||
                    currentProvider[ej.gb.h()]?.GetValue<string>() != ej.gb.I() ||
                    candidateProvider[ej.gb.h()]?.GetValue<string>() != ej.gb.I())
                    throw new InvalidDataException(ej.gb.i());
                // After this overwrite, any remaining difference between the clone and current
                // lies outside provider payloads.
                expectedSection[item.Key]![ej.gb.J()] = currentProvider[ej.gb.J()]?.DeepClone();
                externalKeys++;
            }
        }
        // At least one provider must have been compared; otherwise there is no payload that could
        // legitimately change.
        if (externalKeys == 0) throw new InvalidDataException(ej.gb.j());
        // For example, if the candidate also edited the rules list, the clone still holds the new
        // rules and this comparison fails.
        if (!JsonNode.DeepEquals(current, expected))
            throw new InvalidDataException(ej.gb.K());
        // A payload edit still cannot add or drop a geo-file requirement, such as one coming from
        // a matching rule-provider payload.
        if (!RequiredGeoData(current).ToHashSet(StringComparer.Ordinal)
            .SetEquals(RequiredGeoData(candidate)))
            throw new InvalidDataException(ej.gb.k());
        return candidate;
    }

    /// <summary>
    /// Returns false and leaves destination untouched unless the geo requirements match and every
    /// differing top-level key is one of six allowed keys. For each such key, destination must
    /// still hold exactly what previous had. All keys are checked before anything is written, so
    /// the copy is all-or-nothing. If no key differs, it returns true and changes nothing.
    /// </summary>
    public static bool TryCopyRoutingUpdate(JsonObject previous, JsonObject candidate, JsonObject destination)
    {
        if (!RequiredGeoData(previous).ToHashSet(StringComparer.Ordinal)
            .SetEquals(RequiredGeoData(candidate))) return false;
        var keys = previous.Select(p => p.Key).Union(candidate.Select(p => p.Key), StringComparer.Ordinal)
            .Where(key => !JsonNode.DeepEquals(previous[key], candidate[key]))
            .ToArray();
        if (keys.Any(key => !(key == ej.gb.r() || key == ej.gb.T() || key == ej.gb.S() || key == ej.gb.s() ||
                              key == ej.gb.G() || key == ej.gb.g()) ||
                            !JsonNode.DeepEquals(previous[key], destination[key])))
            return false;
        foreach (var key in keys)
        {
            // A key present only in previous is removed from destination. Otherwise destination
            // receives a deep clone, so it does not share nodes with candidate.
            if (candidate.ContainsKey(key)) destination[key] = candidate[key]?.DeepClone();
            else destination.Remove(key);
        }
        return true;
    }

    public static void ValidateControllerPort(JsonObject configuration, int? controllerPort,
        RewriteRoute? rewrite = null)
    {
        // A null controller port means there is nothing to check.
        if (controllerPort is not { } port) return;
        if (port is < 1 or > 65535) throw new InvalidDataException(ej.gb.L());
        // For example, port 7890 collides when the configuration sets no main port, because
        // RuntimeListenerPorts then assumes 7890.
        if (RuntimeListenerPorts(configuration, rewrite).Contains(port))
            throw new InvalidDataException(ej.gb.l());
    }

    /// <summary>
    /// The result is the union of the additional inbound ports, the main port (7890 when absent),
    /// the port of the listen address in the section Dns validates when it parses as an endpoint,
    /// and both rewrite ports. AdditionalInboundPorts can throw on a malformed legacy port value.
    /// </summary>
    public static HashSet<int> RuntimeListenerPorts(JsonObject configuration, RewriteRoute? rewrite)
    {
        var result = AdditionalInboundPorts(configuration).ToHashSet();
        result.Add(configuration[ej.gb.M()]?.GetValue<int>() ?? 7890);
        var inboundAddress = configuration[ej.gb.m()]?[ej.gb.N()]?.GetValue<string>();
        if (inboundAddress is not null && IPEndPoint.TryParse(inboundAddress, out var inboundEndPoint))
            result.Add(inboundEndPoint.Port);
        if (rewrite is not null)
        {
            result.Add(rewrite.Port);
            result.Add(rewrite.UpstreamPort);
        }
        return result;
    }

    private static JsonObject Parse(string json)
    {
        // The 16 MiB cap is measured in UTF-8 bytes before parsing, and the parser also stops at
        // nesting depth 40.
        if (Encoding.UTF8.GetByteCount(json) > 16 * 1024 * 1024) throw new InvalidDataException(ej.gb.d());
        var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 40 }) as JsonObject
            ?? throw new InvalidDataException(ej.gb.n());
        // The root is not case-folded before this check, so top-level keys must match the
        // allowlist exactly.
        Unknown(root, TopKeys, ej.gb.O());
        // GetValue<int> throws on a non-integer; Validate turns that into InvalidDataException.
        var port = root[ej.gb.M()]?.GetValue<int>() ?? 7890;
        if (port is < 1 or > 65535) throw new InvalidDataException(ej.gb.o());
        var mode = root[ej.gb.P()]?.GetValue<string>();
        if (mode is not null && mode != ej.gb.p() && mode != ej.gb.Q() && mode != ej.gb.q())
            throw new InvalidDataException(ej.gb.R());
        // Every section below is optional, but a section that is present must have the expected
        // shape.
        var proxies = root[ej.gb.r()]; if (proxies is not null) Proxies(proxies);
        // Proxy-provider payloads are checked as proxy lists, and rule-provider payloads as string
        // arrays.
        Providers(root, ej.gb.G(), true); Providers(root, ej.gb.g(), false);
        var rules = root[ej.gb.S()]; if (rules is not null) StringArray(rules, ej.gb.S());
        // The sub-rules section must be an object whose every value is a string array.
        var subRules = root[ej.gb.s()]; if (subRules is not null) foreach (var subRule in Object(subRules, ej.gb.s())) StringArray(subRule.Value, ej.gb.s());
        var groups = root[ej.gb.T()]; if (groups is not null) foreach (var group in Array(groups, ej.gb.T())) Fields(Object(group, ej.gb.t()), ej.gb.t(), ej.gb.U());
        var dns = root[ej.gb.m()]; if (dns is not null) Dns(Object(dns, ej.gb.m()));
        AdditionalInbounds(root);
        var sniffer = root[ej.gb.u()]; if (sniffer is not null) Fields(Object(sniffer, ej.gb.u()), ej.gb.u(), ej.gb.U());
        // These two sections are checked only for their own keys; their values are not inspected
        // further.
        var section = root[ej.gb.V()]; if (section is not null) Unknown(Object(section, ej.gb.V()), Keys(ej.gb.v()), ej.gb.V());
        var tun = root[ej.gb.W()]; if (tun is not null) Unknown(Object(tun, ej.gb.W()), Keys(ej.gb.w()), ej.gb.X());
        // This value is only type-checked as a boolean here; RequiredGeoData reads it to choose
        // the IP file.
        var geodataMode = root[ej.gb.x()]; if (geodataMode is not null) _ = geodataMode.GetValue<bool>();
        var logLevel = root[ej.gb.Y()]?.GetValue<string>();
        if (logLevel is not null && logLevel != ej.gb.y() && logLevel != ej.gb.Z())
            throw new InvalidDataException(ej.gb.z());
        return root;
    }

    /// <summary>
    /// Seeds the occupied ports with the main port (default 7890) and any listen-address port, then
    /// the non-zero legacy ports, then each listener's ports. Any port seen twice throws, both
    /// across sources and within listeners. Each listener is also normalised in place: names
    /// folded, address defaulted and written back, and ports rewritten in ascending order.
    /// </summary>
    private static void AdditionalInbounds(JsonObject root)
    {
        var occupied = new HashSet<int> { root[ej.gb.M()]?.GetValue<int>() ?? 7890 };
        var inboundAddress = root[ej.gb.m()]?[ej.gb.N()]?.GetValue<string>();
        // An empty or unparsable address adds nothing here; Dns decides whether it is acceptable.
        if (inboundAddress is { Length: > 0 } && IPEndPoint.TryParse(inboundAddress, out var inboundEndPoint))
            _ = occupied.Add(inboundEndPoint.Port);
        foreach (var key in new[] { ej.gb.bb(), ej.gb.bC() })
            AddLegacyPort(root[key], ref occupied);
        var listenersNode = root[ej.gb.bd()];
        if (listenersNode is null) return;
        var listeners = Array(listenersNode, ej.gb.bd());
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in listeners)
        {
            var listener = Object(node, ej.gb.be());
            RemoveCaseEquivalentFields(listener);
            var id = listener[ej.gb.aB()]?.GetValue<string>() ?? ej.gb.U();
            // The listener id must be non-blank, at most 512 characters, free of control
            // characters, unique among listeners, and must not start with the reserved prefix.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 512 || id.Any(char.IsControl) ||
                !ids.Add(id) || id.StartsWith(ej.gb.bF(), StringComparison.Ordinal))
                throw new InvalidDataException(ej.gb.bf());
            var kind = listener[ej.gb.h()]?.GetValue<string>() ?? ej.gb.U();
            // Three types are rejected, each with its own message, before the general
            // ListenerTypes allowlist is applied.
            if (kind == ej.gb.W()) throw new InvalidDataException(ej.gb.bG());
            if (kind == ej.gb.bg() || kind == ej.gb.bH()) throw new InvalidDataException(ej.gb.bh());
            if (!ListenerTypes.Contains(kind)) throw new InvalidDataException(ej.gb.bI());
            var address = listener[ej.gb.N()]?.GetValue<string>() ?? ej.gb.bi();
            // Both an absent address and an empty one fall back to the same default, which must
            // still parse as an IP address.
            if (address.Length == 0) address = ej.gb.bi();
            if (!IPAddress.TryParse(address, out _))
                throw new InvalidDataException(ej.gb.bJ());
            listener[ej.gb.N()] = address;
            var ports = PortValue(listener[ej.gb.bb()]);
            foreach (var port in ports) AddPort(port, ref occupied);
            // For example, "9002, 9000-9001" becomes the three ports joined in the order 9000,
            // 9001, 9002.
            listener[ej.gb.bb()] = string.Join(ej.gb.bj(), ports.Order());
            Fields(listener, ej.gb.be(), ej.gb.ap());
        }
    }

    /// <summary>
    /// Takes a JSON string or number; a missing node or any other kind throws. The text is a
    /// comma-separated list of single ports or low-high ranges. For example, "80, 100-102" gives
    /// {80, 100, 101, 102}. "102-100", "0-5", "1-2-3", an empty string and "80,80" all throw.
    /// NumberStyles.None rejects signs, decimals and inner spaces, so the number 80.0 fails.
    /// </summary>
    private static IReadOnlyCollection<int> PortValue(JsonNode? value)
    {
        var text = value?.GetValueKind() switch
        {
            JsonValueKind.String => value!.GetValue<string>(),
            JsonValueKind.Number => value!.ToJsonString(),
            _ => throw new InvalidDataException(ej.gb.bK())
        };
        var result = new HashSet<int>();
        foreach (var rawPart in text.Split(','))
        {
            var bounds = rawPart.Trim().Split('-');
            if (bounds.Length is < 1 or > 2 ||
                !int.TryParse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture, out var low))
                throw new InvalidDataException(ej.gb.bK());
            var high = low; if (bounds.Length == 2 &&
                !int.TryParse(bounds[1], NumberStyles.None, CultureInfo.InvariantCulture, out high))
                throw new InvalidDataException(ej.gb.bk());
            // The bound is 1 to 65535, and high must not be below low; a single port uses low as
            // high.
            if (low is < 1 or > 65535 || high < low || high > 65535)
                throw new InvalidDataException(ej.gb.bL());
            for (var port = low; port <= high; port++)
                if (!result.Add(port)) throw new InvalidDataException(ej.gb.bl());
        }
        return result;
    }

    private static void AddPort(int port, ref HashSet<int> occupied)
    {
        if (port is < 1 or > 65535) throw new InvalidDataException(ej.gb.br());
        // A duplicate port across any listener source is rejected here.
        if (!occupied.Add(port)) throw new InvalidDataException(ej.gb.bS());
    }

    private static void AddLegacyPort(JsonNode? node, ref HashSet<int> occupied)
    {
        if (node is null) return;
        var port = node.GetValue<int>();
        // Zero means the legacy port is off, so it is not recorded. GetValue<int> throws if the
        // value is not an integer.
        if (port != 0) AddPort(port, ref occupied);
    }

    private static void Proxies(JsonNode node)
    {
        foreach (var raw in Array(node, ej.gb.r()))
        {
            var proxy = Object(raw, ej.gb.aA());
            RemoveCaseEquivalentFields(proxy);
            // The type is matched lower-cased and written back lower-cased, so later code sees
            // only the canonical form.
            var type = proxy[ej.gb.h()]?.GetValue<string>()?.ToLowerInvariant() ?? ej.gb.U();
            if (!ProxyTypes.Contains(type)) throw new InvalidDataException(ej.gb.aa());
            // This field must be a non-blank string.
            if (string.IsNullOrWhiteSpace(proxy[ej.gb.aB()]?.GetValue<string>())) throw new InvalidDataException(ej.gb.ab());
            proxy[ej.gb.h()] = type;
            Fields(proxy, ej.gb.aA(), type);
            Transport(proxy, type);
        }
    }

    /// <summary>
    /// Only three proxy types have their network checked. When the network key is absent, it
    /// defaults to a fixed value. When present, it must be a string, so a JSON null throws. One
    /// network value is rewritten into another with a TLS flag forced on. The result must then
    /// appear in the per-type table below.
    /// </summary>
    private static void Transport(JsonObject obj, string type)
    {
        if (type != ej.gb.aC() && type != ej.gb.ac() && type != ej.gb.aD()) return;
        string? network = ej.gb.ad();
        if (obj.TryGetPropertyValue(ej.gb.aE(), out var networkNode))
        {
            if (networkNode is not JsonValue value || !value.TryGetValue<string>(out network))
                throw new InvalidDataException(ej.gb.ae());
        }
        if (network == ej.gb.aF())
        {
            var tls = obj[ej.gb.af()] is null ? new JsonObject() : Object(obj[ej.gb.af()], ej.gb.af());
            tls[ej.gb.aG()] = true;
            // A newly created TLS object has no parent until it is attached here; an existing one
            // is already in the tree.
            if (tls.Parent is null) obj[ej.gb.af()] = tls;
            obj[ej.gb.aE()] = network = ej.gb.ag();
        }
        var supported = type == ej.gb.aC()
            ? network == "" || network == ej.gb.ad() || network == ej.gb.aH() || network == ej.gb.ag() ||
              network == ej.gb.ah() || network == ej.gb.aI() || network == ej.gb.ai() || network == ej.gb.aJ() ||
              network == ej.gb.aj()
            : type == ej.gb.ac()
                ? network == "" || network == ej.gb.ad() || network == ej.gb.ag() || network == ej.gb.ah() ||
                  network == ej.gb.aI() || network == ej.gb.ai() || network == ej.gb.aK()
                : network == "" || network == ej.gb.ad() || network == ej.gb.ag() || network == ej.gb.ai();
        if (!supported) throw new InvalidDataException(ej.gb.ak());
    }

    /// <summary>
    /// Walks an object recursively. The field name becomes the kind for nested objects, while the
    /// context is passed down unchanged. One kind gets a strict key allowlist instead of name
    /// folding. Each field is then screened for banned names, place-dependent fields, the plugin
    /// value, key and certificate strings, and an endpoint URL.
    /// </summary>
    private static void Fields(JsonObject obj, string kind, string context)
    {
        if (kind == ej.gb.aL()) Unknown(obj, Keys(ej.gb.al()), ej.gb.aM());
        else RemoveCaseEquivalentFields(obj);
        foreach (var field in obj.ToArray())
        {
            var name = field.Key; if (DangerousFields.Contains(name) || name.EndsWith(ej.gb.am(), StringComparison.Ordinal))
                throw new InvalidDataException(ej.gb.aN() + name + ej.gb.an());
            // This field is allowed only under the parents in UrlPathParents or in two specific
            // kind-and-context pairs.
            if (name == ej.gb.aO() && !UrlPathParents.Contains(kind) &&
                (kind != ej.gb.ao() || context != ej.gb.aP()) &&
                (context != ej.gb.ap() || kind != ej.gb.aQ()))
                throw new InvalidDataException(ej.gb.aq());
            if (name == ej.gb.aR() && (context != ej.gb.aP() || !Plugins.Contains(field.Value?.GetValue<string>() ?? ej.gb.U())))
                throw new InvalidDataException(ej.gb.ar());
            if (name == ej.gb.aS() || name == ej.gb.@as() || name == ej.gb.aT() || name == ej.gb.at() ||
                context == ej.gb.aU() && (name == ej.gb.au() || name == ej.gb.aV()) ||
                context == ej.gb.ap() && (name == ej.gb.av() || name == ej.gb.aW()))
            {
                var value = field.Value?.GetValue<string>() ?? ej.gb.U();
                if (name == ej.gb.at() && context == ej.gb.aw() && kind == ej.gb.aA())
                {
                    // The decoded key must be exactly 32 bytes. Invalid base64 throws
                    // FormatException, which Validate wraps.
                    if (Convert.FromBase64String(value).Length != 32) throw new InvalidDataException(ej.gb.aX());
                }
                else if (name == ej.gb.at() && context == ej.gb.ax() && kind == ej.gb.aA()) CertificatePair(value);
                else if (context == ej.gb.ap() && name == ej.gb.at() && kind == ej.gb.aY())
                {
                    // Converts base64url to base64 by mapping '-' and '_' and padding to a
                    // multiple of four. For example, a 43-character key pads to 44 characters and
                    // decodes to 32 bytes.
                    if (Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '=')).Length != 32)
                        throw new InvalidDataException(ej.gb.ay());
                }
                else if (value.Length != 0 && !PemCertificates(value)) throw new InvalidDataException(ej.gb.aZ());
            }
            if (context == ej.gb.ap() && name == ej.gb.az() && field.Value?.GetValue<string>() is { Length: > 0 } endpointText)
                if (!Uri.TryCreate(endpointText, UriKind.Absolute, out var endpoint) ||
                    (endpoint.Scheme != ej.gb.aI() && endpoint.Scheme != ej.gb.BA()) || endpoint.Host.Length == 0)
                    throw new InvalidDataException(ej.gb.Ba());
            // Values named in DataMaps, and one object-valued field in one context, are not
            // walked, so their inner keys are never screened.
            if (!DataMaps.Contains(name) && !(context == ej.gb.ap() && name == ej.gb.BB() && field.Value is JsonObject))
            {
                if (field.Value is JsonObject entry) Fields(entry, name, context);
                else if (field.Value is JsonArray entries)
                    foreach (var item in entries) if (item is JsonObject typed) Fields(typed, name, context);
            }
        }
    }

    /// <summary>
    /// Decodes base64 and imports the result as an EC private key. The import must consume every
    /// byte, so trailing data is rejected. The decoded buffer is zeroed in the finally block on
    /// both success and failure.
    /// </summary>
    private static void CertificatePair(string pem)
    {
        byte[]? key = null;
        try
        {
            key = Convert.FromBase64String(pem);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportECPrivateKey(key, out var read);
            if (read != key.Length) throw new InvalidDataException(ej.gb.Bb());
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        { throw new InvalidDataException(ej.gb.BC(), ex); }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Each provider must be an object of the one type that ValidateProviderPayloadChange also
    /// requires. Its keys are checked against a proxy or rule allowlist. Its payload is required,
    /// capped at 16 MiB of serialized JSON, and checked as a proxy list or a string array. Optional
    /// filter and override objects have allowlists of their own.
    /// </summary>
    private static void Providers(JsonObject root, string name, bool proxy)
    {
        var node = root[name]; if (node is null) return;
        foreach (var provider in Object(node, name))
        {
            var item = Object(provider.Value, name);
            RemoveCaseEquivalentFields(item);
            if (item[ej.gb.h()]?.GetValue<string>() != ej.gb.I()) throw new InvalidDataException(ej.gb.Bc());
            Unknown(item, proxy ? Keys(ej.gb.Bd()) : Keys(ej.gb.BD()), name);
            var payload = item[ej.gb.J()] ?? throw new InvalidDataException(ej.gb.BE());
            if (Encoding.UTF8.GetByteCount(payload.ToJsonString()) > 16 * 1024 * 1024) throw new InvalidDataException(ej.gb.Be());
            if (proxy) Proxies(payload); else StringArray(payload, name);
            var filter = item[ej.gb.BF()]; if (filter is not null)
            {
                var typed = Object(filter, ej.gb.BF()); RemoveCaseEquivalentFields(typed);
                Unknown(typed, Keys(ej.gb.Bf()), ej.gb.BF()); Fields(typed, ej.gb.BF(), ej.gb.U());
            }
            var overrideNode = item[ej.gb.BG()]; if (overrideNode is not null)
            {
                var typed = Object(overrideNode, ej.gb.BG()); RemoveCaseEquivalentFields(typed);
                Unknown(typed, Keys(ej.gb.Bg()), ej.gb.BG());
            }
        }
    }

    private static void Dns(JsonObject dns)
    {
        Unknown(dns, Keys(ej.gb.BH()), ej.gb.m());
        var address = dns[ej.gb.N()]?.GetValue<string>();
        if (address is { Length: > 0 } && (!IPEndPoint.TryParse(address, out var endPoint) ||
                                           endPoint.Port is < 1 or > 65535))
            throw new InvalidDataException(ej.gb.Bh());
        if (dns[ej.gb.BI()] is { } filterNode)
            Unknown(Object(filterNode, ej.gb.BI()), Keys(ej.gb.Bi()), ej.gb.BI());
        // Each of these six fields must be a string array when present.
        foreach (var name in new[] { ej.gb.BJ(), ej.gb.Bj(), ej.gb.BK(), ej.gb.Bk(), ej.gb.BL(), ej.gb.Bl() })
            if (dns[name] is { } node) StringArray(node, name);
    }

    /// <summary>
    /// Collects the geo files a configuration needs by running three case-insensitive patterns over
    /// the rules, sub-rules, four sniffer lists, and payloads of rule providers whose marked field
    /// matches. When a boolean in the section Dns validates is true, it also scans one list, the
    /// keys of two policy objects, and the fallback settings. The result is unordered, so callers
    /// compare it as a set.
    /// </summary>
    public static IReadOnlyCollection<string> RequiredGeoData(JsonObject root)
    {
        var required = new HashSet<string>(StringComparer.Ordinal);
        // The boolean type-checked in Parse chooses which IP file name a match adds.
        var ipFile = (root[ej.gb.x()]?.GetValue<bool>() ?? false) ? ej.gb.Bm() : ej.gb.BM();
        MatchList(root[ej.gb.S()]);
        if (root[ej.gb.s()] is JsonObject subRules)
            foreach (var subRule in subRules) MatchList(subRule.Value);
        if (root[ej.gb.u()] is JsonObject sniffer)
            foreach (var key in new[] { ej.gb.BN(), ej.gb.Bn(), ej.gb.BO(), ej.gb.Bo() })
                MatchList(sniffer[key]);
        if (root[ej.gb.g()] is JsonObject ruleProviders)
            foreach (var provider in ruleProviders)
                if (provider.Value is JsonObject item && item[ej.gb.BP()]?.GetValue<string>() == ej.gb.Bp())
                    MatchList(item[ej.gb.J()]);
        if (root[ej.gb.m()] is JsonObject dns && (dns[ej.gb.BQ()]?.GetValue<bool>() ?? false))
        {
            MatchList(dns[ej.gb.Bl()]);
            foreach (var key in new[] { ej.gb.Bq(), ej.gb.BR() })
                if (dns[key] is JsonObject policy)
                    foreach (var entry in policy) Match(entry.Key);
            if (dns[ej.gb.Bj()] is JsonArray fallback && fallback.Count > 0)
            {
                var filter = dns[ej.gb.BI()] as JsonObject;
                // The IP file is added unless a filter exists and its flag is explicitly false; a
                // missing filter or a missing flag counts as true.
                if (filter is null || filter[ej.gb.Br()]?.GetValue<bool>() != false) required.Add(ipFile);
                if (filter?[ej.gb.BS()] is JsonArray sites && sites.Count > 0) required.Add(ej.gb.Bs());
            }
        }
        return required;

        void Match(string? text)
        {
            if (text is null) return;
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            // A single string can add up to three files.
            if (Regex.IsMatch(text, ej.gb.bp(), options)) required.Add(ej.gb.Bs());
            if (Regex.IsMatch(text, ej.gb.bQ(), options)) required.Add(ipFile);
            if (Regex.IsMatch(text, ej.gb.bq(), options)) required.Add(ej.gb.bR());
        }

        void MatchList(JsonNode? node)
        {
            // Non-array nodes are ignored. A non-string element throws from GetValue.
            if (node is not JsonArray items) return;
            foreach (var item in items) Match(item?.GetValue<string>());
        }
    }

    /// <summary>
    /// The trimmed text must be a run of PEM blocks with only whitespace between them. Each block
    /// must start at offset 0 of what remains, so any leading junk fails. A value that is blank
    /// after trimming returns false.
    /// </summary>
    private static bool PemCertificates(string value)
    {
        var remaining = value.AsSpan().Trim(); var any = false;
        while (!remaining.IsEmpty)
        {
            if (!PemEncoding.TryFind(remaining, out var entry) ||
                entry.Location.Start.GetOffset(remaining.Length) != 0) return false;
            any = true;
            remaining = remaining[entry.Location.End.GetOffset(remaining.Length)..].Trim();
        }
        return any;
    }

    /// <summary>
    /// Folds each key to its canonical form by replacing '_' with '-' and lower-casing. The first
    /// pass rejects two keys that fold to the same name, such as "Foo_Bar" and "foo-bar", so the
    /// rename pass can never overwrite an existing key. Renamed keys move to the end of the object.
    /// </summary>
    private static void RemoveCaseEquivalentFields(JsonObject obj)
    {
        var canonical = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in obj)
            if (!canonical.Add(field.Key.Replace('_', '-').ToLowerInvariant()))
                throw new InvalidDataException(ej.gb.BT());
        foreach (var field in obj.ToArray())
        {
            var key = field.Key.Replace('_', '-').ToLowerInvariant();
            // Remove must come before the assignment, because a node can belong to only one
            // parent.
            if (key != field.Key) { obj.Remove(field.Key); obj[key] = field.Value; }
        }
    }

    private static HashSet<string> Keys(string keys) => keys.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    private static JsonObject Object(JsonNode? node, string label) => node as JsonObject ?? throw new InvalidDataException(label + ej.gb.Bt());
    private static JsonArray Array(JsonNode? node, string label) => node as JsonArray ?? throw new InvalidDataException(label + ej.gb.BU());

    private static void StringArray(JsonNode? node, string name)
    {
        // An empty array passes. A null element fails, because it is not a JsonValue.
        if (node is not JsonArray values || values.Any(item => item is not JsonValue value ||
                                                               !value.TryGetValue<string>(out _)))
            throw new InvalidDataException(name + ej.gb.Bu());
    }

    private static void Unknown(JsonObject obj, HashSet<string> allowed, string name)
    {
        // Throws on the first key outside the allowlist and names that key in the message.
        foreach (var field in obj) if (!allowed.Contains(field.Key)) throw new InvalidDataException(name + ej.gb.BV() + field.Key);
    }

    public static bool IsAllowedApi(ServiceAction action, string path)
    {
        // A path containing '#' or '\\', or not starting with '/', is refused. Most comparisons
        // ignore the query, but one GET case compares the full path, and delay paths go to
        // TryGetDelayTimeoutMilliseconds.
        if (path.Contains('#') || path.Contains('\\') || !path.StartsWith('/')) return false;
        var clean = path.Split('?')[0];
        var parts = clean.Split('/');
        return action switch
        {
            ServiceAction.CoreGet => clean == ej.gb.Bv() || clean == ej.gb.BW() || clean == ej.gb.Bw() ||
                                     clean == ej.gb.BX() || path == ej.gb.Bx() ||
                                     TryGetDelayTimeoutMilliseconds(path, out _),
            ServiceAction.CorePut => parts.Length == 3 && parts[0] == ej.gb.U() && parts[1] == ej.gb.r() &&
                                     ValidLabel(parts[2]),
            ServiceAction.CoreDelete => clean == ej.gb.Bw() ||
                                        (parts.Length == 3 && parts[0] == ej.gb.U() && parts[1] == ej.gb.BY() &&
                                         ValidLabel(parts[2])),
            _ => false
        };
    }

    /// <summary>
    /// The out value may already be set when a later check fails, so read it only after a true
    /// result.
    /// </summary>
    public static bool TryGetDelayTimeoutMilliseconds(string path, out int timeout)
    {
        timeout = 0;
        if (path.Length > 8192 || path.Contains('#') || path.Contains('\\')) return false;
        // The path needs exactly one '?'; a bare "?" fails because its single pair has no '='.
        var split = path.Split('?'); if (split.Length != 2) return false;
        var parts = split[0].Split('/');
        if (parts.Length == 4 && parts[0] == ej.gb.U() && parts[1] == ej.gb.r() && parts[3] == ej.gb.By())
        {
            if (!ValidLabel(parts[2])) return false;
        }
        else if (parts.Length == 6 && parts[0] == ej.gb.U() && parts[1] == ej.gb.BZ() && parts[2] == ej.gb.r() &&
                 parts[5] == ej.gb.Bz())
        {
            if (!ValidLabel(parts[3]) || !ValidLabel(parts[4])) return false;
        }
        else return false;
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in split[1].Split('&'))
        {
            var equals = pair.IndexOf('=');
            // A pair must contain '=' after at least one character. Only three keys are accepted,
            // and a repeated key fails.
            if (equals < 1) return false;
            var key = Uri.UnescapeDataString(pair[..equals]);
            var value = Uri.UnescapeDataString(pair[(equals + 1)..]);
            if ((key != ej.gb.bA() && key != ej.gb.ba() && key != ej.gb.bB()) || !query.TryAdd(key, value)) return false;
        }
        if (!query.TryGetValue(ej.gb.bA(), out var timeoutText) ||
            timeoutText.Any(c => !char.IsAsciiDigit(c))) return false;
        // For example, "5000" passes, while "999" (too short), "0500" (leading zero) and "30001"
        // (above 30000) fail.
        if (timeoutText.Length is < 4 or > 5) return false;
        if (timeoutText[0] == '0' || !int.TryParse(timeoutText, out timeout) ||
            timeout is < 1000 or > 30000) return false;
        // The url value must be 1 to 2048 characters with no control, whitespace or '\\'
        // characters. It must be absolute, use one of two schemes, have a host and carry no user
        // info.
        if (!query.TryGetValue(ej.gb.ba(), out var url) || url.Length is 0 or > 2048 ||
            url.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\') ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != ej.gb.BA() && uri.Scheme != ej.gb.aI()) ||
            uri.UserInfo.Length != 0 || string.IsNullOrEmpty(uri.Host)) return false;
        // The third key is optional; when present, it must be at most 128 characters of digits,
        // commas and hyphens.
        return !query.TryGetValue(ej.gb.bB(), out var states) || states.Length <= 128 &&
               states.All(c => char.IsAsciiDigit(c) || c is ',' or '-');
    }

    /// <summary>
    /// Every '%' must be followed by two hex digits, and the decoded text must be non-empty and
    /// free of control characters. For example, "a%2Fb" passes, while "a%4" and "%00" fail.
    /// </summary>
    private static bool ValidLabel(string value)
    {
        if (value.Length == 0) return false;
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] != '%') continue;
            if (index + 2 >= value.Length || !char.IsAsciiHexDigit(value[++index]) ||
                !char.IsAsciiHexDigit(value[++index])) return false;
        }
        var decoded = Uri.UnescapeDataString(value);
        return decoded.Length > 0 && !decoded.Any(char.IsControl);
    }

    public static void RemoveAdditionalInbounds(JsonObject root)
    {
        // Removes the two legacy port keys, the listeners array and two other keys; absent keys
        // are ignored.
        foreach (var key in new[] { ej.gb.bb(), ej.gb.bC(), ej.gb.bc(), ej.gb.bD(), ej.gb.bd() })
            root.Remove(key);
    }

    public static IReadOnlyCollection<int> AdditionalInboundPorts(JsonObject root)
    {
        var ports = new HashSet<int>();
        foreach (var key in new[] { ej.gb.bb(), ej.gb.bC() })
        {
            var node = root[key]; if (node is null) continue;
            // A legacy value must be a plain JSON integer; NumberStyles.None rejects -1, 80.0 and
            // exponents. Zero is skipped.
            if (node.GetValueKind() != JsonValueKind.Number ||
                !int.TryParse(node.ToJsonString(), NumberStyles.None,
                              CultureInfo.InvariantCulture, out var port))
                throw new InvalidDataException(ej.gb.bE());
            if (port > 0) ports.Add(port);
        }
        // Listener ports go through PortValue again, but duplicates merge here instead of
        // throwing, unlike in AdditionalInbounds.
        if (root[ej.gb.bd()] is JsonArray listeners)
            foreach (var item in listeners)
                foreach (var port in PortValue(item![ej.gb.bb()])) ports.Add(port);
        return ports;
    }
}

/*
 * Gathers the string constants that the other ProfilePreparation parts use into small nested
 * holder classes: core configuration keys and sections, provider declaration keys, share-link
 * schemes, node keys and accepted query parameters, switch words and user-facing error texts. Many
 * holders alias another holder's constant instead of repeating the literal. One value can
 * therefore be reached through several names, and changing it at its source changes every alias at
 * once. Beside the names sit a few helpers. One copies an inline provider payload within a count
 * limit, and one checks a delivered node list before it replaces its source. Others map a chain
 * rule to its providers and its prepared node, and tell whether a provider can be read without a
 * download. The last three forward to the described-field helpers under the short names the
 * share-link reader uses.
 */
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// Configuration keys, share-link parameter names and error texts that the ProfilePreparation files
/// name through short holder classes.
/// </summary>
public static partial class ProfilePreparation
{
    // A provider declaration: its format, the section that may hold MRS rule sets and the payload key.
    const string Format = "format";
    const string DefaultFormat = "yaml";
    /// <summary>
    /// Import has the same text as CoreKeys.RuleProviders, so code that reads either name reaches
    /// the same configuration section.
    /// </summary>
    const string Import = "rule-providers";
    /// <summary>
    /// The key under which a provider declaration carries its entries inline instead of through a
    /// download.
    /// </summary>
    const string Payload = "payload";

    /// <summary>Keys and fixed values of a core configuration.</summary>
    static class CoreKeys
    {
        internal const string Proxies = "proxies";
        internal const string ProxyProviders = "proxy-providers";
        internal const string ProxyGroups = "proxy-groups";
        internal const string RuleProviders = "rule-providers";
        internal const string Rules = "rules";
        internal const string Name = "name";
        internal const string Type = "type";
        internal const string Path = "path";
        internal const string File = "file";
        internal const string Http = "http";
        internal const string Select = "select";
        /// <summary>
        /// Proxy, Direct and Reject are the built-in targets written in upper case, unlike every
        /// key above.
        /// </summary>
        internal const string Proxy = "PROXY";
        internal const string Direct = "DIRECT";
        internal const string Reject = "REJECT";
        /// <summary>
        /// Built by concatenation, so it reads "MATCH,PROXY" and follows any change to Proxy.
        /// </summary>
        internal const string Match = "MATCH," + Proxy;
        internal const string SsLocalPort = "udp-over-tcp-port";
    }

    /// <summary>The configuration sections whose entries are providers: node sources first, then rule sets.</summary>
    static class ConfigurationSections
    {
        /// <summary>
        /// Proxies holds the proxy-providers key and ProxyProviders holds the rule-providers key,
        /// in the node-sources-then-rule-sets order of the summary. Code that uses these names
        /// reaches those two sections.
        /// </summary>
        internal const string Proxies = CoreKeys.ProxyProviders;
        internal const string ProxyProviders = CoreKeys.RuleProviders;

        /// <summary>
        /// An inline payload as a list; each entry is copied, and a payload that is not a list, or
        /// (with a positive limit) has more entries than the limit, is refused.
        /// </summary>
        internal static JsonArray ConvertToleratingBoundedLeaves(JsonNode? payload, int limit)
        {
            // && binds tighter than ||, so the count test runs only when the payload is a list. A
            // limit of zero or below turns the count test off. Example: limit 2 with three entries
            // throws, while limit 0 with three entries passes. Both refusals raise the same
            // message.
            if (payload is not JsonArray items || limit > 0 && items.Count > limit)
                throw new InvalidDataException("The inline provider payload is not a list.");
            // Each entry is deep-cloned because a JsonNode that already has a parent cannot be
            // added to a second array. The result can therefore be attached elsewhere while the
            // source payload stays untouched. Null entries stay null.
            return new JsonArray(items.Select(item => item?.DeepClone()).ToArray());
        }
    }

    /// <summary>Keys of an HTTP provider declaration.</summary>
    static class P
    {
        /// <summary>
        /// Keys of an HTTP provider. P.Format reuses the outer Format literal, and P.Mrs reuses
        /// Mrs.Id, so the key "mrs" and the MRS format id are one string.
        /// </summary>
        internal const string Url = "url";
        internal const string Interval = "interval";
        internal const string Header = "header";
        internal const string Format = ProfilePreparation.Format;
        internal const string Behavior = "behavior";
        internal const string SizeLimit = "size-limit";
        internal const string Mrs = ProfilePreparation.Mrs.Id;
    }

    /// <summary>
    /// Keys of a registry entry. Type and Address alias CoreKeys.Type and P.Url, so they read
    /// "type" and "url" and change with them.
    /// </summary>
    static class Registry
    {
        internal const string Type = CoreKeys.Type;
        internal const string Address = P.Url;
        internal const string Delivery = "delivery";
        /// <summary>
        /// SourceFormat is the key "source", not a format value.
        /// </summary>
        internal const string SourceFormat = "source";
        /// <summary>
        /// The two cache keys name a number of seconds, as their names say. The other
        /// ProfilePreparation parts give them their meaning.
        /// </summary>
        internal const string CacheFreshSeconds = "cache-fresh-seconds";
        internal const string CacheUntilSeconds = "cache-until-seconds";
    }

    /// <summary>
    /// Keys read from a share deep link. Each one aliases a provider or core key: Header is
    /// "header", Q.Address is "url" and Q.Location is "path".
    /// </summary>
    static class DeepLink
    {
        internal const string Header = P.Header;

        /// <summary>
        /// Q and its nested Origin.Request holder only group names. All of them are compile-time
        /// constants, so the nesting costs nothing at run time.
        /// </summary>
        internal static class Q
        {
            internal const string Address = P.Url;
            internal const string Location = CoreKeys.Path;

            internal static class Origin
            {
                internal static class Request
                {
                    /// <summary>The request header that names the target host.</summary>
                    internal const string Uri2 = "host";
                }
            }
        }
    }

    /// <summary>The provider formats and sources of a plain rule list.</summary>
    static class RawList
    {
        /// <summary>
        /// Id "text" and RawFormat "raw" are two separate literals. RawFormat matches Names.RAW,
        /// and Auto resolves to "url" through Registry.Address and P.Url.
        /// </summary>
        internal const string Id = "text";
        internal const string RawFormat = "raw";
        internal const string Add = "add";
        /// <summary>A source read from the provider's own address, which is what an unmarked provider has.</summary>
        internal const string Auto = Registry.Address;
    }

    static class Mrs
    {
        /// <summary>
        /// The same literal is the P.Mrs key, so changing it renames the provider key as well.
        /// </summary>
        internal const string Id = "mrs";
        /// <summary>
        /// A full user-facing sentence kept as a constant rather than an L.T key.
        /// </summary>
        internal const string ConverterMissing = "MRS rule sets cannot be prepared here: no MRS converter is available.";
    }

    static class Rules
    {
        /// <summary>
        /// Rules.Rule is "rules", the rules section of the configuration root.
        /// </summary>
        internal const string Rule = CoreKeys.Rules;
    }

    static class ProvFormat
    {
        internal static class HttpContract
        {
            /// <summary>
            /// The one value in this holder: "inline" marks a provider whose entries sit in the
            /// declaration itself.
            /// </summary>
            internal const string Inline = "inline";
        }
    }

    static class ResourceProtocol
    {
        /// <summary>
        /// Proxies resolves through ConfigurationSections.Proxies to "proxy-providers", so it
        /// equals ProxyProviders on the next line. Name and NameKey are likewise both "name".
        /// </summary>
        internal const string Proxies = ConfigurationSections.Proxies;
        internal const string ProxyProviders = CoreKeys.ProxyProviders;
        internal const string Name = CoreKeys.Name;
        internal const string NameKey = CoreKeys.Name;
        /// <summary>
        /// ProviderOperation is a key and Fetch one of its values. Both are sent as lower-case
        /// literals.
        /// </summary>
        internal const string ProviderOperation = "operation";
        internal const string Fetch = "fetch";
        internal const string ProviderNotFound = "The provider is not declared.";
        internal const string ProviderCycle = "The providers refer to each other in a cycle.";
        internal const string AliasConflict = "Two entries use the same alias.";
        /// <summary>
        /// A composite format with three slots. {0} and {1} run together, and {2} follows a colon
        /// and a space. Example: "a", "b" and "c" give "ab: c".
        /// </summary>
        internal const string ImportFailureLine = "{0}{1}: {2}";
    }

    static class AppStrings
    {
        /// <summary>
        /// TypeKey is an alias of CoreKeys.Type, so it reads "type".
        /// </summary>
        internal const string TypeKey = CoreKeys.Type;
        internal const string NodeImportNoSources = "There is no node source to refresh.";
        internal const string NodeImportRuntimeMissing = "The running configuration does not hold this node source.";
    }

    static class Timing
    {
        /// <summary>
        /// 20_000 milliseconds is 20 seconds.
        /// </summary>
        internal const int NodeLoadInteractionTimeoutMs = 20_000;
    }

    static class Limits
    {
        /// <summary>
        /// Follows MaximumProviderBytes from another ProfilePreparation part, so raising that limit
        /// raises this one too.
        /// </summary>
        internal const int AddonMaterializationBytes = MaximumProviderBytes;
    }

    /// <summary>Messages of provider downloads and share input.</summary>
    static class SubscriptionProvider
    {
        internal const string InvalidAddress = "The provider address is not a valid HTTP or HTTPS address.";
        internal const string HeadersNotObject = "The provider headers must be an object.";
        internal const string InvalidHeaderName = "A provider header name is not allowed.";
        internal const string InvalidHeaderValue = "A provider header value holds a control character.";
        /// <summary>
        /// The 16 MiB in these three texts is written out, not taken from a limit constant. A
        /// change of the byte limit needs these texts edited by hand.
        /// </summary>
        internal const string EmbeddedRuleProviderTooLarge = "The embedded provider is larger than 16 MiB.";
        internal const string ShareInputTooLarge = "The share input is empty or larger than 16 MiB.";
        internal const string AggregateShareTooLarge = "The shared nodes together are larger than 16 MiB.";
        /// <summary>
        /// Kept apart from HttpStatus because a successful status with an empty body is reported
        /// with its own text.
        /// </summary>
        internal const string EmptyResponse = "The provider answered with an empty body.";
        /// <summary>
        /// Concatenates the number in decimal form. Example: 404 gives "The provider answered with
        /// HTTP status 404.".
        /// </summary>
        internal static string HttpStatus(int status) => "The provider answered with HTTP status " + status + ".";
    }

    /// <summary>Link schemes and the node keys that share links fill.</summary>
    static class UriScheme
    {
        internal const string Mieru = "mierus://";
        internal const string ShadowsocksR = "ssr://";
        internal const string Vmess = "vmess://";
        internal const string ShadowsocksLegacy = "ss://";
        internal const string Hysteria2 = "hysteria2://";
        internal const string Hysteria2Legacy = "hy2://";
        internal const string Hy2 = "hy2";
        internal const string Https = "https";
        internal const string Socks = "socks";
        internal const string Socks5h = "socks5h";
        internal const string Socks5Tls = "socks5+tls";
        internal const string None = "none";
        internal const string Auto = "auto";
        internal const string Reality = "reality";
        internal const string PrivateKey = "private-key";
        internal const string PublicKey = "public-key";
        internal const string PublicKeyAlias = "publickey";
        /// <summary>
        /// Psk and PresharedKey are the same literal. The *Alias constants hold the alternate
        /// spellings that links may use for the same field.
        /// </summary>
        internal const string Psk = "pre-shared-key";
        internal const string PskAlias = "psk";
        internal const string PresharedKey = "pre-shared-key";
        internal const string PeerPublicKey = "peer-public-key";
        internal const string Address = "address";
        internal const string Ip = "ip";
        internal const string Ipv6 = "ipv6";
        internal const string Mtu = "mtu";
        internal const string Reserved = "reserved";
        internal const string Cipher = "cipher";
        internal const string Uuid = "uuid";
        internal const string AlterId = "alterId";
        internal const string Encryption = "encryption";
        internal const string PacketEncoding = "packetEncoding";
        /// <summary>
        /// Xudp and XudpEnabled are both "xudp", so either name reaches the same key.
        /// </summary>
        internal const string Xudp = "xudp";
        internal const string XudpEnabled = "xudp";
        internal const string PacketAddr = "packet-addr";
        internal const string UpMbps = "up";
        internal const string DownMbps = "down";
        internal const string Token = "token";
        /// <summary>
        /// The tuic-style keys come in pairs: a hyphen form and an underscore alias.
        /// C.tuicShareParameters accepts both spellings.
        /// </summary>
        internal const string CongestionControl = "congestion-controller";
        internal const string CongestionControlAlias = "congestion_control";
        internal const string UdpRelayMode = "udp-relay-mode";
        internal const string UdpRelayModeAlias = "udp_relay_mode";
        internal const string ReduceRtt = "reduce-rtt";
        internal const string ReduceRttAlias = "reduce_rtt";
        internal const string DisableSni = "disable-sni";
        internal const string DisableSniAlias = "disable_sni";
        /// <summary>
        /// The short query names "pbk", "sid", "sni" and "fp" sit beside their longer node keys,
        /// such as "reality-opts", "short-id", "servername" and "client-fingerprint".
        /// </summary>
        internal const string RealityPublicKey = "pbk";
        internal const string RealityOptions = "reality-opts";
        internal const string ShortId = "short-id";
        internal const string Sid = "sid";
        internal const string Sni = "sni";
        internal const string Peer = "peer";
        internal const string ServerName = "servername";
        internal const string Fp = "fp";
        internal const string ClientFingerprint = "client-fingerprint";
        /// <summary>
        /// PinnedSha256 holds "fingerprint", which is a different key from Fp ("fp") and
        /// ClientFingerprint ("client-fingerprint").
        /// </summary>
        internal const string PinnedSha256 = "fingerprint";
        internal const string Alpn = "alpn";
        internal const string SkipCertVerify = "skip-cert-verify";
        internal const string TcpFastOpen = "tfo";
        internal const string MultipathTcp = "mptcp";
        internal const string IpVersion = "ip-version";
        internal const string DialerProxy = "dialer-proxy";
        internal const string ObfsPassword = "obfs-password";
        internal const string HopInterval = "hop-interval";
    }

    /// <summary>The node types that share links produce.</summary>
    static class ProfileType
    {
        /// <summary>
        /// The type words written into a node's "type" key. Socks is "socks5", while
        /// UriScheme.Socks is "socks", so the scheme word and the node type differ.
        /// </summary>
        internal const string Shadowsocks = "ss";
        internal const string Vmess = "vmess";
        internal const string Vless = "vless";
        internal const string Trojan = "trojan";
        internal const string AnyTls = "anytls";
        internal const string Socks = "socks5";
        internal const string Http = "http";
        internal const string Ssh = "ssh";
        internal const string Hysteria = "hysteria";
        internal const string Hysteria2 = "hysteria2";
        internal const string Tuic = "tuic";
        internal const string WireGuard = "wireguard";
    }

    /// <summary>Node types, transports, switch words and query parameters that share-link checks name.</summary>
    static class Names
    {
        internal const string Vmess = ProfileType.Vmess;
        internal const string VLESS = ProfileType.Vless;
        internal const string Trojan = ProfileType.Trojan;
        internal const string Hysteria2 = ProfileType.Hysteria2;
        internal const string QUIC = ProfileType.Hysteria;
        internal const string Tuic = ProfileType.Tuic;
        internal const string WireGuard = ProfileType.WireGuard;
        internal const string Shadowsocks = ProfileType.Shadowsocks;
        internal const string Socks = ProfileType.Socks;
        internal const string Snell = "snell";
        /// <summary>
        /// Switch words come in three pairs: true/false, 1/0, and yes/no under the names On and
        /// Zero.
        /// </summary>
        internal const string True = "true";
        internal const string False = "false";
        internal const string BinaryTrue = "1";
        internal const string BinaryFalse = "0";
        internal const string On = "yes";
        internal const string Zero = "no";
        internal const string SessionResumeID = "sessionResumeId";
        internal const string SessionResumptionTicket = "sessionTicket";
        internal const string Certificate = "certificate";
        internal const string Transport = "transport";
        internal const string SessionKey = "sessionKey";
        internal const string EncryptedClientHelloConfigList = "ech-config-list";
        internal const string EncryptedClientHello = "ech";
        internal const string EncryptedClientHelloConfig = "ech-config";
        internal const string ObfuscationPassword = "obfsPassword";
        internal const string PplPrecheckInterval = "pplPrecheckInterval";
        internal const string PplInterval = "pplInterval";
        internal const string ValidationTls = "validateTls";
        internal const string ObfsHost = "obfs-host";
        internal const string ObfsUri = "obfs-uri";
        internal const string LegacySuffix = "_legacy";
        internal const string Network = "net";
        internal const string HTTPMode = "httpMode";
        internal const string RAW = "raw";
        internal const string HTTP2 = "h2";
        internal const string HTTP3 = "h3";
        internal const string HTTPS = "https";
        internal const string Stream = "stream";
        internal const string StreamUp = "stream-up";
        internal const string PacketUp = "packet-up";
        internal const string StreamParameters = "streamParameters";
        internal const string Extra = "extra";
        internal const string XhttpUplinkHTTPMethod = "uplinkHTTPMethod";
        internal const string XhttpNoGRPCHeader = "noGRPCHeader";
        internal const string XhttpNoSSEHeader = "noSSEHeader";
        internal const string XhttpSseHeader = "sseHeader";
        internal const string XhttpDownloadSettings = "downloadSettings";
        internal const string XhttpRaw = "xhttpRaw";
        internal const string TransportNetwork = "transportNetwork";
        internal const string H2 = "http2";
        internal const string H3 = "http3";
        internal const string TransportQuic = "quic";
        internal const string Grpc = "grpc";
        internal const string WebSocket = "ws";
    }

    /// <summary>The query parameters that share links of each kind may carry, space-separated.</summary>
    static class C
    {
        /// <summary>
        /// Each method builds a new string on every call. Split on spaces, a list gives the
        /// accepted parameter names.
        /// </summary>
        internal static string colon() => ": ";
        internal static string xhttpCommonShareParameters() =>
            "security sni peer fp pinSHA256 alpn pbk sid verifyMldsa65Reality insecure allowInsecure skip-cert-verify proxyProtocolUdp tfo mptcp proxyUdpNormal ip-version dialer-proxy encryption packetEncoding proxyRegion plugin";
        /// <summary>
        /// Example: splitting this list gives five names: type, path, host, mode and serviceName.
        /// quicShareParameters is the same list without serviceName.
        /// </summary>
        internal static string grpcShareParameters() => "type path host mode serviceName";
        internal static string tlsShareParameters() => "pre-shared-key obfs-password up down mport hop-interval";
        internal static string conditionalObfuscationShareParameters() => "publicKey up down up_v4 down_v4 peer-public-key pre-shared-key";
        internal static string quicShareParameters() => "type path host mode";
        internal static string snellShareParameters() => "obfs obfs-host obfs-uri version";
        /// <summary>
        /// Both the underscore and the hyphen spelling of each option are listed, matching the
        /// alias pairs in UriScheme.
        /// </summary>
        internal static string tuicShareParameters() =>
            "congestion_control congestion-controller udp_relay_mode udp-relay-mode reduce_rtt reduce-rtt disable_sni disable-sni";
        /// <summary>
        /// Lists each WireGuard field under both spellings: publickey and public-key, psk and
        /// pre-shared-key.
        /// </summary>
        internal static string wireGuardShareParameters() => "publickey public-key psk pre-shared-key address mtu reserved";
        internal static string xhttpRawShareParameters() => "headerType";
        internal static string xhttpInferredShareParameters() => "headerType seed";
        internal static string xhttpH2H3ShareParameters() => "path host mode extra";
        internal static string xhttpHTTPSStreamShareParameters() => "authority";
        internal static string xhttpRandomizedUploadShareParameters() => "scMaxEachPostBytes scMinPostsIntervalMs";
    }

    /// <summary>Share-link error texts (L.T keys; formats take the field name or counts).</summary>
    static class E
    {
        /// <summary>
        /// Example: formatting with "tfo" gives "tfo must be true or false.".
        /// </summary>
        internal const string booleanInvalid = "{0} must be true or false.";
        internal const string integerInvalid = "{0} is not a valid integer in range.";
        internal const string queryParameterMalformed = "The link has a malformed or unknown parameter.";
        internal const string queryParameterDuplicate = "The link repeats a parameter.";
        internal const string queryParameterRejected = "The link carries a parameter that is not accepted.";
        internal const string fixedQueryParameterRejected = "The link sets a parameter whose value is fixed.";
        internal const string pluginUnsupported = "The Shadowsocks plugin is not supported.";
        internal const string pluginParameterUnsupported = "A plugin option is not supported.";
        internal const string pluginParameterDuplicate = "A plugin option is given twice.";
        internal const string pluginParameterEscapeMalformed = "A plugin option has a malformed escape.";
        internal const string snellParameterConflict = "The link gives an obfuscation option in both forms.";
        internal const string xhttpExtraModeConflict = "The extra settings conflict with the raw mode.";
        internal const string xhttpHttp1Rejected = "This node type cannot use TCP transport here.";
        internal const string xhttpHttp3Rejected = "Only Trojan and Hysteria2 links can use QUIC transport.";
        internal const string quicNetworkRequired = "This option needs the QUIC network.";
        internal const string grpcStreamingConflict = "The header options conflict.";
        internal const string rawXhttpAliasRequired = "Download settings need the raw transport.";
        internal const string tlsTransportNetworkInvalid = "The transport network is not supported.";
        /// <summary>
        /// Ends with a space so that it can stand directly before the text of a rejected line.
        /// </summary>
        internal const string manualImportDecodedBase64 = "(decoded from Base64) ";
        /// <summary>
        /// Example: 3 and 8 give "3 more of 8 rejected lines are not listed.".
        /// </summary>
        internal const string manualImportFailureSummary = "{0} more of {1} rejected lines are not listed.";
    }

    /// <summary>The providers that a chain rule enters or leaves through.</summary>
    static class Chains
    {
        /// <summary>
        /// OfType&lt;string&gt;() drops a null entry or exit provider. A rule with only an exit
        /// yields one id, and one with both set to the same name yields two equal ids. Every id is
        /// tagged with the proxy-providers section.
        /// </summary>
        internal static IEnumerable<ProviderSourceId> RuleNodes(ProfileChainItem rule) =>
            new[] { rule.EntryProvider, rule.ExitProvider }.OfType<string>()
                .Select(provider => new ProviderSourceId(CoreKeys.ProxyProviders, provider));
    }

    /// <summary>The node that a chain rule's entry became in a prepared configuration, or null.</summary>
    static JsonNode? ChainRuleNode(JsonObject configuration, ProfileChainItem rule) =>
        (configuration[CoreKeys.Proxies] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(node => Text(node, CoreKeys.Name) == rule.EntryName);

    /// <summary>
    /// Whether a node list or a provider path names something that can be read without a
    /// download: a non-empty node array, or a non-blank relative file path.
    /// </summary>
    static bool HasLocalResource(JsonNode? value) => value switch
    {
        JsonArray nodes => nodes.Count > 0,
        JsonValue path when path.TryGetValue(out string? text) => !string.IsNullOrWhiteSpace(text),
        JsonObject provider => Text(provider, CoreKeys.Type) == CoreKeys.File && HasLocalResource(provider[CoreKeys.Path]),
        _ => false,
    };

    /// <summary>
    /// Checks the nodes a node source delivered before they replace the source: each entry must be a
    /// node object with a name and a type.
    /// </summary>
    static Task MaterializeNodeEndpointAsync(JsonObject provider, JsonArray payload, CancellationToken ct)
    {
        // Cancellation is checked once, before the scan. The scan itself runs synchronously.
        ct.ThrowIfCancellationRequested();
        // An entry fails when it is not an object or when its name or type text has length zero.
        // An empty payload has no entries, so it passes.
        if (payload.Any(node => node is not JsonObject item || Text(item, CoreKeys.Name).Length == 0 || Text(item, CoreKeys.Type).Length == 0))
            throw new InvalidDataException(L.T("profile_error.provider_payload_invalid"));
        // The check runs synchronously and returns an already finished task. Nothing is copied or
        // stored.
        return Task.CompletedTask;
    }

    /// <summary>The request headers of a provider definition, as ProviderEntry compares them.</summary>
    static Dictionary<string, string[]> Values(JsonNode? headers) => ProviderHeaders(headers);

    // The extra-settings reader of share links names the described-field helpers (ProfilePreparation.EffectiveSource.cs) so.
    static InvalidDataException Rejected() => ProviderParseFailed();
    /// <summary>
    /// Keys forwards unchanged to DescribedFields. An allowed value of null is passed through as it
    /// is.
    /// </summary>
    static Dictionary<string, System.Text.Json.JsonElement> Keys(System.Text.Json.JsonElement value, string? allowed) => DescribedFields(value, allowed);
    /// <summary>
    /// The ! only silences the nullable warning and adds no check at run time.
    /// </summary>
    static string Text(System.Text.Json.JsonElement value, bool numbers) => DescribedText(value, numbers)!;
}

/*
 * Gathers the configuration keys that the node and provider editors read and write, and the type
 * values that mark a node as a group or a built-in policy instead of a server.
 */
namespace Dordator.Client.Runtime;

/// <summary>Keys of nodes and providers in the configuration that the editors read and write.</summary>
internal static class EditorConfigKeys
{
    /// <summary>
    /// Constant names and their strings differ here. Outbounds is "proxies" and Tag is "name", so
    /// the value, not the name, is what appears in the configuration.
    /// </summary>
    internal const string Outbounds = "proxies";
    internal const string Providers = "proxy-providers";
    internal const string Tag = "name";
    internal const string Type = "type";
    internal const string Payload = "payload";
    internal const string Detour = "dialer-proxy";
    internal const string Override = "override";
    internal const string Filter = "filter";
    internal const string ExcludeFilter = "exclude-filter";
    internal const string ExcludeType = "exclude-type";
    internal const string Tfo = "tfo";
    internal const string Udp = "udp";
    internal const string UdpOverTcp = "udp-over-tcp";
    internal const string SkipCertVerify = "skip-cert-verify";
    internal const string NetworkInterface = "interface-name";
    internal const string Mptcp = "mptcp";
    internal const string Up = "up";
    internal const string Down = "down";
    internal const string IpVersion = "ip-version";
    internal const string AdditionalPrefix = "additional-prefix";
    internal const string AdditionalSuffix = "additional-suffix";
    /// <summary>
    /// ProxyName, Pattern and Replacement hold the keys "proxy-name", "pattern" and "target".
    /// Replacement differs from its string.
    /// </summary>
    internal const string ProxyName = "proxy-name";
    internal const string Pattern = "pattern";
    internal const string Replacement = "target";
}

/// <summary>Node types that are groups or built-in policies rather than a physical server.</summary>
internal static class Protocols
{
    /// <summary>
    /// These are type values, compared with the node's "type" key, not configuration keys.
    /// </summary>
    internal const string Dns = "dns";
    internal const string Pass = "pass";
    internal const string Relay = "relay";
    internal const string Direct = "direct";
    internal const string Reject = "reject";
    internal const string RejectDrop = "reject-drop";
    internal const string Compatible = "compatible";
    internal const string Select = "select";
    /// <summary>
    /// Some types appear as two constants, one per spelling the value can take: select and
    /// selector, url-test and urltest, load-balance and loadbalance.
    /// </summary>
    internal const string Selector = "selector";
    internal const string Reroute = "reroute";
    internal const string Fallback = "fallback";
    internal const string UrlTest = "url-test";
    internal const string UrlTestCompact = "urltest";
    internal const string LoadBalance = "load-balance";
    internal const string LoadBalanceCompact = "loadbalance";
}

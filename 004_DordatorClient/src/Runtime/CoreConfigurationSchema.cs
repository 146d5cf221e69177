namespace Dordator.Client.Runtime;

/// <summary>Keys and fixed values of the core configuration that a detection run rewrites.</summary>
internal static class CoreConfigurationSchema
{
    internal const string ProxiesKey = "proxies";
    internal const string ProxyGroupsKey = "proxy-groups";
    internal const string ProxyProvidersKey = "proxy-providers";
    internal const string NameKey = "name";
    internal const string TypeKey = "type";
    internal const string UseKey = "use";
    /// <summary>The group type that holds a fixed choice.</summary>
    internal const string ProxyProviderType = "select";
    /// <summary>The core's built-in group that global traffic takes; a run points it at the tested node.</summary>
    internal const string ServiceDirectName = "GLOBAL";
    internal const string ModeKey = "mode";
    internal const string RuleMode = "rule";
    internal const string PortKey = "port";
    internal const string MixedPortKey = "mixed-port";
    internal const string SocksPortKey = "socks-port";
    internal const string RedirPortKey = "redir-port";
    internal const string TproxyPortKey = "tproxy-port";
    internal const string HttpPortKey = "port";
    internal const string AllowLanKey = "allow-lan";
    internal const string BindAddressKey = "bind-address";
    internal const string DefaultBindAddress = "127.0.0.1";
    internal const string ExternalControllerKey = "external-controller";
    internal const string SecretKey = "secret";
    internal const string AuthenticationExpressionKey = "authentication";
    internal const string BasicAuthenticationKey = "basic";
    internal const string InboundKey = "listeners";
    internal const string TunKey = "tun";
    internal const string TcpConcurrentKey = "tcp-concurrent";
    internal const string EnabledKey = "enable";
    internal const string FallbackKey = "fallback";
    internal const string GeoAutoUpdateKey = "geo-auto-update";
    internal const string GeoUpdateIntervalKey = "geox-update-interval";
    internal const string GeoIpIntervalKey = "geoip";
    internal const string GeoSiteIntervalKey = "geosite";
    internal const string MmdbIntervalKey = "mmdb";
    internal const string AsnIntervalKey = "asn";
    /// <summary>No scheduled update during a run.</summary>
    internal const int DisabledUpdateInterval = 0;
}

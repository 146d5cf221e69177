namespace Dordator.Client.Runtime;

/// <summary>Names in the proxy core's configuration.</summary>
internal static class Mihomo
{
    /// <summary>The two provider sections whose providers can be kept as local files.</summary>
    internal static class ProviderAssets
    {
        internal const string Proxy = "proxy-providers";
        internal const string Rule = "rule-providers";
    }
}

/// <summary>Keys and values of the core configuration that rendering a profile writes or removes.</summary>
internal static class CoreConfigurationAttributes
{
    internal const string ProxyProviders = "proxy-providers";
    internal const string Use = "use";
    internal const string Proxy = "proxy";
    internal const string Dialer = "dialer";
    internal const string Detour = "dialer-proxy";
    internal const string Direct = "DIRECT";
    internal const string BundledGeoDatabaseType = "geodata-loader";
    internal const string Ntp = "ntp";
    internal const string CustomProfile = "profile";
    internal const string UnifiedDelay = "unified-delay";
    internal const string ExternalUi = "external-ui";
    internal const string ExternalUiName = "external-ui-name";
    internal const string ExternalUiUrl = "external-ui-url";
    internal const string NameServer = "nameserver";
    internal const string ExternalControllerUnix = "external-controller-unix";
    internal const string ExternalControllerPipe = "external-controller-pipe";
    internal const string AllowPrivateNetwork = "external-controller-cors";
    internal const string DefaultNameServer = "default-nameserver";
    internal const string ProxyServerNameServer = "proxy-server-nameserver";
    internal const string LogLevel = "log-level";
    internal const string MixedPort = "mixed-port";
    internal const string AllowLan = "allow-lan";
    internal const string Mode = "mode";
    internal const string Ipv6 = "ipv6";
    internal const string Enable = "enable";
    internal const string Tun = "tun";
    internal const string TunStack = "stack";
    internal const string System = "system";
    internal const string TunDevice = "device";
    internal const string TunMtu = "mtu";
    internal const string AutoRoute = "auto-route";
    internal const string AutoDetectInterface = "auto-detect-interface";
    internal const string RouteExcludeAddress = "route-exclude-address";
    internal const string TunDnsHijack = "dns-hijack";
    internal const string ValueAny = "any:53";
    internal const string Dns = "dns";
    internal const string EnhancedMode = "enhanced-mode";
    internal const string FakeIp = "fake-ip";
    internal const string FakeIpRange6 = "fake-ip-range6";
    internal const string DefaultFakeIpRange6 = "fdfe:dcba:9876::1/64";
}

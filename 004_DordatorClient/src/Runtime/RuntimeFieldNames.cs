namespace Dordator.Client.Runtime;

/// <summary>Configuration keys and group kinds that the offline node inventory reads.</summary>
internal static class AppFieldCore
{
    internal const string Proxies = "proxies";
    internal const string ProxyGroups = "proxy-groups";
    internal const string Providers = "proxy-providers";
    internal const string Name = "name";
    internal const string Kind = "type";
    internal const string KindInline = "inline";
    internal const string KindFile = "file";
    internal const string Nodes = "payload";
    internal const string Use = "use";
    internal const string Override = "override";
    internal const string OperationIf = "operation";
    internal const string Filter = "filter";
    internal const string ExcludeFilter = "exclude-filter";
    internal const string ExcludeType = "exclude-type";
    internal const string AllProviders = "include-all-providers";
    internal const string Builtin = "include-all";
    internal const string Implicit = "include-all-proxies";
    /// <summary>The member a group falls back to when it has no other.</summary>
    internal const string PolicyRef = "default";
    // Group kinds as the configuration writes them, and as the core's API reports them.
    internal const string AdapterSelect = "select";
    internal const string GroupTypeSelect = "Selector";
    internal const string GroupTypeURLTest = "url-test";
    internal const string GroupURLTest = "URLTest";
    internal const string FailoverType = "fallback";
    internal const string GroupFallback = "Fallback";
    internal const string BalanceType = "load-balance";
    internal const string GroupLoadBalance = "LoadBalance";
    internal const string SpeedTestType = "speed-test";
    internal const string GroupTypeSpeedTest = "SpeedTest";
}

/// <summary>The core API route under which a group's selection is read and set.</summary>
internal static class AppRouteCore
{
    internal const string ApiPrefix = "/proxies/";
}

/// <summary>Top-level keys of a core configuration that the field audit compares.</summary>
internal static class YamlConfigurationParser
{
    internal const string ProxiesKey = "proxies";
    internal const string ProxyGroupsKey = "proxy-groups";
    internal const string ProxyProvidersKey = "proxy-providers";
    internal const string RuleProvidersKey = "rule-providers";
    internal const string RulesKey = "rules";
    internal const string SubRulesKey = "sub-rules";
    internal const string DnsKey = "dns";
    internal const string TunKey = "tun";
    internal const string ListenersKey = "listeners";
    internal const string RedirPortKey = "redir-port";
    internal const string AuthenticationKey = "authentication";
    internal const string WindowsManagedNetworkKey = "interface-name";
    internal const string WindowsAutoRedirectKey = "auto-redirect";
}

/// <summary>The inputs a field audit reports on, in the order they apply.</summary>
internal static class ConfigurationFieldAuditSources
{
    internal const string Subscription = "Subscription";
    internal const string DefaultTemplate = "DefaultTemplate";
    internal const string ProfileTransform = "ProfileTransform";
    internal const string ProfileOverlay = "ProfileOverlay";
    internal const string GlobalOverride = "GlobalOverride";
    internal const string CustomProxyGroups = "CustomProxyGroups";
    internal const string DnsOption = "DnsOption";
    internal const string FixedDnsProjection = "FixedDnsProjection";
    internal const string EffectiveConfiguration = "EffectiveConfiguration";
}

internal static class ConfigurationFieldAuditStatuses
{
    internal const string Inactive = "inactive";
}

/// <summary>Why an input field does not reach the running configuration.</summary>
internal static class ConfigurationFieldAuditReasons
{
    internal const string Managed = "managed";
    internal const string OutsideLocalOwnership = "outside_local_ownership";
    internal const string SystemRelayOwned = "system_relay_owned";
    internal const string OverriddenByDnsOption = "overridden_by_dns_option";
    internal const string OverriddenByFixedDns = "overridden_by_fixed_dns";
    internal const string OverriddenByEffectiveValue = "overridden_by_effective_value";
    internal const string OverriddenByLaterInput = "overridden_by_later_input";
    internal const string OverriddenByTemplate = "overridden_by_template";
}

/// <summary>Paths of the audited fields: the root, and the sections reported below it.</summary>
internal static class ConfigurationFieldAuditPaths
{
    internal const string Root = "$.";
    internal const string Dns = Root + "dns.";
    internal const string Proxies = Root + "proxies";
}

/// <summary>Keys the local client owns, so an input that sets them is never applied.</summary>
internal static class ConfigurationFieldKeys
{
    internal const string Rules = "script";
    internal const string ManagedRuleWrapper = "rule-anchor";
    internal const string TunEnabled = "tun-enabled";
    internal const string StackRelayNetwork = "tproxy-port";
    internal const string Dns = "hosts";
    internal const string Panel = "external-controller";
    internal const string Node = "secret";
    internal const string NetworkPort = "port";
    internal const string SocksPort = "socks-port";
}

/// <summary>The DNS section's fields that a managed subscription may set.</summary>
internal sealed class TelvariaDnsSettings
{
    public object? NameserverPolicy { get; init; }
}

/// <summary>The Global group the client keeps a choice for, and the defaults of node choices.</summary>
internal static class LocalClientService
{
    internal const string GlobalNodeName = "GLOBAL";
    internal const string DefaultGlobalMember = "DIRECT";
    internal const string DefaultNodeMember = "DIRECT";
    internal const string RandomNodeKind = "loadbalance";
}

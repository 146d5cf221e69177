using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>Keys of the running configuration that the geo plan reads and writes.</summary>
internal static class ConfigurationPaths
{
    internal const string CustomProxiesKey = "proxies";
    internal const string CustomProxyProvidersKey = "proxy-providers";
    internal const string PayloadKey = "payload";
    /// <summary>The core's flag that selects the geodata (DAT) IP database.</summary>
    internal const string GeoUpdateDefaultSchemaKey = "geodata-mode";
}

/// <summary>Messages and file names of the geo plan and the Windows updater.</summary>
internal static class L10n
{
    internal const string RuntimeInvalidJson = "The running configuration is not a JSON object.";
    internal const string RuntimeConfigChanged = "The running configuration changed meanwhile.";
    internal const string GeoResourceUnavailable = "The geo database that the configuration needs is not available.";
    internal const string GeoDefaultManifestUnavailable = "The bundled geo manifest is missing.";
    internal const string GeoDefaultManifestInvalid = "The bundled geo manifest is invalid.";
    internal const string UpdateReady = "An update is ready.";
    internal const string NoUpdate = "The client is up to date.";
    internal const string UnavailableChannel = "Updates are not available on this channel.";
    internal const string UpdateOfferMissing = "No update is on offer.";
    internal const string UpdateTemporaryFile = "update.download";
    internal const string UpdateInstallerFile = "update.exe";
    internal const string UpdateDirectoryMustResolveToRegular = "The update directory must be a regular directory.";
    internal const string NoVerifiedUpdate = "No verified update is available.";
    internal const string InvalidUpdateDigest = "The update's digest does not match.";
    internal const string InvalidUpdateTransfer = "The update download is invalid.";
}

/// <summary>The file each geo resource is stored and handed to the core under.</summary>
internal static class GeoFileNames
{
    internal const string Database = "Country.mmdb";
    internal const string Default = "geoip.dat";
    internal const string Country = "geosite.dat";
    internal const string Asn = "ASN.mmdb";
}

/// <summary>Keys of the core's geo download map.</summary>
internal static class GeoResourceKeys
{
    internal const string GeoResources = "geox-url";
    internal const string Country = "mmdb";
    internal const string Default = "geoip";
    internal const string Country2 = "geosite";
    internal const string Asn = "asn";
}

/// <summary>Messages and the user agent of geo downloads.</summary>
internal static class BaaLocalRuntime
{
    internal const string GeoResourceUserAgent = "Dordator-GeoResources/1";
    internal static string DownloadTimedOutMessage() => "The geo resource download timed out.";
    internal static string DownloadFailedMessage() => "The geo resource download failed.";
    internal static string UnsafeDownloadRedirectMessage() => "The geo resource download was redirected to an unsafe address.";
    internal static string OversizedResourceMessage() => "The geo resource is too large.";
    internal static string UnexpectedResourceLengthMessage() => "The geo resource length differs from the declared length.";
    internal static string ClientShutdownTimedOutMessage() => "The download did not stop in time.";
}

/// <summary>How the previous session of this client ended.</summary>
internal enum StartupCode
{
    None = 0,
    /// <summary>The previous session was still starting or running when it stopped.</summary>
    Active = 1,
    Clean = 2,
}

/// <summary>Process-wide start state, set once the previous session's marker has been read.</summary>
internal static class Brand
{
    internal static StartupCode Startup { get; set; }
}

internal static class ClientResources
{
    internal const string DetectionDatabaseIsNotPrepared = "This detection core cannot take geo resources.";
}

/// <summary>Keys of the detection configuration that hold rules, providers and their overrides.</summary>
internal static class ClientRuntimeFileNames
{
    internal const string Rules = "rules";
    internal const string Providers = "proxy-providers";
    internal const string Override = "override";
    internal const string ProviderRules = "rules";
    internal const string NoResolve = "no-resolve";
}

/// <summary>Names inside a node detection run's folder.</summary>
internal static class NodeDetectionFiles
{
    internal const string HelperBinary = "node-detection.exe";
    internal const string HelperDirectory = "helper";
    internal const string Input = "input.json";
    internal const string RunCommand = "run";
}

/// <summary>Names of the probe configuration that checks a chosen core version.</summary>
internal static class DesktopHost
{
    internal const string Proxies = "proxy-groups";
    internal const string NameKey = "name";
    internal const string TypeKey = "type";
    internal const string AllKey = "proxies";
    internal const string SelectType = "select";
    internal const string ProbeName = "core-probe";
}

internal static class DetectionCore
{
    /// <summary>The core's built-in direct outbound.</summary>
    internal const string ProxyGroup = "DIRECT";
}

/// <summary>The two core lines every client offers, and the marker of a migrated choice file.</summary>
internal static class Update
{
    internal const string DefaultLine = MihomoDistribution.DefaultVersion;
    internal const string NewestLine = MihomoDistribution.PreviousVersion;
    internal const string MigratedRecordMarker = "#migrated";
}

internal static class ProductContract
{
    internal const string StateDirectory = "state";
    internal const string WindowsAutoUpdateStateDirectory = "windows-update";
}

internal static class UpdatePolicy
{
    internal const long MaximumPackageBytes = 512L * 1024 * 1024;
}

/// <summary>Keys of the listener settings in the configuration.</summary>
internal static class CoreInboundPolicy
{
    internal const string InboundSetting = "listeners";
    internal const string ModernMixedPort = "mixed-port";
    internal const string ModernHttpPort = "port";
    internal const string ModernSocksPort = "socks-port";
}

/// <summary>Labels of the request route journal.</summary>
internal static class R
{
    /// <summary>Five characters; the journal cuts exactly this many from a named entry.</summary>
    internal const string NamedProxyPrefix = "node:";
    internal const string NamedProxySeparator = " ";
    internal const string NamedProxy = "route.named_proxy";
    internal const string RouteDirect = "route.direct";
    internal const string RouteLocal = "route.local";
    internal const string RouteUpstream = "route.system";
    internal const string RouteArrow = " > ";
    internal const string Direct = "DIRECT";
    internal const string TunType = "Tun";
    internal const string Initial = "route.initial";
    internal const string Retry = "route.retry";
    internal const string Pending = "route.pending";
    internal const string Chain = " chain ";
    internal const string TunChain = " tun chain ";
    internal const string ChainUnmatched = " route.chain_unmatched";
    internal const string RedactedRequired = "node:<redacted>";
    internal const string Subscription = "route.subscription";
    internal const string Succeeded = "route.succeeded";
    internal const string Failed = "route.failed";
}

/// <summary>Keys of the configuration schema that the group snapshot reads.</summary>
internal static class SchemaText
{
    internal const string ProxyGroups = "proxy-groups";
    internal const string Proxies = "proxies";
    internal const string ProxyProviders = "proxy-providers";
    internal const string Providers = "use";
    internal const string ProviderProxies = "proxies";
    internal const string Name = "name";
    internal const string Type = "type";
    internal const string All = "all";
    internal const string IncludeAll = "include-all";
    internal const string IncludeAllProxies = "include-all-proxies";
    internal const string IncludeAllProviders = "include-all-providers";
    internal const string Proxy = "GLOBAL";
    internal const string RejectDrop = "REJECT-DROP";
    internal const string Pass = "PASS";
    internal const string Selector = "select";
    internal const string Rules = "rules";
    internal const string SubRule = "sub-rules";
    internal const string Match = "MATCH";
    internal const string FinalName = "Final";
    internal const string Now = "now";
}

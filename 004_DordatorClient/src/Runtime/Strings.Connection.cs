namespace Dordator.Client.Runtime;

internal static partial class Strings
{
    internal const string NoConfigurationSelected = "No configuration is selected.";
    internal const string CoreStatisticsUnavailable = "Traffic statistics of the core are unavailable.";
    internal const string CoreStatisticsUnauthenticated = "The core refused the statistics request.";
    internal const string CoreStatisticsVersionMismatch = "The core's statistics come from another version.";
    internal const string RealTimeConnectionsGuardUsagePaths = "Connections can be read only from the running core.";
    internal const string ProxyRecoverySetToTun = "Connected through TUN; the system proxy is not set.";
    internal const string ProxyRecoverySetToDirect = "Connected; the system proxy is not set.";
    internal const string Connected = "Connected.";
    internal const string ConnectedViaTun = "Connected through TUN.";
    internal const string SystemProxyChanged = "The system proxy was changed by another program. ";
    internal const string SystemProxyRetryStillNeeded = "The system proxy still needs to be set; retry. ";
    internal const string SystemProxyRecoveryFailed = "The system proxy could not be restored. ";
    internal const string ConnectionContinuesDirectly = "The connection continues without the system proxy.";
    internal const string ConnectionContinuesUsingTun = "The connection continues through TUN.";
    internal const string ProxyRecoveryRequires = "Proxy recovery needs a running connection.";
    internal const string ConnectionCoreUnreachable = "The connection core cannot be reached.";
    internal const string ProxyChangedWhileRetrying = "The proxy setting changed while it was being retried.";
    internal const string ConnectionClosedBeforeRecovery = "The connection closed before the proxy was recovered.";
    internal const string LocalProxyNoLongerApplies = "The local proxy no longer applies to this connection.";
    internal const string RetryIgnoredStaleGeneration = "The retry belongs to an earlier connection and was ignored.";
    internal const string ConfigurationFolderName = "configuration";
    internal const string PreferencesFolderName = "preferences";
    internal const string AccountIdentityFormat = "D";
    internal const string GeoResourceRequestName = "geo";
}

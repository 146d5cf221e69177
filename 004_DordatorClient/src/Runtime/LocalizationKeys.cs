namespace Dordator.Client.Runtime;

/// <summary>Messages of the connection, reload and geo resource paths, as source texts for L.T.</summary>
internal static class LocalizationKeys
{
    internal const string ConfigurationMissing = "No configuration is selected.";
    internal const string ConfigurationReloadFailed = "The running configuration could not be reloaded.";
    internal const string ConfigurationReloadRejected = "The core refused the new configuration; the previous one is still running.";
    internal const string ConfigurationReloadUnknown = "It is not known whether the core took the new configuration.";
    internal const string ConnectionStateUnknown = "The connection state is unknown.";
    internal const string GeoResourceCommitFailed = "The geo resources could not be applied.";
    internal const string GeoResourceConnectedWarning = "The geo resources were changed; they take effect on the next connection.";
    internal const string GeoResourceRestoreFailed = "The previous geo resources could not be restored.";
    internal const string ResumeClearFailed = "The saved connection could not be cleared.";
    internal const string RuntimeRevisionMissing = "The service did not report the running configuration.";
    internal const string RuntimeRevisionUnchanged = "The running configuration did not change.";
}

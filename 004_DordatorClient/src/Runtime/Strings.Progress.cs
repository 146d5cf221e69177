namespace Dordator.Client.Runtime;

internal static partial class Strings
{
    internal const string AccountDataUnavailable = "Account data is not available yet. Sign in again and retry.";
    internal const string ConvertingProbeEpisodes = "Converting probe results…";
    internal const string DetectionOptionsInvalid = "The detection options are invalid: the script must be at most 4 MiB, the argument at most 1 MiB, and the timeout 5 to 120 seconds.";
    internal const string FetchingRealUrl = "Fetching the real URL…";
    internal const string HealthRefreshing = "Refreshing health…";
    internal const string LinuxCleanupPending = "The previous node detection is still being cleaned up. Try again shortly.";
    internal const string LinuxTestSafeguardActive = "Detection safeguard active.";
    internal const string LinuxTestStarted = "Node detection started.";
    internal const string ManagedConfigurationRefreshFailed = "The managed configuration could not be refreshed.";
    internal const string MihomoCleanupPending = "The proxy core is still cleaning up rule-set preparation. Try again shortly.";
    internal const string NoNodeInventory = "No node inventory is loaded.";
    internal const string NodeDetectionBusy = "A node detection is already running.";
    internal const string NodeDetectionCleanupRequired = "The node detection must be cleaned up before another run.";
    internal const string NodeDetectionStarting = "Starting node detection…";
    internal const string NodeDetectionStopped = "Node detection stopped.";
    internal const string NodeInventoryChanged = "The node inventory changed. Refresh and try again.";
    internal const string PreferencesInvalidJson = "The preferences file is not valid JSON.";
    internal const string PreferencesRecoveryWarning = "The preferences file could not be read; defaults are used.";
    internal const string PreferencesSchemaMismatch = "The preferences file has an unknown format.";
    internal const string PreferencesTooLarge = "The preferences file is too large.";
    internal const string QuickPanelHelperFailure = "The quick panel could not be refreshed.";
    internal const string RuntimeInventoryUnavailable = "The running node inventory is not available.";
    internal const string SelectionSessionChanged = "The connection changed while the node was being selected.";
    internal const string SettingsConflict = "The settings changed elsewhere. Reload and try again.";
    internal const string TestingRealUrl = "Testing the real URL…";
    internal const string WaitingForAuthenticationExpiryToStop = "Waiting for the authentication to expire before stopping…";
    internal const string WaitingForMrsProbe = "Waiting for the probe…";
}

/*
 * Keeps the texts of the settings save and the geo resource change as constants, so every caller
 * hands the same source string to translation.
 */
namespace Dordator.Client.Runtime;

/// <summary>Messages of the settings save and the geo resource change, as source texts for L.T.</summary>
internal static class AppText
{
    /// <summary>
    /// Ends with a colon and a space because the warning text is appended right after it.
    /// </summary>
    internal const string SaveWarnings = "Settings saved with warnings: ";
    internal const string SaveFailed = "The settings could not be saved; the previous settings are kept.";
    /// <summary>
    /// Also ends with a colon. The lowercase fragments below name the parts that could not be
    /// restored, and they are appended after it.
    /// </summary>
    internal const string SaveFailedWithRollback = "The settings could not be saved, and some of the previous state could not be restored: ";
    internal const string LiveLogRollbackFailed = "the log level";
    internal const string LiveConfigurationRollbackFailed = "the running configuration";
    internal const string StartupRollbackFailed = "the launch at startup setting";
    internal const string SavePreferenceRollbackFailed = "the saved settings";
    internal const string PreferenceRollbackFailed = "the settings in use";
    internal const string PreviousConnectionRestoreFailed = "the previous connection";
    internal const string GeoDataResultUnavailable = "The service returned no geo resource result.";
}

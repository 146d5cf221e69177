using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Which settings shape a connection, and how a network is identified for recovery.</summary>
internal static partial class SettingsChangePolicy
{
    private static readonly ClientSettings Defaults = new();

    /// <summary>
    /// The settings with everything that does not reach the core or the system proxy set back to
    /// its default, so two values compare equal exactly when a connection made with them is the
    /// same.
    /// </summary>
    internal static ClientSettings ConnectionSettings(ClientSettings settings) => settings with
    {
        StartAtLogin = Defaults.StartAtLogin,
        CloseToTray = Defaults.CloseToTray,
        LocalAutomationEnabled = Defaults.LocalAutomationEnabled,
        FolderSyncPath = Defaults.FolderSyncPath,
        FolderSyncAutomatic = Defaults.FolderSyncAutomatic,
        FolderSyncIncludesSettings = Defaults.FolderSyncIncludesSettings,
        AutoReconnect = Defaults.AutoReconnect,
        RestoreConnectionOnLaunch = Defaults.RestoreConnectionOnLaunch,
        AutoRefreshMinutes = Defaults.AutoRefreshMinutes,
        TestUrl = Defaults.TestUrl,
        TestTimeoutMs = Defaults.TestTimeoutMs,
    };
}

internal static class ConnectionRecoveryRules
{
    /// <summary>The name of the core's own TUN adapter, which is never the physical network.</summary>
    internal const string VirtualAdapterPrefix = "Meta";
    internal const string IdentitySeparator = "/";
    internal const string IdentityRecordSeparator = ";";
}

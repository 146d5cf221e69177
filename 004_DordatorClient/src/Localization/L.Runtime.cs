/*
 * Adds to the partial class L the English source texts of the runtime's notices about connections,
 * core switching, node source refreshes, system proxy recovery and saved connection state. They
 * sit directly on L beside the texts of L.Messages.cs and L.MainWindowHandlers.cs, so a new name
 * must not repeat one from those files.
 */
namespace Dordator.Client.Localization;

public static partial class L
{
    // Source texts of the runtime's notices (passed through T).
    internal const string AccountSnapshotStale = "The account or profile changed meanwhile; try again.";
    internal const string ActionCouldNotBeCompleted = "The action could not be completed.";
    internal const string ConnectionChangedWhileProcessing = "The connection changed while the request was processed.";
    internal const string ConnectionInterrupted = "The connection was interrupted.";
    internal const string ConnectionRestored = "The connection was restored.";
    /// <summary>
    /// Covers the case where both the switch and the return to the previous core failed.
    /// </summary>
    internal const string CoreSwitchFailedRecoveryFailed = "The core could not be switched, and the previous core could not be restored.";
    internal const string GroupRefreshFinished = "The node groups were refreshed.";
    /// <summary>
    /// The four NodeSourceRefresh texts are distinct outcomes: updated, unchanged, updated without
    /// the connection being restored, and failed.
    /// </summary>
    internal const string NodeSourceRefreshSucceeded = "The node sources were updated.";
    internal const string NodeSourceRefreshUnchanged = "The node sources are unchanged.";
    internal const string NodeSourceRefreshRecoveryFailed = "The node sources were updated, but the connection could not be restored.";
    internal const string NodeSourceRefreshFailed = "The node sources could not be updated.";
    /// <summary>
    /// Used where success cannot be confirmed either way, unlike ActionCouldNotBeCompleted, which
    /// states a failure.
    /// </summary>
    internal const string OperationOutcomeUnknown = "It is not known whether the operation completed.";
    internal const string ProcessBusy = "Another operation is in progress.";
    internal const string ProxyRecoveryCancelled = "The system proxy recovery was cancelled.";
    /// <summary>
    /// ProxyRecoveryHostRetry says a later attempt follows, while ProxyRecoveryRequiresReview asks
    /// the user to check the proxy first, so the choice depends on whether a retry is meant to
    /// come.
    /// </summary>
    internal const string ProxyRecoveryHostRetry = "The system proxy could not be restored yet; it will be tried again.";
    internal const string ProxyRecoveryRequiresReview = "The system proxy was changed by another program; review it before restoring.";
    internal const string RecoveryEnvironmentAlreadySet = "The recovery environment is already set.";
    internal const string RestoreSettingsClearFailed = "The saved connection could not be cleared.";
    internal const string RestoreSettingsClearPrevious = "The previous saved connection could not be cleared.";
    internal const string RestoreSettingsSaveFailed = "The connection could not be saved for the next launch.";
    internal const string RewriteAdvancedWarningShort = "Rewriting is on with advanced options; some traffic may bypass it.";
    internal const string RewriteRequiresDisconnect = "Disconnect before changing the rewrite settings.";
    internal const string ServiceModeSwitchedToTun = "The service mode was switched to TUN.";
    internal const string SubmittedDataBroken = "The submitted data is incomplete.";
    internal const string ValidationRejected = "These settings cannot be changed for this profile.";
    /// <summary>
    /// The last three ProxyRecovery texts are alternative states: the proxy still points here and
    /// can be put back, it was changed since and is left alone, or it can be put back only once its
    /// port is free.
    /// </summary>
    internal const string ProxyRecoveryReady = "The system proxy still points at this client; it can be put back.";
    internal const string ProxyRecoveryChanged = "The system proxy was changed since this client set it; it is left as it is.";
    internal const string ProxyRecoveryListening = "The system proxy's port is still in use; it can be put back once it is free.";
    internal const string SignInNotRemembered = "The sign-in could not be remembered on this device.";
}

namespace Dordator.Client.Localization;

public static partial class L
{
    /// <summary>Source texts of the connection recovery and portable startup notices.</summary>
    internal static partial class Key
    {
        internal const string WaitingNetwork = "Waiting for the network…";
        internal const string StopRetrying = "Stop retrying";
        internal const string ConnectionRetryLimitReached = "The connection could not be restored after several attempts.";
        internal const string ConnectionFailed = "The connection failed.";
        internal const string PortableProfileUnavailableRecovery = "The portable profile is not available; the connection was not restored.";
        internal const string PortableProfileUnavailablePhysically = "The portable profile's drive is not available.";
        internal const string CannotRecoverPortableProfile = "The portable profile could not be recovered.";
        internal const string RecoveredPortableProfile = "The portable profile was recovered.";
        internal const string PortableStartupDeferred = "The portable profile will be loaded once its drive is available.";
    }

    /// <summary>A transfer rate: the byte count per second.</summary>
    internal static string R(long bytesPerSecond) =>
        Dordator.Client.Runtime.ClientController.FormatBytes(bytesPerSecond) + "/s";

    /// <summary>
    /// Stands in for a hidden text that the code carries encoded: the argument is returned as it
    /// is, neither decoded nor replaced by plain text.
    /// </summary>
    internal static string LiteralTranslatedUtf8Text(string encoded) => encoded;

    // Source texts of node selection and the email code (ClientController.NodeAndProfileSwitch.cs).
    internal const string NODE_NOT_AVAILABLE = "That node is not available.";
    internal const string NODE_SELECTED = "The node was selected.";
    internal const string NODE_SELECTION_NOT_SAVED = "The node was switched, but the choice could not be saved.";
    internal const string NODE_SWITCHED = "The node was switched.";
    internal const string PROFILE_SWITCH_RESTORE_FAILED = "The profile could not be switched, and the previous profile could not be restored.";
    internal const string EMAIL_FIELD = "email address";
    internal const string EMAIL_CODE_COOLDOWN = "Wait {0} seconds before asking for another code.";
    internal const string EMAIL_CODE_SENT = "The code was sent to your email.";
}

namespace Dordator.Client;

public partial class MainWindow
{
    /// <summary>
    /// The window's source texts and the names of its profile card items (issue 7: the window reads
    /// them as S and no file held them). None is the empty text.
    /// </summary>
    private static class S
    {
        internal const string None = "";
        internal const string InvitationLinkQr = "Invitation link QR code";
        internal const string ConnectCopyable = "Connect";
        internal const string DisconnectCopyable = "Disconnect";
        internal const string ModesCopyable = "Modes";
        internal const string UpdateProfile = "Update profile";
        internal const string UpdatingProfile = "Updating the profile…";
        internal const string EditProfile = "Edit profile";
        internal const string EditNodes = "Edit nodes";
        internal const string NodeSourceManual = "Manual nodes";
        internal const string NodeSourceImport = "Imported nodes";
        internal const string AddNode = "Add node";
        internal const string AddNodeItem = "AddNodeItem";
        internal const string NodeDetection = "Node detection";
        internal const string ExportProfile = "Export profile";
        internal const string DeleteProfile = "Delete profile";
        internal const string DeleteProfileItem = "DeleteProfileItem";
        internal const string ThemeChangeFailed = "The theme could not be changed.";
        internal const string AutomationLinkCopied = "The automation link was copied.";
        internal const string ClipboardUnavailable = "The clipboard is not available.";
    }
}

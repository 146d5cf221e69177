namespace Dordator.Client;

public partial class MainWindow
{
    /// <summary>
    /// The window's source texts and the names of its profile card items, which the window reads as
    /// S. None is the empty text.
    /// </summary>
    private static class S
    {
        internal const string None = "";
        internal const string InvitationLinkQr = "Invitation link QR code";
        internal const string ConnectCopyable = "Connect";
        internal const string DisconnectCopyable = "Disconnect";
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
        // The navigation's entries, one a page in the order of the pages, and the row buttons.
        internal static readonly string[] Pages =
            ["Home", "Nodes", "Profiles", "Plans", "Invitations", "Account", "Connections", "Settings"];
        internal const string UseProfile = "Use";
        internal const string ProfileActions = "…";
        internal const string CreateOrder = "Order";
        internal const string EditNode = "Edit";
        internal const string DeleteNode = "Delete";
        internal const string CloseConnection = "Close";
        internal const string CopyLink = "Copy";
        // The geo auto-update choices, in the order of the draft's index (0 default, 1 on, 2 off).
        internal static readonly string[] GeoAutoUpdateChoices = ["Default", "On", "Off"];
    }

    /// <summary>Source texts of the profile export, login and account refresh; the section ids are the controller's.</summary>
    private static class U
    {
        internal const string ExportProfile = S.ExportProfile;
        internal const string ExportProfileFileName = "profile.zip";
        internal const string ProfileZipFilter = "Profile package (*.zip)|*.zip";
        internal const string ProfileRequestRevisionChanged = "The profile changed or was removed; nothing was exported.";
        internal const string LoginCancelled = "The sign-in was cancelled.";
        internal const string UsageDetail = nameof(UsageDetail);
        internal static string Ticket => baa.dli.Hc();
        internal static string InvitationTag => baa.dli.aSr();
    }

    /// <summary>Source texts of the order, ticket and renewal prompts.</summary>
    private static class Msg
    {
        internal const string SelectOrderFirst = "Select an order first.";
        internal const string SelectTicketFirst = "Select a ticket first.";
        internal const string ConfirmNewPeriodTitle = "Start a new period";
        internal const string ConfirmNewPeriodBody = "Start a new period now? The remaining time of the current period ends.";
    }

    /// <summary>Source texts of deleting and editing local profiles and nodes.</summary>
    private static class Strings
    {
        internal const string OnlyLocalConfigurationsCanBeDeleted = "Only local profiles can be deleted.";
        internal const string OnlyLocalConfigurationsCanBeEdited = "Only local profiles can be edited, and only while disconnected.";
        internal const string DeleteConfiguration = "Delete profile";
        internal const string DeleteConfigurationConfirm = "Delete the profile {0}?";
        internal const string NodeToDeleteNotFound = "The node is no longer in the profile.";
    }
}

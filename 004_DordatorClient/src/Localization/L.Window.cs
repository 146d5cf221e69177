/*
 * Adds to the nested Key class the English source texts of the main window's password change,
 * support ticket, update and account refresh forms. The other part of Key, in L.Messages.cs, holds
 * the tray and DNS texts, and names must be unique across both parts.
 */
namespace Dordator.Client.Localization;

public static partial class L
{
    /// <summary>Source texts of the main window's password, ticket, update and account forms.</summary>
    internal static partial class Key
    {
        internal const string CurrentPassword = "Current password";
        internal const string NewPassword = "New password";
        internal const string ConfirmPassword = "Confirm the new password";
        /// <summary>
        /// States the whole password rule in one message: the current password is filled in, and
        /// the new password is entered the same way twice.
        /// </summary>
        internal const string PasswordInvalid = "Enter the current password and the same new password twice.";
        internal const string PasswordChangeFailed = "The password could not be changed.";
        internal const string TicketTitle = "Title";
        internal const string TicketBody = "Message";
        internal const string TicketPriority = "Priority";
        internal const string TicketFiles = "Attach images";
        internal const string TicketInvalid = "Enter a title and a message.";
        internal const string TicketFailed = "The ticket could not be sent.";
        /// <summary>
        /// Separate from TicketFailed: this one reports that the ticket was not sent because the
        /// signed-in account changed.
        /// </summary>
        internal const string TicketIdentityChanged = "The signed-in account changed; the ticket was not sent.";
        /// <summary>
        /// Has the same text as Key.CheckUpdates in L.Messages.cs, so both names give one lookup
        /// key and share one translation.
        /// </summary>
        internal const string UpdateCheck = "Check for updates";
        internal const string UpdateChecking = "Checking for updates…";
        internal const string UpdateCheckFailed = "The update check failed.";
        internal const string UpdateDownloading = "Downloading the update…";
        internal const string UpdateInstalling = "Installing the update…";
        internal const string UpdateInstallFailed = "The update could not be installed.";
        internal const string LanguageSaveFailed = "The language could not be saved.";
        internal const string AccountRefreshOrders = "Refresh the orders";
        internal const string AccountRefreshTickets = "Refresh the tickets";
        /// <summary>
        /// Only this refresh label is a bare "Refresh", while the order and ticket labels name what
        /// they refresh.
        /// </summary>
        internal const string AccountRefreshUpdates = "Refresh";
    }
}

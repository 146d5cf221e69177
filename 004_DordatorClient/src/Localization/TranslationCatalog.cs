/*
 * Returns each fixed English text, style key or command name from its own parameterless method.
 * The two style values on the next lines are read from ThemeKeys and ClientTheme, so they follow
 * whatever those members hold.
 */
using Dordator.Client.UI;

namespace Dordator.Client.Localization;

/// <summary>
/// Source texts and resource keys of the main window's invitation QR dialog, profile import menu
/// and keyboard commands.
/// </summary>
internal static class TranslationCatalog
{
    internal static class Resources
    {
        internal static class Control
        {
            /// <summary>
            /// This key is a literal string, while the next two are read from theme members each
            /// time they are called.
            /// </summary>
            internal static string InvitationButtonStyle() => "InvitationButton";
            internal static string PrimaryButtonStyle() => ThemeKeys.PrimaryButtonStyle;
            internal static string MutedForeground() => ClientTheme.Subtle;
            internal static string InvitationTooltip() => "Show the invitation QR code";
            internal static string InvitationTitle() => "Invitation QR code";
            internal static string InvitationHeading() => "Invite friends";
            internal static string InvitationHint() => "Scan the code to open your invitation link.";
            internal static string CloseText() => "Close";
            internal static string ImportFromApp() => "Import from an app";
            internal static string ImportFromFile() => "Import from a file";
            /// <summary>
            /// This method and the next return command names rather than display text.
            /// </summary>
            internal static string ToggleConnectionCommand() => "ToggleConnection";
            internal static string QuitCommand() => "Quit";
        }
    }
}

/*
 * Adds to L the two texts used when confirming a quit that would discard unsaved settings.
 */
namespace Dordator.Client.Localization;

public static partial class L
{
    internal const string DiscardUnsavedSettings = "Some settings could not be saved. Quit and discard them?";
    internal const string QuitDordatorConfirm = "Quit Dordator";
}

namespace Dordator.Client;

// Stand-in for a hidden string table of the main window (MainWindow.PurchaseAndGridHandlers.cs reads it): the text
// behind these names was hidden from a reader and is not in the repository. Each member returns its
// own name and recovers no text.
internal static class EncodedStrings
{
    internal static class Values
    {
        internal static string RoutingEditor() => nameof(RoutingEditor);
        internal static string ProfileEditor() => nameof(ProfileEditor);
    }
}

namespace Dordator.Client.Localization;

// Stand-in for a hidden string table of the main window (MainWindow.cs reads it as L.Text): the
// text behind these short names was hidden from a reader and is not in the repository. Each member
// returns its own name and recovers no text.
public static partial class L
{
    internal static class Text
    {
        internal static string L3 => nameof(L3);
        internal static string L5 => nameof(L5);
        internal static string L7 => nameof(L7);
        internal static string LL => nameof(LL);
        internal static string L3r => nameof(L3r);
        internal static string L4r => nameof(L4r);
        internal static string L4h => nameof(L4h);
        internal static string L3h => nameof(L3h);
        internal static string LI => nameof(LI);
        internal static string LJ => nameof(LJ);
        internal static string LK => nameof(LK);
    }
}

// Stands in for a hidden string table on L: each member returns its own name. It recovers no text.
namespace Dordator.Client.Localization;

public static partial class L
{
    internal static string Eg() => nameof(Eg);
    internal static string jU() => nameof(jU);
    internal static string asw() => nameof(asw);
    internal static string asX() => nameof(asX);
    internal static string asx() => nameof(asx);
    internal static string asY() => nameof(asY);
}

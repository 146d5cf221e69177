// Stands in for a hidden string table: each phrase returns its own name. It recovers no text.
namespace Dordator.Client.Backend;

internal static class ManagedText
{
    internal static string Phrase(int id) => nameof(Phrase) + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

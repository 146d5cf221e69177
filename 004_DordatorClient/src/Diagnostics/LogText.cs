// Stands in for a hidden string table: Embedded returns the key it is given, undecoded. It recovers
// no text.
namespace Dordator.Client.Diagnostics;

internal static class LogText
{
    internal static string Embedded(string key) => key;
}

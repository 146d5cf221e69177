namespace Dordator.Client.Runtime;

// Stand-in for a hidden string table: the runtime's numbered texts were hidden from a reader and are
// not in the repository. Each entry returns its own name and number and recovers no text.
internal static class LI
{
    internal static string Runtime(int id) => nameof(Runtime) + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

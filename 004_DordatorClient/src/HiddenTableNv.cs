// Stands in for a hidden string table: each member returns its own name. It recovers no text.
namespace baa;

internal static class nv
{
    internal static nvStrings bUd() => new();
}

internal sealed class nvStrings
{
    internal string baF() => nameof(baF);
    internal string baG() => nameof(baG);
}

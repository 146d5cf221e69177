// Stands in for a hidden string table: each member returns its own name. It recovers no text.
namespace baa;

internal static class vm
{
    internal static vmStrings bUH() => new();
}

internal sealed class vmStrings
{
    internal string bXL() => nameof(bXL);
    internal string bXM() => nameof(bXM);
    internal string bXN() => nameof(bXN);
}

// Stands in for a hidden string table: each member returns its own name. It recovers no text.
namespace Dordator.Client.Runtime;

internal static class datum
{
    internal static string qon => nameof(qon);
}

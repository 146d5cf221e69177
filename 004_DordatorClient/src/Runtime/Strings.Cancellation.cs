namespace Dordator.Client.Runtime;

internal static partial class Strings
{
    internal const string OperationCanceled = "Operation canceled.";
}

namespace Dordator.Client.Runtime;

/// <summary>
/// Closing the system proxy was aborted because writing the proxy property failed; that failure
/// is <see cref="PropertyChange"/>.
/// </summary>
internal sealed class CloseSystemProxyAbortException(Exception propertyChange)
    : Exception(propertyChange.Message, propertyChange)
{
    internal Exception PropertyChange { get; } = propertyChange;
}

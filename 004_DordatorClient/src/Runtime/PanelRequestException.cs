namespace Dordator.Client.Runtime;

/// <summary>A panel request that failed, with its kind and whether repeating it may succeed.</summary>
public sealed class PanelRequestException(PanelFailureKind kind, string message, Exception? innerException = null, bool retryable = false)
    : Exception(message, innerException)
{
    public PanelFailureKind Kind { get; } = kind;
    public bool Retryable { get; } = retryable;
    /// <summary>Set when the rejection came from the gateway the session is bound to, so the
    /// session itself is known to be refused.</summary>
    public bool BindingProven { get; init; }
}

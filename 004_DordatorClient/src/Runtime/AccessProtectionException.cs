namespace Dordator.Client.Runtime;

/// <summary>Managed access could not be protected: its proof was not saved, or its refresh did not stop in time.</summary>
internal sealed class AccessProtectionException(string message, Exception? innerException = null)
    : InvalidOperationException(message, innerException);

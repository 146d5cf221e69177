namespace Dordator.Service;

/// <summary>A core process or its session could not be cleaned up; the service reports it as unresolved cleanup.</summary>
internal sealed class RuntimeCleanupException(string message, Exception? innerException = null)
    : Exception(message, innerException);

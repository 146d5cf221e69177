namespace Dordator.Client.Backend;

/// <summary>A site address that is not a safe HTTPS address was refused.</summary>
public sealed class UnsafeSiteUrlException(string message, Exception? inner = null) : Exception(message, inner);

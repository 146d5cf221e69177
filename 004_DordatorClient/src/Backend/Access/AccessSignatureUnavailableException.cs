namespace Dordator.Client.Backend.Access;

/// <summary>The signature that vouches for the operator's configuration could not be checked.</summary>
public sealed class AccessSignatureUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>No verifier for the configuration's signature is available on this machine.</summary>
public sealed class AccessSignatureVerifierUnavailableException(string message) : Exception(message);

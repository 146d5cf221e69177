namespace Dordator.Client.Runtime;

/// <summary>
/// What the client can tell about the core whose statistics it reads. The service verifies the
/// runtime folder before it starts a core (TrustedRuntimeDirectory), so a core it started for this
/// client's connection is Trusted; any other core is Unknown.
/// </summary>
internal static class CoreBinaryIdentity
{
	internal enum Observation
	{
		Unknown,
		Trusted
	}
}

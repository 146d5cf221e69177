using System.IO;

namespace Dordator.Client.Runtime;

/// <summary>Faults of a message on the service pipe (ServiceProtocol).</summary>
internal static class ProtocolMalformation
{
	/// <summary>
	/// True when the pipe refused a message for its length prefix (ServiceProtocol.ReadAsync): the
	/// reply was too large, which says nothing about whether the core is reachable.
	/// </summary>
	internal static bool IsOversize(Exception error) =>
		error is InvalidDataException && error.Message.StartsWith("Invalid pipe message length", StringComparison.Ordinal);
}

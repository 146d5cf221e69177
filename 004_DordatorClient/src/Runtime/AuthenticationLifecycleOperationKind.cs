namespace Dordator.Client.Runtime;

/// <summary>What a session operation does to the signed-in session.</summary>
internal enum AuthenticationLifecycleOperationKind
{
    /// <summary>Ends a session the panel refused.</summary>
    UnauthorizedSessionRevocation,
}

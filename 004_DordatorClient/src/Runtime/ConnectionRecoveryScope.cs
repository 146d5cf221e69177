namespace Dordator.Client.Runtime;

/// <summary>The recovery attempt a manual ordinary connect runs as (its ticket).</summary>
internal readonly record struct ConnectionRecoveryScope(long Ticket);

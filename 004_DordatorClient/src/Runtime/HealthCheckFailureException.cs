namespace Dordator.Client.Runtime;

/// <summary>The check that the core's route works did not pass before its deadline.</summary>
internal sealed class HealthCheckFailureException(string message) : Exception(message);

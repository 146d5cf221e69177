namespace Dordator.Client.Runtime;

/// <summary>
/// What one probe of a provider found (ProviderProbeService): whether its source answered, and
/// what it announced; null for what it did not announce. Usage is the bytes used (upload and
/// download).
/// </summary>
internal sealed record ProviderProbe(bool Reachable, int? Users, DateTimeOffset? Expires, int? Subnodes, long? Usage);

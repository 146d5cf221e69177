namespace Dordator.Shared;

// The documents that SharedJson serializes.
public sealed record ProfileSet(string? ActiveId, IReadOnlyList<string> Profiles);
public sealed record Snapshot(DateTimeOffset Utc, string State);
public sealed record TunnelOptions(bool Enabled, string? Stack, TunnelDnsProfile? Dns);
public sealed record TunnelDnsProfile(string Id, string Name, IReadOnlyList<string> Servers);
public sealed record PacketBackendBuildResult(bool Success, string? Error);
public sealed record ProcessNetworkUsage(int ProcessId, string Name, long UploadBytes, long DownloadBytes);
public sealed record DnsResolverSettings(bool Enabled, string? Listen);
public sealed record DnsResolverEndpoint(string Address);
public sealed record DnsPolicyRule(string Pattern, IReadOnlyList<DnsResolverEndpoint> Resolvers);

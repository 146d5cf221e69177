/*
 * Holds the shared data records for proxy nodes, their health and capabilities, DNS profiles and
 * resolver documents, and inspected geo resources. The source-generated SharedJson context lists
 * the root types that get generated serializers. It writes camelCase names, leaves out null
 * properties and indents its output.
 */
using System.Text.Json.Serialization;
namespace Dordator.Shared;
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
[JsonSerializable(typeof(ProfileSet))]
[JsonSerializable(typeof(DnsProfileSet))]
[JsonSerializable(typeof(DnsResolverDocument))]
[JsonSerializable(typeof(Snapshot))]
[JsonSerializable(typeof(TunnelOptions))]
[JsonSerializable(typeof(PacketBackendBuildResult))]
[JsonSerializable(typeof(DnsValidationResult))]
[JsonSerializable(typeof(DiagnosticSnapshot))]
[JsonSerializable(typeof(GeoResourceInspection))]
[JsonSerializable(typeof(IReadOnlyList<ProcessNetworkUsage>))]
[JsonSerializable(typeof(IReadOnlyList<ProxyNodeHealth>))]
[JsonSerializable(typeof(IReadOnlyDictionary<Guid, ProxyCapabilityResult>))]
public partial class SharedJson : JsonSerializerContext;
public sealed record ProxyNode(Guid Id, string Name, string Type, string ConfigLine, string Inspection, bool SupportsUdp);
public sealed record ProxyCapabilityResult(Guid NodeId, bool TcpReachable, bool UdpReachable, bool DnsResolved, bool DnsOverNodeWorked, string? Error) {
    /// <summary>
    /// The node id comes from the caller as a Guid, not from the health record's string NodeId.
    /// DnsResolved stays true unless either DNS check failed. DnsOverNodeWorked is true for every
    /// DNS status except SystemUsed, so NotProbed also gives true. For example, Status Reachable,
    /// Udp NotProbed and Dns NotProbed give TcpReachable true, UdpReachable false, DnsResolved true
    /// and DnsOverNodeWorked true.
    /// </summary>
    public static ProxyCapabilityResult FromHealth(Guid nodeId, ProxyNodeHealth health) => new(nodeId, health.Status == ProxyNodeStatus.Reachable, health.Udp == UdpCapabilityStatus.Supported, health.Dns != DnsCapabilityStatus.Failed && health.Status != ProxyNodeStatus.DnsFailed, health.Dns != DnsCapabilityStatus.SystemUsed, health.Error);
}
public enum ProxyNodeStatus { Unknown, Reachable, DnsFailed, HandshakeFailed, RemoteRejected, Unsupported }
public enum UdpCapabilityStatus { NotProbed, Supported, Unsupported, NotApplicable }
// System-DNS protection is fail-closed: explicit encrypted or system-only resolvers avoid the host resolver.
public enum DnsCapabilityStatus { NotProbed, Encrypted, SystemUsed, Failed }
public sealed record ProxyNodeHealth(string NodeId, ProxyNodeStatus Status, UdpCapabilityStatus Udp, DnsCapabilityStatus Dns, int? LatencyMs, DateTimeOffset CheckedUtc, string? Error);
// Operation metadata describes parsed structure only; numeric tuning detail is deliberately absent.
public sealed record ProxyNodeInspection(string ConfigName, string DisplayName, string CanonicalType, ProxyNodeSecurity Security, ProxyNodeTransport Transport, bool UdpSupported, bool Cipher2022, bool HasEthernet, IReadOnlyList<string> UnsupportedBackends, IReadOnlyList<string> Warnings) {
    /// <summary>
    /// A node runs natively only when the inspection found no unsupported backend, so one listed
    /// backend is enough to block it.
    /// </summary>
    public bool CanRunNatively => UnsupportedBackends.Count == 0;
    /// <summary>
    /// Picks the localized ready text when the list is empty, and otherwise the unsupported text
    /// built from the backend names.
    /// </summary>
    public string UnsupportedBackendText => UnsupportedBackends.Count == 0 ? Text.T.ProxyNodeBackendReady : Text.T.ProxyNodeBackendUnsupported(UnsupportedBackends);
}
public enum ProxyNodeSecurity { None, Tls, Reality }
public enum ProxyNodeTransport { Tcp, WebSocket, Grpc, HttpUpgrade, XHttp }
public enum MapModeKind { Direct, Custom, DnsFastest, DnsStrongestPrivacy }
public sealed record DnsProfileSet(string? ActiveId, IReadOnlyList<TunnelDnsProfile> Profiles);
public sealed record DnsResolverDocument(DnsResolverSettings Settings, IReadOnlyList<DnsResolverEndpoint> Hosts, IReadOnlyList<DnsResolverEndpoint> Ns, IReadOnlyList<DnsPolicyRule> Policies);
public sealed record DnsValidationResult(bool Success, IReadOnlyList<DnsListenerIssue> Missing);
/// <summary>
/// Each entry names one endpoint and flags whether its TCP listener, its UDP listener, or both were
/// missing.
/// </summary>
public sealed record DnsListenerIssue(string Endpoint, bool MissingTcp, bool MissingUdp);
public sealed record GeoResourceInspection(GeoResourceKind Kind, GeoResourceFormatKind Format, long Size, string Sha256, IReadOnlyList<string> Categories);

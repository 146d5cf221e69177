namespace Dordator.Client.Backend;

/// <summary>
/// ManifestPath is relative to each source.
/// </summary>
public sealed record DiscoveryOptions(IReadOnlyList<Uri> Sources, ClientIdentity Identity, string ManifestPath = "/client/relaydesk/manifest");

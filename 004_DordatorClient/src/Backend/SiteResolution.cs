/*
 * Holds a resolved site's gateways, expiry, refresh interval, configuration version and feature
 * flags as immutable data.
 */
namespace Dordator.Client.Backend;

/// <summary>
/// Record equality compares both list members by reference, so separate lists with equal contents
/// still differ.
/// </summary>
public sealed record SiteResolution(
    string Identifier,
    string Name,
    IReadOnlyList<Uri> Gateways,
    Uri? Website,
    DateTimeOffset ExpiresAt,
    int RefreshSeconds,
    string ConfigurationVersion,
    string? Description,
    bool RegistrationEnabled,
    bool InvitationsEnabled,
    IReadOnlyList<Uri> DiscoverySources);

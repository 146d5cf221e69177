/*
 * Records for imported geo resources: a selection identifies one stored resource and its origin,
 * and a snapshot groups selections under a revision with warnings.
 */
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed record GeoResourceSelection(
    Guid Id, GeoResourceKind Kind, GeoResourceFormatKind Format, string SourceName,
    DateTimeOffset ImportedAt, long Size, string Sha256, IReadOnlyList<string> Categories)
{
    public GeoResourceOrigin Origin { get; init; }
    public string? SourceKey { get; init; }
    public string? SourceUrlSha256 { get; init; }
    public DateTimeOffset? LastCheckedAt { get; init; }
}

public sealed record GeoResourceSnapshot(
    string Revision, IReadOnlyList<GeoResourceSelection> Selections, bool MetadataInvalid, IReadOnlyList<string> Warnings);

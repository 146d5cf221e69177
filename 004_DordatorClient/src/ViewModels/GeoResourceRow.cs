/*
 * Immutable geo resource display row, compared by value.
 */
using Dordator.Shared;

namespace Dordator.Client.ViewModels;

internal sealed record GeoResourceRow(
    GeoResourceKind Kind,
    string Title,
    bool HasOverride,
    string Summary,
    string Digest,
    string Categories);

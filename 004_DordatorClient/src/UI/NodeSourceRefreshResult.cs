/*
 * Immutable record of an outcome, a source count and an optional FailedSource; ToString shows only
 * Outcome.
 */
namespace Dordator.Client.UI;

public sealed record NodeSourceRefreshResult(
    NodeSourceRefreshOutcome Outcome,
    int SourceCount,
    int? FailedSource = null)
{
    public override string ToString() => $"{nameof(NodeSourceRefreshResult)} {Outcome}";
}

/*
 * Immutable pairing of a profile Id with its refresh outcome, compared by value.
 */
namespace Dordator.Client.UI;

public sealed record ProfileRefreshResult(
    string ProfileId,
    ProfileRefreshOutcome Outcome);

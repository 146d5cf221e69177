/*
 * Describes one deposit change's result as an immutable value record.
 */
namespace Dordator.Client.UI;

/// <summary>
/// A positional record, so two results are equal when every field matches.
/// </summary>
public sealed record DepositMutationResult(
    string Id,
    long AmountCents,
    DepositMutationOutcome Outcome,
    string? TradeNo,
    bool NeedsRefresh,
    string Message);

using System.Numerics;
using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

/// <summary>
/// The purchase page's traffic estimate for an account: what it has used, the rate it used
/// traffic at lately, and what would be left of its allowance at expiry at that rate.
/// </summary>
internal static class PurchaseTrafficEstimator
{
    internal enum Sufficiency
    {
        Sufficient,
        Insufficient,
    }

    internal sealed record Summary(BigInteger EstimatedRemainderAtExpiry, Sufficiency Sufficiency);

    /// <summary>Upload plus download the panel counts for the account (its u and d fields); negative counts count as none.</summary>
    internal static long BaseUsedBytes(PanelAccount account)
    {
        long Count(string name) => Math.Max(0, Protocol.OptionalInt64(account.Fields, name) ?? 0);
        return (long)Math.Min(long.MaxValue, (decimal)Count("u") + Count("d"));
    }

    /// <summary>
    /// Bytes a day: the mean of the daily series when there is one, else the last 7 days' total
    /// over 7, else the last 30 days' over 30; none without any of them. The allowance
    /// (<paramref name="capacity"/>) caps a day's rate.
    /// </summary>
    internal static Bytes? ObservedDailyRate(decimal[]? series, decimal? lastWeek, decimal? lastMonth, decimal? capacity)
    {
        decimal? rate = series is { Length: > 0 } ? series.Average()
            : lastWeek is { } week ? week / 7
            : lastMonth is { } month ? month / 30
            : null;
        if (rate is not { } value || value <= 0) return null;
        if (capacity is > 0 && value > capacity) value = capacity.Value;
        return new Bytes((long)Math.Min(long.MaxValue, Math.Ceiling(value)));
    }

    /// <summary>What the allowance leaves at expiry after <paramref name="days"/> at <paramref name="rate"/> bytes a day.</summary>
    internal static Summary Summarize(PanelAccount account, long rate, long days)
    {
        var remainder = (BigInteger)account.TransferLimit - BaseUsedBytes(account) - (BigInteger)rate * days;
        return remainder >= 0
            ? new Summary(remainder, Sufficiency.Sufficient)
            : new Summary(BigInteger.Zero, Sufficiency.Insufficient);
    }
}

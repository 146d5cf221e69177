/*
 * Reads optional plan and account fields from JSON and decides what a plan selection means and why
 * it may be blocked. CurrentPlanId supplies the account's plan to Intent and UnavailableReason,
 * which compare it with the selected plan and period.
 */
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using static Dordator.Client.Backend.Protocol;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

internal static class CommerceRules
{
    internal static long? OptionalInteger(JsonElement value, string key) {
        // A present, non-null value is handed to RequiredInt64 for reading; a missing or null key
        // gives null.
        return value.TryGetProperty(key, out var item) && item.ValueKind != JsonValueKind.Null ? RequiredInt64(value, key) : null;
    }

    internal static bool? OptionalFlag(JsonElement value, string key) {
        return value.TryGetProperty(key, out var item) && item.ValueKind != JsonValueKind.Null
            ? item.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw BackendException.Response(T(Tokens.T1015)) }
            : null;
    }

    internal static long? CurrentPlanId(PanelAccount? account) {
        // A missing, zero or negative plan id is treated as having no plan.
        return account is null || OptionalInteger(account.Fields, Keys.PlanId) is not { } id || id <= 0 ? null : id;
    }

    internal static PurchaseIntent Intent(long? current, long selected, string period) {
        // The checks run in order: period T1016 is always Reset, no current plan is Purchase, and
        // a different plan is Change. The same plan is Renewal unless the period is T1017, which
        // gives Purchase. For example, current 5, selected 5 and any other period give Renewal.
        return period == Tokens.T1016 ? PurchaseIntent.Reset : current is null ? PurchaseIntent.Purchase : current == selected ? (period != Tokens.T1017 ? PurchaseIntent.Renewal : PurchaseIntent.Purchase) : PurchaseIntent.Change;
    }

    internal static string? UnavailableReason(JsonElement plan, long? currentPlan, string period, PanelAccount? account, DateTimeOffset now) {
        var same = currentPlan == RequiredInt64(plan, Keys.Id);
        var sale = OptionalFlag(plan, Keys.Sell);
        var renewal = OptionalFlag(plan, Keys.Renew);
        // Null when there is no account; otherwise the account must not be banned, must have a
        // nonzero transfer limit, and must not be past its expiry (no expiry counts as still
        // valid).
        bool? available = account is null ? null : !account.Banned && account.TransferLimit != 0 && (account.ExpiresAt is not { } ends || ends > now);
        // A ban is checked first, so it overrides every other reason.
        if (account?.Banned == true) return Tokens.T1018;
        if (period == Tokens.T1016)
            return (sale is not null || renewal is not null) && (!same || available == false) ? Tokens.T1020 : null;
        // Capacity is checked only when switching plans; a missing capacity passes, because `is <=
        // 0` does not match null.
        if (!same && OptionalInteger(plan, Keys.CapacityLimit) is <= 0) return Tokens.T1021;
        // A plan not for sale stays blocked unless it is the current plan and renewal is not
        // explicitly disabled.
        if (sale == false && (renewal == false || !same)) return Tokens.T1022;
        if (same && renewal == false) return Tokens.T1024;
        return sale == false && renewal == true && available == false ? Tokens.T1025 : null;
    }

    /// <summary>
    /// An unknown filter name throws ArgumentException instead of being passed through.
    /// </summary>
    internal static string? OrderFilter(string filter) => filter switch { Tokens.T1026 => null, Tokens.T1027 => Tokens.T1013, Tokens.T1028 => Tokens.T1012, Tokens.T1029 => Tokens.T1030, Tokens.T1031 => Tokens.T1032, Tokens.T1033 => Tokens.T1033, _ => throw new ArgumentException(T(Tokens.T1035)) };
}

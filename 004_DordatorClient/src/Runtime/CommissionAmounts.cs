/*
 * Converts money between typed input, backend JSON and whole cents, and parses withdrawal
 * settings. InputCents checks user text, while OptionalCents and Withdrawal send JSON values
 * through the private Cents check. That check turns bad format, negative values and overflow into
 * BackendException responses.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using static Dordator.Client.Backend.Protocol;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

internal static class CommissionAmounts
{
    public static long InputCents(string? input) {
        // Null input is replaced by Tokens.T1036 before validation.
        var normalized = input?.Trim() ?? Tokens.T1036;
        // The 11-character cap and the T1037 pattern are both checked before any parsing.
        if (normalized.Length > 11 || !Regex.IsMatch(normalized, Tokens.T1037, RegexOptions.CultureInvariant)) throw new InvalidOperationException(T(Tokens.T1038));
        // The cast drops any fraction of a cent: 12.345 becomes 1234.5 and then 1234. A zero
        // result is rejected on the next line.
        var cents = (long)(decimal.Parse(normalized, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture) * 100m);
        return cents > 0 ? cents : throw new InvalidOperationException(T(Tokens.T1039));
    }

    public static long? OptionalCents(JsonElement fields, string key) {
        return fields.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null ? Cents(value) : null;
    }

    private static long Cents(JsonElement value) {
        try {
            // Only numbers are accepted, or strings matching the T1040 pattern; other kinds fail
            // before conversion.
            if ((value.ValueKind != JsonValueKind.Number && value.ValueKind != JsonValueKind.String) ||
                value.ValueKind == JsonValueKind.String && !Regex.IsMatch(value.GetString()!, Tokens.T1040, RegexOptions.CultureInvariant))
                throw BackendException.Response(T(Tokens.T1041));
            // An overflow during conversion is caught below and reported as a backend response
            // error; negative amounts are rejected.
            var cents = (long)Protocol.Cents(value);
            return cents >= 0 ? cents : throw BackendException.Response(T(Tokens.T1042));
        } catch (OverflowException) { throw BackendException.Response(T(Tokens.T1043)); }
    }
    public static WithdrawalOptions Withdrawal(JsonElement value) {
        // Enable must be a boolean, Legacy an array of strings only, and Minimum non-null; any
        // miss raises the same single error.
        if (!value.TryGetProperty(Keys.Enable, out var enable) || enable.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !value.TryGetProperty(Keys.Legacy, out var methods) || methods.ValueKind != JsonValueKind.Array || methods.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String) ||
            !value.TryGetProperty(Keys.Minimum, out var minimum) || minimum.ValueKind == JsonValueKind.Null)
            throw BackendException.Response(T(Tokens.T1044));
        // The notice text and link fall back to empty strings, while the minimum goes through the
        // same Cents check.
        return new(enable.GetBoolean(), methods.EnumerateArray().Select(x => x.GetString()!).ToArray(), Cents(minimum), OptionalString(value, Keys.NoticeText) ?? string.Empty, OptionalString(value, Keys.Link) ?? string.Empty);
    }
}

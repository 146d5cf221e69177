/*
 * Turns a backend configuration JSON object into AuthenticationOptions: four boolean switches go
 * through the strict Bool parser, and a deduplicated list of allowed email entries is read only
 * when login is required. Any malformed value raises a BackendException response error instead of
 * falling back to a default.
 */
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using static Dordator.Client.Backend.Protocol;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

internal static class AuthenticationRequirements
{
    public static AuthenticationOptions Parse(JsonElement config, Uri? verifiedWebsite) {
        List<string> emails = [];
        // The allowed list is read only when RequireLogin parses as true; a missing or null list
        // leaves the list empty rather than failing.
        if (Bool(config, Keys.RequireLogin) && config.TryGetProperty(Keys.AllowedEmails, out var allowed) && allowed.ValueKind != JsonValueKind.Null)
        {
            if (allowed.ValueKind != JsonValueKind.Array) throw BackendException.Response(T(Tokens.T1011));
            foreach (var item in allowed.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) throw BackendException.Response(T(Tokens.T1011));
                // Trimming and then stripping leading '@' turns " @x.org " into "x.org", so a bare
                // domain and an @-prefixed one end up alike.
                var address = item.GetString()!.Trim().TrimStart('@');
                if (address.Length == 0 || address.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '/' or '@' or '\\')) throw BackendException.Response(T(Tokens.T1011));
                // Duplicates are compared case-insensitively, and the first spelling seen is the
                // one kept.
                if (!emails.Contains(address, StringComparer.OrdinalIgnoreCase)) emails.Add(address);
            }
        }
        // The website is normalised through HttpsUri; a null website stays null.
        return new(verifiedWebsite is null ? null : HttpsUri(verifiedWebsite.AbsoluteUri).AbsoluteUri, Bool(config, Keys.CheckBlacklist), Bool(config, Keys.CheckIntegrity), Bool(config, Keys.CheckSandbox), emails);
    }
    private static bool Bool(JsonElement config, string key) {
        // A missing or null key counts as false, not as an error.
        if (!config.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return false;
        // Only JSON true/false is accepted, or a string or number whose text equals T1012 (true)
        // or T1013 (false); anything else throws.
        return value.ValueKind switch {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String or JsonValueKind.Number when value.ToString() == Tokens.T1012 => true,
            JsonValueKind.String or JsonValueKind.Number when value.ToString() == Tokens.T1013 => false,
            _ => throw BackendException.Response(T(Tokens.T1014))
        };
    }
}

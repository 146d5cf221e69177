/*
 * Validates sign-in input: a resend countdown in whole seconds, and an email check that returns a
 * localized message, or null when the address passes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

static class AuthenticationWindow
{
    /// <summary>
    /// Rounds up, then clamps to 0..60. For example, 12.3 s left gives 13, a past time gives 0, and
    /// 90 s gives 60.
    /// </summary>
    internal static int ResendSeconds(DateTimeOffset availableAt, DateTimeOffset now) =>
        (int)Math.Clamp(Math.Ceiling((availableAt - now).TotalSeconds), 0, 60);

    internal static string? EmailValidationMessage(string input)
    {
        var email = input.Trim();
        if (email.Length == 0) return L.T("authentication.email_required");
        if (!email.Contains('@')) return L.T("authentication.email_missing_at");
        var generic = L.T("authentication.email_invalid");
        // Enforces the byte and character limits, exactly one '@', and no whitespace, so the split
        // below always yields two parts.
        if (System.Text.Encoding.UTF8.GetByteCount(email) > 254 || !Regex.IsMatch(email, @"^(?=.{3,254}$)[^@\s]{1,64}@[^@\s]{1,253}$", RegexOptions.CultureInvariant)) return generic;
        var parts = email.Split('@');
        if (parts[0].Length > 64 || parts[0].StartsWith('.') || parts[0].EndsWith('.') || parts[0].Contains("..", StringComparison.Ordinal)) return generic;
        return parts[1].Split('.').All(label => label.Length is > 0 and <= 63 && !label.StartsWith('-') && !label.EndsWith('-')) ? null : generic;
    }
}

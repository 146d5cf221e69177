using System.Globalization;
using System.Text.RegularExpressions;

namespace Dordator.Client.Runtime;

/// <summary>
/// The window's tunable delays and texts: a value named in the program's runtime configuration
/// (runtimeconfig.json, configProperties) replaces the default the caller gives.
/// </summary>
internal static class RuntimeSettings
{
    /// <summary>A delay in milliseconds, clamped to the caller's range; an unreadable value keeps the default.</summary>
    internal static int GetUiMs(string name, int fallback, int minimum, int maximum) =>
        Math.Clamp(
            AppContext.GetData(name)?.ToString() is { } text &&
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value : fallback,
            minimum, maximum);

    internal static string GetText(string name, string fallback) =>
        AppContext.GetData(name) as string is { Length: > 0 } text ? text : fallback;

    /// <summary>A text written with \uXXXX escapes, as the source keeps it.</summary>
    internal static string UnicodeText(string escaped) => Regex.Unescape(escaped);

    /// <summary>As <see cref="UnicodeText"/>, with \n escapes for its line breaks.</summary>
    internal static string UnicodeLines(string escaped) => UnicodeText(escaped);
}

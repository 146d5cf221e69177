/*
 * Builds and parses automation URIs for the running client. Parse checks size, characters and
 * prefix, splits the route from the query, and decodes each key-value pair. It then matches the
 * route against an exact set of parameter keys to build an AutomationCommand. ToUri rebuilds a
 * canonical URI from that command. Parse uses it to recheck the size of select commands, and
 * ClientActivationParser uses it to normalize arguments.
 */
using System.Text;

namespace Dordator.Client.Runtime;

/// <summary>One validated user-intent operation for the running Client.</summary>
public sealed record AutomationCommand(AutomationCommandKind Kind, string? Mode = null, string? ProfileId = null, string? Group = null, string? Node = null)
{
    /// <summary>
    /// Each kind maps to its route text, and parameter values are escaped with
    /// Uri.EscapeDataString. A null parameter is replaced by a fallback string before escaping, and
    /// an unknown kind throws.
    /// </summary>
    public string ToUri() => baa.dli.aAU() + (Kind switch
    {
        AutomationCommandKind.Connect => baa.dli.aAq(),
        AutomationCommandKind.Disconnect => baa.dli.aAR(),
        AutomationCommandKind.Panel => baa.dli.aAr(),
        AutomationCommandKind.Mode => baa.dli.aAS() + Uri.EscapeDataString(Mode ?? baa.dli.x()),
        AutomationCommandKind.Profile => baa.dli.aAs() + Uri.EscapeDataString(ProfileId ?? baa.dli.x()),
        AutomationCommandKind.Select => baa.dli.aAT() + Uri.EscapeDataString(Group ?? baa.dli.x()) + baa.dli.aAt() + Uri.EscapeDataString(Node ?? baa.dli.x()),
        _ => throw new InvalidDataException(baa.dli.FG())
    });

    public override string ToString() => baa.dli.aAu() + Kind;
}

public static class AutomationCommandParser
{
    public const int MaximumBytes = 8 * 1024;
    /// <summary>
    /// With false no byte order mark is emitted, and with true invalid UTF-16 such as an unpaired
    /// surrogate throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static AutomationCommand Parse(string input)
    {
        // Empty input or more than 8192 UTF-8 bytes is rejected. A lone surrogate makes
        // GetByteCount throw, and that is also turned into a rejection.
        try { if (input.Length == 0 || Utf8.GetByteCount(input) > MaximumBytes) throw Rejected(); }
        catch (EncoderFallbackException) { throw Rejected(); }
        // Any control or whitespace character, backslash or '#' rejects the input, as does a
        // missing prefix (compared ignoring case).
        if (input.Any(static c => char.IsControl(c) || char.IsWhiteSpace(c)) || input.IndexOfAny(['\\', '#']) >= 0
            || !input.StartsWith(baa.dli.aAU(), StringComparison.OrdinalIgnoreCase)) throw Rejected();
        // Skips the scheme string's length plus three characters. What remains holds the route and
        // an optional query.
        var rest = input[(baa.dli.aAv().Length + 3)..];
        var question = rest.IndexOf('?');
        var path = question < 0 ? rest : rest[..question];
        // At most one trailing slash is dropped. The route must then be non-empty and contain only
        // ASCII letters.
        if (path.EndsWith('/')) path = path[..^1];
        if (path.Length == 0 || Enumerable.Any(path, static c => !char.IsAsciiLetter(c))) throw Rejected();
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (question >= 0) foreach (var pair in rest[(question + 1)..].Split('&'))
        {
            var separator = pair.IndexOf('=');
            // A pair with no '=' or with an empty key such as "=x" is rejected. A trailing '&' or
            // an empty query after '?' therefore also fails.
            if (separator <= 0) throw Rejected();
            string key, value;
            try { key = ImportActivationParser.Decode(pair[..separator]); value = ImportActivationParser.Decode(pair[(separator + 1)..]); }
            catch (Exception exception) when (exception is InvalidDataException or EncoderFallbackException) { throw Rejected(); }
            // A decoded value with a control character is rejected, and so is a key repeated under
            // ordinal comparison.
            if (value.Any(char.IsControl) || !parameters.TryAdd(key, value)) throw Rejected();
        }
        var route = path.ToLowerInvariant();
        // Has requires exactly the listed keys and no others, so a connect route carrying any
        // parameter is rejected.
        if (route == baa.dli.aAq() && Has([])) return new(AutomationCommandKind.Connect);
        if (route == baa.dli.aAR() && Has([])) return new(AutomationCommandKind.Disconnect);
        if (route == baa.dli.aAr() && Has([])) return new(AutomationCommandKind.Panel);
        // The mode value must equal one of three fixed strings.
        if (route == baa.dli.jg() && Has([baa.dli.YB()]) && Value(baa.dli.YB()) is var mode && (mode == baa.dli.at() || mode == baa.dli.cn() || mode == baa.dli.cO())) return new(AutomationCommandKind.Mode, Mode: Value(baa.dli.YB()));
        if (route == baa.dli.aAW() && Has([baa.dli.Eb()]) && TryProfileId(Value(baa.dli.Eb()), out var id)) return new(AutomationCommandKind.Profile, ProfileId: id);
        // Both group and node must be non-blank and at most 512 characters long.
        if (route == baa.dli.BT() && Has([baa.dli.aAw(), baa.dli.Ur()]) && Valid(Value(baa.dli.aAw())) && Valid(Value(baa.dli.Ur())))
        {
            var selected = new AutomationCommand(AutomationCommandKind.Select, Group: Value(baa.dli.aAw()), Node: Value(baa.dli.Ur()));
            // Size is checked again after re-encoding, because escaping can make the rebuilt URI
            // longer than the input.
            if (Utf8.GetByteCount(selected.ToUri()) > MaximumBytes) throw Rejected();
            return selected;
        }
        throw Rejected();

        bool Has(string[] keys) => parameters.Count == keys.Length && keys.All(parameters.ContainsKey);
        string Value(string key) => parameters[key];
    }

    private static bool Valid(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 512;
    /// <summary>
    /// Accepts a GUID in either of two formats and normalizes it to the second one. It also accepts
    /// a 72-character value with a fixed prefix whose characters from index 8 onward all come from
    /// a fixed set, and lowercases it. On failure id keeps the fallback string.
    /// </summary>
    internal static bool TryProfileId(string? value, out string id)
    {
        id = baa.dli.x();
        if (Guid.TryParseExact(value, baa.dli.aAX(), out var guid) || Guid.TryParseExact(value, baa.dli.vd(), out guid))
        {
            id = guid.ToString(baa.dli.vd());
            return true;
        }
        if (value is { Length: 72 } && value.StartsWith(baa.dli.aAx(), StringComparison.Ordinal) && value.AsSpan(8).IndexOfAnyExcept(baa.dli.aAY()) < 0)
        {
            id = value.ToLowerInvariant();
            return true;
        }
        return false;
    }
    private static InvalidDataException Rejected() => new(baa.dli.aAy());
}

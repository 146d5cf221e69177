/*
 * Checks and normalises import requests that arrive as command-line arguments, raw text or
 * ready-made ImportActivation values, and throws InvalidDataException carrying a short code for
 * every rejection. ParseArguments accepts a two-argument --file or --url form. ParseText removes
 * up to three nested wrapper URIs, reading the target from their query fields, then sorts the
 * result into an http(s) subscription, an ss/ssr node kept as text, or other text. Validate
 * re-checks a request built elsewhere: script and automation kinds go to their own parsers, and
 * URL and text kinds are run through ParseText again so their kind cannot change.
 */
using System.Buffers;
using System.IO;
using System.Text;

namespace Dordator.Client.Runtime;

public static class ImportActivationParser
{
    public const string Scheme = "dordator-wpf-dev";
    /// <summary>
    /// The limit is counted in UTF-8 bytes, not in chars.
    /// </summary>
    public const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true, so a lone surrogate makes GetByteCount throw
    /// EncoderFallbackException and a bad byte sequence makes GetString throw
    /// DecoderFallbackException; CheckSize and Decode turn these into coded errors.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Schemes treated as wrappers, compared case-insensitively. The first two are the desktop
    /// forms, whose host must be "import" and which accept only name and title fields.
    /// </summary>
    private static readonly string[] Wrappers = ["dordator-wpf-dev", "dordator-wpf-dev-preview", "dordator", "dordator-preview", "clash", "clash-verge", "mihomo", "fclash", "flclash"];

    public static ImportActivation? ParseArguments(string[] arguments)
    {
        // No arguments means no activation, so this returns null rather than throwing.
        if (arguments.Length == 0) return null;
        // The list pattern requires exactly two elements: a mode and its value.
        if (arguments is not [var mode, var encoded]) throw Invalid("ACTIVATION_ARGUMENTS");
        CheckSize(encoded);
        if (mode == "--file") return new ImportActivation(ImportActivationKind.File, ValidateFilePath(encoded));
        // A --url value must be an absolute URI with the desktop scheme. ParseText then unwraps it
        // like any other input.
        if (mode != "--url" || !TryUri(encoded, out var wrapper) || wrapper.Scheme != Scheme) throw Invalid("ACTIVATION_MODE");
        return ParseText(encoded);
    }

    public static ImportActivation ParseText(string input)
    {
        CheckSize(input);
        var value = input.Trim();
        string? name = null;
        // At most three wrapper layers are unwrapped. A wrapper still present after the third is
        // rejected below as WRAPPER_EMPTY.
        for (var depth = 0; depth < 3; depth++)
        {
            // The first value that is not a wrapper URI ends the unwrapping.
            if (!TryUri(value, out var wrapper) || !Wrappers.Contains(wrapper.Scheme, StringComparer.OrdinalIgnoreCase)) break;
            if (value.Any(char.IsWhiteSpace)) throw Invalid("WRAPPER_WHITESPACE");
            var desktopClient = wrapper.Scheme is Scheme or "dordator-wpf-dev-preview";
            // The wrapper must carry no user info, port, fragment or path beyond "/", so its whole
            // payload sits in the query.
            var unsupportedAuthority = !string.IsNullOrEmpty(wrapper.UserInfo) || !wrapper.IsDefaultPort || !string.IsNullOrEmpty(wrapper.Fragment) ||
                wrapper.AbsolutePath is not ("" or "/");
            if (unsupportedAuthority || (desktopClient && !wrapper.Host.Equals("import", StringComparison.OrdinalIgnoreCase))) throw Invalid("WRAPPER_AUTHORITY");
            // The raw text between "://" and the first '/', '?' or '#' is checked for ':' too,
            // which catches a colon the parsed Uri may not report as a port.
            var queryIndex = value.IndexOfAny(['/', '?', '#'], value.IndexOf("://", StringComparison.Ordinal) + 3);
            var authority = queryIndex < 0 ? value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..] : value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..queryIndex];
            if (authority.Contains(':')) throw Invalid("WRAPPER_PORT");
            string? imported = null;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var query = value.IndexOf('?');
            if (query < 0) throw Invalid("WRAPPER_QUERY");
            // A trailing '&' gives an empty part, which fails the separator check.
            foreach (var part in value[(query + 1)..].Split('&'))
            {
                var separator = part.IndexOf('=');
                // A separator at 0 or missing rejects both an empty key and a part without '='.
                if (separator <= 0) throw Invalid("WRAPPER_FIELD");
                var key = Decode(part[..separator]);
                var fieldValue = Decode(part[(separator + 1)..]);
                // Name and title are allowed on every wrapper, while url and resource are allowed
                // only on the non-desktop ones. Empty or blank values are rejected.
                if (string.IsNullOrWhiteSpace(fieldValue) || (!key.Equals("name", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("title", StringComparison.OrdinalIgnoreCase) && (desktopClient || (
                    !key.Equals("url", StringComparison.OrdinalIgnoreCase) && !key.Equals("resource", StringComparison.OrdinalIgnoreCase))))) throw Invalid("WRAPPER_FIELD");
                // A repeated key with the same value is ignored. A repeated key with a different
                // value is an error.
                if (fields.TryGetValue(key, out var previous))
                {
                    if (previous != fieldValue) throw Invalid("WRAPPER_DUPLICATE");
                    continue;
                }
                fields.Add(key, fieldValue);
                // The name becomes the suggested name, and ??= keeps the one from the outermost
                // layer.
                if (key.Equals("name", StringComparison.OrdinalIgnoreCase))
                {
                    if (fieldValue.Length > 160 || fieldValue.Any(char.IsControl)) throw Invalid("WRAPPER_NAME");
                    name ??= fieldValue;
                    continue;
                }
                // Title, url and resource all name one target, so "url=a&title=a" passes but
                // "url=a&title=b" throws WRAPPER_TARGET.
                if (imported is not null && imported != fieldValue) throw Invalid("WRAPPER_TARGET");
                imported = fieldValue;
            }
            if (imported is null) throw Invalid("WRAPPER_QUERY");
            // The decoded target becomes the input to the next layer.
            value = imported.Trim();
            CheckSize(value);
            // Non-desktop wrappers must point to an http(s) subscription, so only the desktop
            // wrappers can hold another wrapper.
            if (!desktopClient && !IsSubscription(value)) throw Invalid("WRAPPER_TARGET");
        }
        if (TryUri(value, out var rawWrapper) && Wrappers.Contains(rawWrapper.Scheme, StringComparer.OrdinalIgnoreCase)) throw Invalid("WRAPPER_EMPTY");
        // A subscription is returned in Uri's normalised AbsoluteUri form with any fragment
        // removed.
        if (IsSubscription(value)) return new ImportActivation(ImportActivationKind.Url, new UriBuilder(new Uri(value)) { Fragment = "" }.Uri.AbsoluteUri, name);
        if (value.StartsWith("ss://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("ssr://", StringComparison.OrdinalIgnoreCase))
        {
            var nodeUri = TryUri(value, out var parsed) ? parsed : null;
            // An ss/ssr link is kept as text only when its raw authority has '@', an explicit port
            // that matches the parsed one and a host, and when the value has no whitespace.
            if (nodeUri is not null && HasUserInfo(nodeUri) && HasExplicitPort(nodeUri) && !string.IsNullOrWhiteSpace(nodeUri.Host) && !value.Any(char.IsWhiteSpace)) return new ImportActivation(ImportActivationKind.Text, value, name);
            throw Invalid("SESSION_NODE");
        }
        if (value.StartsWith('<')) throw Invalid("LOCAL_CONFIG");
        // Any http/https reaching this point has already failed IsSubscription, for example
        // because it carries user info.
        if (TryUri(value, out var uri) && uri.Scheme is "vmess" or "vless" or "trojan" or "hysteria" or "hysteria2" or "hy2" or "ss" or "ssr" or "wireguard" or "wrangle" or "wg" or "socks5" or "tuic" or "anytls" or "mieru" or "snell" or "http" or "https") throw Invalid("SINGLE_NODE");
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\0')) throw Invalid("EMPTY");
        return new ImportActivation(ImportActivationKind.Text, value, name);
    }

    /// <summary>
    /// Re-checks a request whose fields were set elsewhere and returns its normalised form.
    /// </summary>
    internal static ImportActivation Validate(ImportActivation request)
    {
        CheckSize(request.Value);
        if (request.Kind == ImportActivationKind.ScriptNotification)
        {
            // Script and automation requests may not carry a suggested name.
            if (request.SuggestedName is not null) throw Invalid("SCRIPT_NAME");
            return ScriptNotificationActivation.Parse(request.Value).ToPipeRequest();
        }
        if (request.Kind == ImportActivationKind.Automation)
        {
            if (request.SuggestedName is not null) throw Invalid("AUTOMATION_NAME");
            return new ImportActivation(ImportActivationKind.Automation, AutomationCommandParser.Parse(request.Value).ToUri());
        }
        // Uses the same length and control-character rule as a wrapper's name field.
        if (request.SuggestedName is { } name && (name.Length > 160 || name.Any(char.IsControl))) throw Invalid("NAME");
        if (request.Kind == ImportActivationKind.File) return request with { Value = ValidateFilePath(request.Value) };
        if (request.Kind is not (ImportActivationKind.Url or ImportActivationKind.Text)) throw Invalid("ACTIVATION_KIND");
        var parsed = ParseText(request.Value);
        // Re-parsing must give the same kind, so a Text request whose value is an http(s)
        // subscription is rejected. A name supplied with the request wins over one found in a
        // wrapper.
        if (parsed.Kind != request.Kind) throw Invalid("ACTIVATION_TARGET");
        return parsed with { SuggestedName = request.SuggestedName ?? parsed.SuggestedName };
    }

    private static bool IsSubscription(string value) => TryUri(value, out var uri) && uri.Scheme is "http" or "https" && !string.IsNullOrWhiteSpace(uri.Host) && !HasUserInfo(uri) && !value.Any(char.IsWhiteSpace);
    /// <summary>
    /// Looks for '@' in the raw authority text instead of relying on Uri.UserInfo.
    /// </summary>
    private static bool HasUserInfo(Uri uri) => RawAuthority(uri).Contains('@');
    /// <summary>
    /// Returns true only if the text after the last ':' of the raw authority is a number from 1 to
    /// 65535 equal to uri.Port. For example, "h:8388" passes, while "[::1]" fails because "1]" does
    /// not parse.
    /// </summary>
    internal static bool HasExplicitPort(Uri uri)
    {
        var authority = RawAuthority(uri);
        var colon = authority.LastIndexOf(':');
        return colon >= 0 && int.TryParse(authority[(colon + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) &&
            port is >= 1 and <= ushort.MaxValue && port == uri.Port;
    }
    /// <summary>
    /// Returns the text after the first "://" of the original string up to '/', '?' or '#', or
    /// empty when there is no "://".
    /// </summary>
    private static ReadOnlySpan<char> RawAuthority(Uri uri)
    {
        var original = uri.OriginalString.AsSpan();
        var start = original.IndexOf("://".AsSpan(), StringComparison.Ordinal);
        if (start < 0) return ReadOnlySpan<char>.Empty;
        var authority = original[(start + 3)..];
        var end = authority.IndexOfAny("/?#".AsSpan());
        return end < 0 ? authority : authority[..end];
    }
    private static bool TryUri(string value, out Uri uri)
    {
        uri = null!;
        // Rejecting control chars and values without "://" before TryCreate means a drive path or
        // a "scheme:" value with no "//" never counts as a URI here.
        return !value.Any(char.IsControl) && value.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out uri!);
    }
    internal static string ValidateFilePath(string value)
    {
        CheckSize(value);
        // Requires a drive-letter absolute path such as "C:\a.yaml", with no further ':' and no
        // '"', '*' or '?'.
        if (value.Any(char.IsControl) || value.Length < 4 || !char.IsAsciiLetter(value[0]) || value[1] != ':' || value[2] is not ('/' or '\\') || value[2..].Contains(':') ||
            value.Contains('"') || value.Contains('*') || value.Contains('?')) throw Invalid("FILE_PATH");
        // GetFullPath resolves ".." segments before the extension is checked, and the normalised
        // path is what gets returned.
        var full = Path.GetFullPath(value);
        if (!new[] { ".yaml", ".yml", ".json", ".txt" }.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase)) throw Invalid("FILE_KIND");
        return full;
    }
    private static void CheckSize(string value)
    {
        // Rejects empty values, values over MaximumBytes and any NUL. A lone surrogate throws
        // inside GetByteCount and is reported as VALUE_UTF8.
        try { if (value.Length == 0 || Utf8.GetByteCount(value) > MaximumBytes || value.Contains('\0')) throw Invalid("VALUE_SIZE"); }
        catch (EncoderFallbackException) { throw Invalid("VALUE_UTF8"); }
    }
    /// <summary>
    /// Percent-decodes into raw bytes first, so a multi-byte character split over several %XX
    /// escapes is put back together. '+' is left as it is.
    /// </summary>
    internal static string Decode(string encoded)
    {
        using var bytes = new MemoryStream();
        for (var i = 0; i < encoded.Length; i++)
        {
            if (encoded[i] == '%')
            {
                // '%' must be followed by two hex digits, so "%4" at the end or "%zz" throws
                // WRAPPER_PERCENT.
                if (i + 2 >= encoded.Length || !byte.TryParse(encoded.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var octet)) throw Invalid("WRAPPER_PERCENT");
                bytes.WriteByte(octet);
                i += 2;
                continue;
            }
            // Copies the literal run up to the next '%' in one write. Setting i to next-1 makes
            // the loop increment land on that '%'.
            var next = encoded.IndexOf('%', i);
            if (next < 0) next = encoded.Length;
            bytes.Write(Utf8.GetBytes(encoded[i..next]));
            i = next - 1;
        }
        try { return Utf8.GetString(bytes.ToArray()); } catch (DecoderFallbackException) { throw Invalid("WRAPPER_UTF8"); }
    }
    private static InvalidDataException Invalid(string message) => new(message);
}

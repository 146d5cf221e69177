/*
 * Turns activation input into a checked ImportActivation: two-item process arguments, free text,
 * or an activation already built elsewhere. ParseArguments sends file tags to ValidateFilePath and
 * URL tags to ParseText. ParseText strips up to three wrapper URIs to reach an inner http(s)
 * subscription, which becomes Url, or share text, which becomes Text. Validate re-runs the same
 * checks on a supplied ImportActivation, so every path ends in the same canonical form. Each
 * failure raises InvalidDataException with a fixed message that never contains the input.
 */
using System.Globalization;
using System.Text;

namespace Dordator.Client.Runtime;

/// <summary>Parses direct, protocol, or asynchronous file activation payloads.</summary>
public static class ImportActivationParser
{
    /// <summary>
    /// Strict UTF-8 with no byte-order mark: encoding a lone surrogate or decoding bad bytes throws
    /// instead of silently substituting characters, and CheckSize and Decode both rely on that.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);

    public const string Scheme = "dordator-wpf-dev";
    /// <summary>
    /// The 64 KiB limit is counted in UTF-8 bytes, not in characters.
    /// </summary>
    public const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// Schemes treated as import wrappers, compared case-insensitively; a value using any of them
    /// must be unwrapped by ParseText and can never be returned as-is.
    /// </summary>
    private static readonly string[] Wrappers =
    [
        "dordator", "client", "dordator-client", "dordator-client-test",
        "client-test", "dordator-recovery", "recovery", "dordator-dev",
        Scheme,
    ];

    /// <summary>Parses process arguments.</summary>
    /// <param name="arguments">Activation arguments.</param>
    /// <returns>The parsed conduct when any value is supplied.</returns>
    public static ImportActivation? ParseArguments(string[] arguments)
    {
        // No arguments means there is nothing to import, which is different from a malformed
        // activation that throws.
        if (arguments.Length == 0) return null;
        // Exactly two items are accepted, a kind tag followed by the payload; any other count
        // throws.
        var (tag, value) = arguments switch
        {
            [var legacy, var actual] => (legacy, actual),
            _ => throw Invalid("Unsupported argument count."),
        };
        CheckSize(value);
        // The tag is compared with the enum member's name, so a file argument is tagged "File".
        if (tag == ImportActivationKind.File.ToString())
        {
            return new(ImportActivationKind.File, ValidateFilePath(value));
        }
        // A URL argument must itself be a URI in this app's own scheme; anything else passed with
        // the "Url" tag is rejected before ParseText sees it.
        if (tag != "Url" || !TryUri(value, out var envelope) || envelope!.Scheme != ImportActivationParser.Scheme)
        {
            throw Invalid("Unsupported argument contract.");
        }
        return ParseText(value);
    }

    /// <summary>Parses a future asynchronous or process payload without trusting its declaration.</summary>
    /// <param name="input">Protocol/share text or a raw HTTP(S)/file subscription resource.</param>
    /// <returns>The normalized import conduct.</returns>
    public static ImportActivation ParseText(string input)
    {
        CheckSize(input);
        string value = input.Trim();
        string? name = null;
        for (int depth = 0; depth < 3 &&
            TryUri(value, out var wrapper) &&
            Wrappers.Contains(wrapper!.Scheme, StringComparer.OrdinalIgnoreCase); depth++)
        {
            if (value.Any(char.IsWhiteSpace)) throw Invalid("Wrapper URI may not contain whitespace.");
            // Only the app's own scheme counts as raw; a raw wrapper must use host "import" and
            // may carry only name/url/resource keys, while the other wrappers may also carry text/body.
            bool wrapperRaw = wrapper.Scheme is Scheme or ("dordator" + Scheme);
            // A wrapper may carry only a query: user info, an explicit port, a path other than
            // "/", or a fragment is rejected.
            if (!string.IsNullOrEmpty(wrapper.UserInfo) || !wrapper.IsDefaultPort ||
                (wrapperRaw && !wrapper.Host.Equals("import", StringComparison.OrdinalIgnoreCase)) ||
                wrapper.AbsolutePath is not ("" or "/") || !string.IsNullOrEmpty(wrapper.Fragment))
            {
                throw Invalid("Wrapper URI has an unsupported format.");
            }
            // The authority is cut out of the raw text rather than read from Uri, because Uri
            // normalizes what it reports.
            int authorityEnd = value.IndexOfAny(['/', '?', '#'], value.IndexOf("://", StringComparison.Ordinal) + 3);
            string authority = authorityEnd < 0
                ? value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..]
                : value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..authorityEnd];
            // Percent/C1-decoding below would turn %3Aadmin:secret@... into
            // userinfo after this structured wrapper has disappeared.
            if (authority.Contains(':')) throw Invalid("Wrapper authority containing a raw colon is ambiguous.");
            string? innerUrl = null;
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The query starts at the first '?' anywhere in the raw text; a wrapper with no query
            // has no payload.
            int queryStart = value.IndexOf('?');
            if (queryStart < 0) throw Invalid("Wrapper URI requires a url parameter.");
            foreach (string pair in value[(queryStart + 1)..].Split('&'))
            {
                int equals = pair.IndexOf('=');
                // A pair with no '=' or an empty key fails, so "&&" and a trailing '&' are
                // rejected as well.
                if (equals <= 0) throw Invalid("Malformed wrapper query pair.");
                string key = Decode(pair[..equals]);
                string parameter = Decode(pair[(equals + 1)..]);
                // Keys and values are percent-decoded before they are checked, so an encoded key
                // name is accepted the same way as a plain one. Blank values are rejected.
                if (string.IsNullOrWhiteSpace(parameter) ||
                    (!key.Equals("name", StringComparison.OrdinalIgnoreCase) && !key.Equals("url", StringComparison.OrdinalIgnoreCase) && !key.Equals("resource", StringComparison.OrdinalIgnoreCase) &&
                     (wrapperRaw || !key.Equals("text", StringComparison.OrdinalIgnoreCase) && !key.Equals("body", StringComparison.OrdinalIgnoreCase))))
                {
                    throw Invalid("Unsupported wrapper parameter.");
                }
                // Keys are matched without regard to case; repeating a key with an identical value
                // is ignored, and repeating it with a different value throws.
                if (seen.TryGetValue(key, out string? repeated))
                {
                    if (repeated != parameter) throw Invalid("Conflicting duplicate wrapper parameters.");
                    continue;
                }
                seen.Add(key, parameter);
                // "name" supplies the suggested name; the payload comes from url, resource, text or
                // body, and these keys must agree with each other.
                if (key.Equals("name", StringComparison.OrdinalIgnoreCase))
                {
                    // The name limit of 160 characters and no control characters is the same rule
                    // Validate applies to a caller-supplied name.
                    if (parameter.Length > 160 || parameter.Any(char.IsControl))
                    {
                        throw Invalid("Wrapper name is malformed.");
                    }
                    name ??= parameter;
                    continue;
                }
                // If url, resource, text and body are all present, they must carry the same value.
                if (innerUrl is not null && innerUrl != parameter) throw Invalid("Conflicting duplicate wrapper resources.");
                innerUrl = parameter;
            }
            if (innerUrl is null) throw Invalid("Wrapper URI requires a url parameter.");
            // The inner payload is trimmed and size-checked again, because percent-decoding can
            // make it longer than the encoded text.
            value = innerUrl.Trim();
            CheckSize(value);
            // Only the raw wrapper may hold something other than an http(s) subscription, so only
            // that wrapper can hold share text or another wrapper.
            if (!wrapperRaw && !IsSubscription(value)) throw Invalid("Prefixed import must contain a subscription URL.");
        }
        // The loop ends at a non-wrapper value unless it ran out of depth, so this check fires
        // only when a fourth nested wrapper remains.
        if (TryUri(value, out var undeclaredWrapper) && Wrappers.Contains(undeclaredWrapper!.Scheme, StringComparer.OrdinalIgnoreCase))
            throw Invalid("Wrapper resource was not declared.");
        if (IsSubscription(value))
        {
            var uri = new Uri(value);
            return new ImportActivation(ImportActivationKind.Url,
                new UriBuilder(uri) { Fragment = "" }.Uri.AbsoluteUri, name);
        }
        // Username-like identity salt precedes the port and may itself be a
        // secret; never retain it in a diagnostic.
        if (value.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith($"dordator://", StringComparison.OrdinalIgnoreCase))
        {
            if (TryUri(value, out var vmess) && HasUserInfo(vmess!) && HasExplicitPort(vmess!) &&
                !string.IsNullOrWhiteSpace(vmess!.Host) && !value.Any(char.IsWhiteSpace))
            {
                return new(ImportActivationKind.Text, value, name);
            }
            throw Invalid("Legacy VMess URI must include both authority and port.");
        }

        if (value.StartsWith('<')) throw Invalid("XML resources require an explicit import wrapper.");

        // Bare proxy node links are refused here; only a share payload may hold them.
        if (TryUri(value, out var uri2) && uri2!.Scheme is
            "ss" or "ssr" or "socks" or "socks5" or
            "vless" or "vmess" or "trojan" or "anytls" or "tuic" or
            "hysteria" or "hysteria2" or "hy2")
        {
            throw Invalid("Proxy nodes must be provided in a share payload.");
        }
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\0')) throw Invalid("Import payload is empty.");
        // Anything else that is not blank and has no NUL is returned as opaque share text.
        return new(ImportActivationKind.Text, value, name);
    }

    /// <summary>
    /// Checks an activation that arrives already typed, without trusting its declared Kind, and
    /// returns it in canonical form.
    /// </summary>
    internal static ImportActivation Validate(ImportActivation request)
    {
        CheckSize(request.Value);
        if (request.Kind == ImportActivationKind.ScriptNotification)
        {
            if (request.SuggestedName is not null) throw Invalid("Script notification requests do not accept a name.");
            // Notification payloads are parsed and written back out, so equivalent inputs produce
            // a single canonical argument string.
            return ScriptNotificationActivation.Parse(request.Value).ToPipeRequest();
        }
        if (request.Kind == ImportActivationKind.Automation)
        {
            if (request.SuggestedName is not null) throw Invalid("Automation requests do not accept an import name.");
            return new(ImportActivationKind.Automation,
                AutomationCommandParser.Parse(request.Value).ToUri(), null);
        }
        if (request.SuggestedName is {} name &&
            (name.Length > 160 || name.Any(char.IsControl)))
        {
            throw Invalid("Import name is malformed.");
        }
        if (request.Kind == ImportActivationKind.File) return request with { Value = ValidateFilePath(request.Value) };
        if (request.Kind is not (ImportActivationKind.Url or ImportActivationKind.Text))
            throw Invalid("Unknown import kind.");
        // Url and Text are parsed again from scratch; a Text value that is really a subscription
        // URL fails the kind check below.
        var canonical = ParseText(request.Value);
        if (canonical.Kind != request.Kind) throw Invalid("Import kind contradicts its payload.");
        // A name supplied with the request takes priority over one found inside a wrapper.
        return canonical with { SuggestedName = request.SuggestedName ?? canonical.SuggestedName };
    }

    private static bool IsSubscription(string value)
    {
        // Counts as a subscription only if it is http or https, has a host that is not blank, has
        // no '@' in the raw authority, and contains no whitespace.
        bool parsed = TryUri(value, out var uri) && uri!.Scheme is "http" or "https" &&
            !string.IsNullOrWhiteSpace(uri.Host) && !HasUserInfo(uri);
        return parsed && !value.Any(char.IsWhiteSpace);
    }

    private static bool HasUserInfo(Uri uri) => RawAuthority(uri).Contains('@');

    // Uri.Port falls back to the scheme default for authority:-1; reject that
    // shape.
    internal static bool HasExplicitPort(Uri uri)
    {
        var authority = RawAuthority(uri);
        // The last colon is used, so for an IPv6 host with no port, such as [::1], the text "1]"
        // fails to parse and the result is false.
        int colon = authority.LastIndexOf(':');
        // NumberStyles.None allows digits only, so signs, spaces and "-1" fail; the parsed number
        // must also equal Uri.Port.
        return colon >= 0 && int.TryParse(authority[(colon + 1)..], NumberStyles.None,
                   CultureInfo.InvariantCulture, out int port) &&
               port is > 0 and <= 65535 && port == uri.Port;
    }

    // .NET Uri case-normalizes and supplies missing authorities, so its Host
    // and UserInfo properties are not reliable here. Syntax-specific acceptance
    // still belongs to the caller; this helper only inspects the original
    // authority.
    private static ReadOnlySpan<char> RawAuthority(Uri uri)
    {
        var value = uri.OriginalString.AsSpan();
        // Returns the text between the first "://" and the next '/', '?' or '#', or an empty span
        // if there is no "://".
        int start = value.IndexOf("://".AsSpan(), StringComparison.Ordinal);
        if (start < 0) return ReadOnlySpan<char>.Empty;
        var remainder = value[(start + 3)..];
        int end = remainder.IndexOfAny("/?#".AsSpan());
        return end < 0 ? remainder : remainder[..end];
    }

    private static bool TryUri(string value, out Uri? uri)
    {
        uri = null;
        // Requires a literal "://" and no control characters before asking Uri to parse, so bare
        // strings like "C:\x" or "mailto:" never count as URIs.
        return !value.Any(char.IsControl) && value.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out uri);
    }

    internal static string ValidateFilePath(string value)
    {
        CheckSize(value);
        // Rooted paths starting with a slash resolve to the current drive; they
        // are path fragments, not canonical absolute user selections. Reject
        // them just like UNC/device/NT namespaces.
        if (value.Any(char.IsControl) || value.Length < 4 || !char.IsAsciiLetter(value[0]) ||
            value[1] != ':' || value[2] is not ('\\' or '/') || value.AsSpan(2).Contains(':') ||
            value.Contains('"') || value.Contains('*') || value.Contains('?'))
        {
            throw Invalid("File argument must be a clean local absolute file path.");
        }
        // The extension is read after normalization, so on Windows C:/x/../a.JSON becomes
        // C:\a.JSON and is accepted, because the extension check ignores case.
        string full = Path.GetFullPath(value);
        if (!new[] { ".json", ".txt", ".svg", ".png" }.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase))
        {
            throw Invalid("File import must be JSON, TXT, SVG, or PNG.");
        }
        return full;
    }

    private static void CheckSize(string value)
    {
        try
        {
            // Empty input, more than 64 KiB of UTF-8, or an embedded NUL fails; an unpaired
            // surrogate makes the strict encoder throw, which is reported separately.
            if (value.Length == 0 || Utf8.GetByteCount(value) > MaximumBytes || value.Contains('\0'))
                throw Invalid("Activation payload violates import size bounds.");
        }
        catch (EncoderFallbackException) { throw Invalid("String is not valid UTF-16/UTF-8 text."); }
    }

    /// <summary>
    /// Collects raw bytes from %XX escapes and UTF-8 bytes from literal runs, then decodes the
    /// whole buffer at once. This means a multi-byte character split across escapes, such as %C3%A9
    /// for é, decodes correctly. '+' is left as it is.
    /// </summary>
    internal static string Decode(string encoded)
    {
        using var bytes = new MemoryStream();
        for (int i = 0; i < encoded.Length;)
        {
            if (encoded[i] == '%')
            {
                // A '%' needs two more characters after it, so a trailing "%4" or "%" throws
                // instead of being kept as literal text.
                if (i + 2 >= encoded.Length || !byte.TryParse(encoded.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                    throw Invalid("Invalid percent escape.");
                bytes.WriteByte(b);
                i += 3;
            }
            else
            {
                int next = encoded.IndexOf('%', i);
                if (next < 0) next = encoded.Length;
                bytes.Write(Utf8.GetBytes(encoded[i..next]));
                i = next;
            }
        }
        try { return Utf8.GetString(bytes.ToArray()); }
        catch (DecoderFallbackException) { throw Invalid("Percent-decoded bytes are not valid UTF-8."); }
    }

    private static InvalidDataException Invalid(string message) => new(message);
}

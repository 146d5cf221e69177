/*
 * Shared wire rules for the backend client. It covers canonical base64url and JSON encodings,
 * percent-encoded query strings and the canonical request text that a device's Ed25519 key signs.
 * It also checks HTTPS URIs and reads typed JSON fields, turning bad ones into response errors.
 * SessionDestinations uses the gateway hash to tie a restored session to its destination list.
 */
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Buffers;
using System.Globalization;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
namespace Dordator.Client.Backend;

public static class Protocol {
    /// <summary>The version of the encrypted managed-configuration exchange that this client speaks.</summary>
    public const int RequestVersion = 1;
    /// <summary>A retired bootstrap gateway; its address never resolves, so nothing can answer from it.</summary>
    public const string OfficialBootstrapGateway = "https://bootstrap.invalid";
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Standard base64 with the padding stripped and the two URL-safe substitutions applied; for
    /// example, the bytes FB FF give "+/8=" and then "-_8".
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> value) => Convert.ToBase64String(value.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Rejects empty input and any character outside the base64url alphabet, then restores the
    /// padding, decodes, re-encodes and compares. Only one spelling of each value passes: "-_8"
    /// decodes, but "-_9" sets unused trailing bits, decodes to the same bytes and then fails the
    /// comparison.
    /// </summary>
    public static byte[] DecodeBase64Url(string value) { if (value.Length == 0 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) throw new FormatException("Invalid base64url"); var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4)); if (Base64Url(bytes) != value) throw new FormatException("Non-canonical base64url"); return bytes; }
    /// <summary>
    /// Serializes through a JsonElement and rewrites it with object keys in ordinal order at every
    /// depth, keeping array order, so the key order of the input does not change the output bytes.
    /// </summary>
    public static byte[] CanonicalJson(object value) { var element = JsonSerializer.SerializeToElement(value, JsonOptions); using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) WriteSorted(writer, element); return stream.ToArray(); }
    private static void WriteSorted(Utf8JsonWriter writer, JsonElement value) { switch (value.ValueKind) { case JsonValueKind.Object: writer.WriteStartObject(); foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) { writer.WritePropertyName(property.Name); WriteSorted(writer, property.Value); } writer.WriteEndObject(); break; case JsonValueKind.Array: writer.WriteStartArray(); foreach (var item in value.EnumerateArray()) WriteSorted(writer, item); writer.WriteEndArray(); break; default: value.WriteTo(writer); break; } }
    /// <summary>
    /// Percent-encodes the UTF-8 bytes and leaves only ASCII letters, digits and -_.~ unchanged;
    /// "é" becomes %C3%A9 and a space becomes %20.
    /// </summary>
    public static string QueryComponent(string text) { var output = new StringBuilder(); foreach (var b in Encoding.UTF8.GetBytes(text)) if (char.IsAsciiLetterOrDigit((char)b) || "-_.~".Contains((char)b)) output.Append((char)b); else output.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture)); return output.ToString(); }
    /// <summary>
    /// Fields go into an ordinal-sorted map and the product is written last, so it replaces any
    /// field with the same key. Values are formatted with the invariant culture, and null is
    /// written as Reserved.Empty.
    /// </summary>
    public static string RequestUri(string path, string product, IReadOnlyDictionary<string, object?>? fields = null) { if (!path.StartsWith('/') || path.Contains('?') || path.Contains('#') || path.Contains("..") || path.Any(char.IsControl)) throw new ArgumentException("Invalid protected request path"); var all = new SortedDictionary<string, object?>(StringComparer.Ordinal); if (fields is not null) foreach (var pair in fields) all[pair.Key] = pair.Value; all[Reserved.Client] = product; return "/api_gw" + path + "?" + string.Join(Reserved.AmpersandSeparator, all.Select(p => QueryComponent(p.Key) + Reserved.EqualsSeparator + QueryComponent(Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? Reserved.Empty))); }
    /// <summary>
    /// The body enters only as the base64url of its SHA-256 hash, so bodies of any size add one
    /// short line, and an empty body still adds a fixed hash.
    /// </summary>
    public static string CanonicalRequest(string method, string uri, byte[] body, long timestamp, string nonce, string deviceId, string version) => string.Join(Reserved.Newline, [method.ToUpperInvariant(), uri, Base64Url(SHA256.HashData(body)), timestamp.ToString(CultureInfo.InvariantCulture), nonce, deviceId, version]);
    /// <summary>
    /// The identity is validated before signing; the returned headers carry the same id, timestamp,
    /// nonce and version that went into the signed text.
    /// </summary>
    public static Dictionary<string, string> SignedHeaders(DeviceIdentity identity, string method, string uri, byte[] body, long timestamp, string nonce, string version) { identity.Validate(); var msg = Encoding.UTF8.GetBytes(CanonicalRequest(method, uri, body, timestamp, nonce, identity.Id, version)); var signer = new Ed25519Signer(); signer.Init(true, new Ed25519PrivateKeyParameters(identity.PrivateKey, 0)); signer.BlockUpdate(msg, 0, msg.Length); return new() { [Reserved.ClientId] = identity.Id, [Reserved.Timestamp] = timestamp.ToString(CultureInfo.InvariantCulture), [Reserved.Nonce] = nonce, [Reserved.Version] = version, [Reserved.Signature] = Base64Url(signer.GenerateSignature()) }; }
    /// <summary>
    /// Neither the gateway order nor a trailing slash changes the result: URIs lose a final slash
    /// and are sorted ordinally before hashing, and the result is 64 lowercase hex digits.
    /// </summary>
    public static string GatewayBinding(IEnumerable<Uri> gateways, ClientIdentity identity) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity.Product + Reserved.Newline + identity.ApplicationId + Reserved.Newline + string.Join(Reserved.Newline, gateways.Select(x => x.AbsoluteUri.TrimEnd('/')).Order(StringComparer.Ordinal)))));
    /// <summary>
    /// Length and control characters are checked on the untrimmed text, but the trimmed text is
    /// parsed; user info and fragments are always refused, and a query is refused only when gateway
    /// is set.
    /// </summary>
    public static Uri HttpsUri(string text, bool gateway = false) { if (text.Length > 2048 || text.Any(char.IsControl) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Reserved.HttpsScheme || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) || gateway && !string.IsNullOrEmpty(uri.Query)) throw new BackendException(BackendErrorKind.Response, Reserved.InvalidHttpsUri); return uri; }
    /// <summary>
    /// An empty string counts as missing, just like an absent field or a value that is not a
    /// string.
    /// </summary>
    public static string RequiredString(JsonElement value, string name) => value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(property.GetString()) ? property.GetString()! : throw new BackendException(BackendErrorKind.Response, Reserved.MissingString + name);
    public static string? OptionalString(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    /// <summary>
    /// Accepts a JSON integer or a string holding one in invariant digits; a fraction such as 1.5,
    /// or a number outside the long range, fails.
    /// </summary>
    public static long RequiredInt64(JsonElement value, string name) { if (!value.TryGetProperty(name, out var property) || !(property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var dollars) || property.ValueKind == JsonValueKind.String && long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out dollars))) throw new BackendException(BackendErrorKind.Response, Reserved.MissingInteger + name); return dollars; }
    /// <summary>A JSON integer, or a string holding one; null when the field is absent or of another kind.</summary>
    public static long? OptionalInt64(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property)
        && (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var number) || property.ValueKind == JsonValueKind.String && long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) ? number : null;
    /// <summary>True for JSON true or a non-zero integer (the panel writes flags either way); false when absent.</summary>
    public static bool OptionalBool(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property)
        && (property.ValueKind == JsonValueKind.True || OptionalInt64(value, name) is { } flag && flag != 0);
    /// <summary>An id as the panel's paths and fields take it: the integer in invariant digits.</summary>
    public static string RequiredInt64String(long value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The value times 100 must be whole: "12.34" gives 1234, while "12.345" is refused as a
    /// fractional cent. Number style also lets a string carry thousands separators, such as
    /// "1,000".
    /// </summary>
    public static decimal Cents(JsonElement value) => decimal.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && decimal.Truncate(amount * 100m) == amount * 100m ? amount * 100m : throw new BackendException(BackendErrorKind.Response, Reserved.InvalidAmount);
    /// <summary>
    /// A named amount in cents, where the field counts in 1/<paramref name="perUnit"/> of the
    /// currency (100: the panel's own cents). A missing or null field is no amount (0).
    /// </summary>
    public static decimal Cents(JsonElement value, string name, decimal perUnit) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) && property.ValueKind != JsonValueKind.Null
            ? Cents(property) / perUnit
            : 0m;
    /// <summary>
    /// A plan's price for each billing period it prices (the panel's period fields, in cents), in
    /// the panel's period order; only the listed periods when <paramref name="periods"/> is given.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, decimal>> PeriodPrices(JsonElement plan, IEnumerable<string>? periods = null)
    {
        // Output follows this fixed list; a field that is absent, not an integer or outside the
        // allowed set is skipped rather than reported as zero.
        string[] order = ["month_price", "quarter_price", "half_year_price", "year_price", "two_year_price", "three_year_price", "onetime_price", "reset_price"];
        var allowed = periods?.ToHashSet(StringComparer.Ordinal);
        foreach (var period in order)
            if ((allowed is null || allowed.Contains(period)) && OptionalInt64(plan, period) is { } price)
                yield return new(period, price);
    }
}
internal static partial class SessionDestinations {
    /// <summary>
    /// The configured destinations must match what SelectForRestore expects for this session: equal
    /// counts, with no actual entry outside the expected set. The session is then rebound with a
    /// fresh gateway hash, the trusted gateway list, and an account scope copied from its account
    /// binding.
    /// </summary>
    internal static PanelSession BindRestored(PanelSession session, IReadOnlyList<Uri> destinations, ClientIdentity identity) {
        var expected = SelectForRestore(session, destinations, identity);
        var actual = Normalize(destinations.Select(x => x.AbsoluteUri));
        if (expected.Length != actual.Length || actual.Except(expected).Any()) throw Mismatch();
        return session with { GatewayBinding = Protocol.GatewayBinding(actual, identity), TrustedGateways = actual.Select(x => x.AbsoluteUri).ToArray(), AccountScopeBinding = session.AccountBinding };
    }
    /// <summary>
    /// A session without an account scope passes. Otherwise the scope must be 64 lowercase hex
    /// digits, and when no trusted gateway list is stored it must also equal the gateway binding.
    /// </summary>
    internal static void ValidateAccountBinding(PanelSession session) { if (session.AccountScopeBinding is not { } binding) return; if (binding.Length != 64 || binding.Any(x => !char.IsAsciiHexDigitLower(x)) || session.TrustedGateways is null && binding != session.GatewayBinding) throw Mismatch(); }
    private static BackendException Mismatch() => new(BackendErrorKind.IdentityMismatch, "Login destination changed");
}

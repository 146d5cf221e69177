/*
 * Turns the support section of a JSON configuration into an HTTPS address and a per-account
 * storage scope. TryCreate takes the address from a fixed URL, a slug, or an endpoint base plus
 * website token, and may tag it with version and source. It then hashes a scope, which
 * ChatwootSession supplies in endpoint mode. Shared helpers parse queries and hash value lists.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.Runtime;

namespace Dordator.Client.UI;

public sealed record SupportDestination(Uri Address, bool IsChatwoot, string StorageScope)
{
	/// <summary>
	/// Replaces the generated record text, which would print the address and scope, with just the
	/// type name.
	/// </summary>
	public override string ToString() => nameof(SupportDestination);

	public static SupportDestination? TryCreate(JsonElement configuration, string version, string? service = null, string? account = null)
	{
		if (configuration.ValueKind != JsonValueKind.Object) return null;

		JsonElement support = configuration.TryGetProperty(Contract.SupportProperty, out JsonElement value)
				&& value.ValueKind == JsonValueKind.Object ? value : default;

		// A missing support object reads as undefined, so every lookup yields null and the
		// top-level destination in fixed mode still applies; only a JSON false disables support.
		if (Boolean(support, Keys.Enabled) is false) return null;

		string mode = String(support, Keys.Mode) ?? Contract.FixedMode;
		Uri? address = Https(String(support, Keys.Address) ?? String(configuration, Keys.Destination));

		if (address is null && mode == Contract.ChatwootSlugMode)
		{
			string? slug = String(support, Keys.Slug);

			// Only ASCII letters, digits and hyphens are accepted, so an empty or odd slug leaves
			// the address null.
			if (slug is { Length: > 0 } && slug.All(c => Char.IsAsciiLetterOrDigit(c) || c == '-'))
				address = new(Contract.ChatwootPublicBase + Uri.EscapeDataString(slug));
		}

		if (address is null && mode == Contract.ChatwootEndpointMode)
		{
			Uri? baseAddress = Https(String(support, Keys.EndpointBase));

			if (baseAddress is not null && String(support, Keys.WebsiteToken) is { Length: > 0 } token)
			{
				address = new UriBuilder(baseAddress) { Path = baseAddress.AbsolutePath.TrimEnd('/') + Contract.WidgetPath, Query = Contract.TokenName + Uri.EscapeDataString(token), Fragment = Contract.Empty }.Uri;
			}
		}

		if (address is null) return null;
		// Existing version and source pairs are dropped before fresh ones are appended, so each
		// appears once and last; an absent identity flag counts as on.
		if (Boolean(support, Keys.Identity) is not false) address = WithQuery(address, Query(address).Where(p => p.Key is not (Contract.Version or Contract.Source)).Concat([new(Contract.Version, version), new(Contract.Source, Contract.Client)]));

		ChatwootSession? chatwoot = mode == Contract.ChatwootEndpointMode ? ChatwootSession.TryCreate(address) : null;
		string scope = chatwoot?.Scope ?? HashScope([Uri.UriSchemeHttps, address.IdnHost.ToLowerInvariant(), address.Port.ToString(CultureInfo.InvariantCulture), address.AbsolutePath,
				mode == Contract.ChatwootSlugMode ? Query(address).FirstOrDefault(x => x.Key == Contract.WebsiteToken).Value ?? Contract.Empty : Contract.Empty]);

		// Account ids are trimmed and lower-cased so that case and spacing variants share storage.
		string account2 = string.IsNullOrWhiteSpace(account) ? Contract.NoAccount : Contract.AccountPrefix + account.Trim().ToLowerInvariant();
		string storage = HashScope([service ?? Contract.Empty, account2, scope]);

		return new(address, mode == Contract.ChatwootEndpointMode, storage);
	}

	public bool SameOrigin(Uri uri) => Https(uri.AbsoluteUri) is not null && Address.IdnHost.Equals(uri.IdnHost, StringComparison.OrdinalIgnoreCase) && Address.Port == uri.Port;
	public static Uri? Https(string? input) => Uri.TryCreate(input, UriKind.Absolute, out Uri? address) && address.Scheme == Uri.UriSchemeHttps && address.Host.Length > 0 && address.UserInfo.Length == 0 ? address : null;
	internal static string? String(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
	/// <summary>
	/// Only JSON true and false count; a string such as "false" yields null.
	/// </summary>
	private static bool? Boolean(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out JsonElement value) ? value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null } : null;
	/// <summary>
	/// Each part is split at the first '=' and both sides are URL-decoded, so '?a=1&amp;b' gives
	/// (a, 1) and (b, empty).
	/// </summary>
	internal static List<KeyValuePair<string, string>> Query(Uri uri) => [.. uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(part => { string[] parts = part.Split('=', 2); return new KeyValuePair<string, string>(WebUtility.UrlDecode(parts[0]), parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : Contract.Empty); })];
	/// <summary>
	/// Rebuilds the entire query from the pairs, escaping each key and value.
	/// </summary>
	internal static Uri WithQuery(Uri uri, IEnumerable<KeyValuePair<string, string>> values) => new UriBuilder(uri) { Query = string.Join(Contract.Ampersand, values.Select(p => Uri.EscapeDataString(p.Key) + Contract.Equals + Uri.EscapeDataString(p.Value))) }.Uri;
	/// <summary>
	/// Prefixing each value with its UTF-8 byte length keeps lists unambiguous: [ab, c] hashes
	/// "2:ab" and "1:c", unlike [a, bc].
	/// </summary>
	internal static string HashScope(IEnumerable<string> values) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(Contract.Unit, values.Select(s => Encoding.UTF8.GetByteCount(s).ToString(CultureInfo.InvariantCulture) + Contract.Colon + s)))));
}

public sealed record ChatwootSession(Uri Endpoint, string WebsiteToken, string Scope)
{
	/// <summary>
	/// Evaluates to an object holding both tokens only when each one is a string, otherwise null.
	/// </summary>
	public const string TokenScript = "(() => { const token = window.authToken; const websiteToken = window.chatwootWebChannel && window.chatwootWebChannel.websiteToken; return typeof token === 'string' && typeof websiteToken === 'string' ? { token, websiteToken } : null; })()";
	public string CookieName { get; init; } = Contract.CookiePrefix + Scope;

	public override string ToString() => nameof(ChatwootSession);

	public static ChatwootSession? TryCreate(Uri uri)
	{
		// Requires HTTPS, the widget segment as the last path part, and exactly one non-blank
		// website token.
		if (SupportDestination.Https(uri.AbsoluteUri) is null || uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() != Contract.WidgetSegment) return null;

		KeyValuePair<string, string>[] values = [.. SupportDestination.Query(uri).Where(x => x.Key == Contract.WebsiteToken)];
		if (values.Length != 1 || String.IsNullOrWhiteSpace(values[0].Value)) return null;

		return new(uri, values[0].Value, SupportDestination.HashScope([Uri.UriSchemeHttps, uri.IdnHost.ToLowerInvariant(), uri.Port.ToString(CultureInfo.InvariantCulture), uri.AbsolutePath, values[0].Value]));
	}

	/// <summary>
	/// URLs that differ only in other query parameters match, and one that fails to parse never
	/// does.
	/// </summary>
	public bool Matches(Uri uri) => TryCreate(uri)?.Scope == Scope;
	/// <summary>
	/// Replaces any widget token parameter; an invalid token is simply left out.
	/// </summary>
	public Uri RestoredUrl(string? token) => SupportDestination.WithQuery(Endpoint, SupportDestination.Query(Endpoint).Where(x => x.Key != Contract.WidgetToken).Concat(ValidToken(token) ? [new(Contract.WidgetToken, token!)] : []));

	/// <summary>
	/// Accepts 1 to 8192 printable ASCII characters, excluding space, double quote, comma,
	/// semicolon and backslash.
	/// </summary>
	public static bool ValidToken(string? value) => value is { Length: > 0 and <= 8192 } && value.All(c => c is '!' or >= '#' and <= '+' or >= '-' and <= ':' or >= '<' and <= '[' or >= ']' and <= '~');
}

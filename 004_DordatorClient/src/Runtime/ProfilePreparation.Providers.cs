/*
 * Validates HTTP provider declarations, turns downloaded provider text into inline provider
 * objects, sorts download exceptions into transport failures and others, and parses share links
 * under a shared byte budget. Declaration checks run the address, format and header validators
 * only for their exceptions and discard what they return. Materialization picks a payload array by
 * section and format, then hands it to InlineProvider, which caps the payload size and strips the
 * source fields. Share-link parsing threads one running byte count and a failure flag by reference
 * through ReserveShareBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Sockets;
using System.IO.Pipes;
using System.IO.Compression;
using System.IO.Packaging;
using Dordator.Client.Runtime;
using Dordator.Client.Localization;
using WPoint = System.Windows.Point;
using WVec = System.Windows.Vector;
using WBrush = System.Windows.Media.Brush;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// True for a status-less request whose transport error is connection, name resolution or
    /// response-ended, for any 5xx status (503 gives true, 404 false), for an HttpIOException with
    /// a transport error, and for cancellation only when the source deadline expired.
    /// </summary>
    internal static bool ProviderCacheDownloadFailure(Exception error, bool sourceDeadlineExpired) =>
        error is HttpRequestException { StatusCode: null } request
            ? ProviderTransportRequestError(request.HttpRequestError)
            : error is HttpRequestException { StatusCode: { } status }
                ? (int)status is >= 500 and <= 599
                : error is HttpIOException io
                    ? ProviderTransportRequestError(io.HttpRequestError)
                    : error is OperationCanceledException && sourceDeadlineExpired;

    static bool ProviderTransportRequestError(HttpRequestError reason) =>
        reason is HttpRequestError.ConnectionError
            or HttpRequestError.NameResolutionError
            or HttpRequestError.ResponseEnded;

    // On abort the returned task is cancelled rather than faulted.
    static Task<byte[]> AwaitProviderBytesAsync(
        Task<byte[]> download, CancellationToken ct) => Task.Run(async () =>
            await download.WaitAsync(ct)
        );

    /// <summary>Validate an HTTP provider declaration: its address, retired
    /// fields, format and request headers.</summary>
    internal static void ValidateHttpProviderDeclaration(
        string section, JsonObject provider, bool managed) {
        // An address, if present, must be a JSON string with no control characters; a number or
        // object fails here before the URI checks run.
        if (provider[Registry.Address] is { } addressNode
            && (addressNode is not JsonValue addressValue
                || !addressValue.TryGetValue(out string? configuredAddress)
                || configuredAddress.Any(char.IsControl)))
            throw new InvalidDataException(L.T("CoreProfileProvider.Fault.AddressInvalid"));
        if (provider[Registry.Delivery] is not null)
            throw new InvalidDataException(L.T("CoreProfileProvider.Fault.DeliveryRetired"));
        ValidateProviderFormat(section, provider);
        // The returned Uri and header dictionary are discarded; these two calls only throw on
        // invalid input.
        ProviderAddress(Text(provider, DeepLink.Q.Address, Registry.Address), managed);
        ProviderHeaders(provider[DeepLink.Header]);
    }

    internal static void ValidateProviderFormat(string section, JsonObject provider) {
        string format = Text(provider, Format, DefaultFormat);
        if (format == Mrs.Id) {
            var exactRawSource = Text(provider, Registry.SourceFormat, Registry.Address);
            // Because && binds tighter than ||, the Mrs format fails outside the import section,
            // and also inside it unless the source format is RawFormat or Add.
            if (section != Import || exactRawSource != RawList.RawFormat && exactRawSource != RawList.Add)
                throw new InvalidDataException(L.T("CoreProfileProvider.Fault.RawListOutsideImport"));
        } else if (format is not (DefaultFormat or RawList.Id))
            throw new InvalidDataException(L.T("CoreProfileProvider.Fault.FormatUnknown"));
    }

    static InvalidDataException MissingMrsConverter() =>
        new(Mrs.ConverterMissing);

    // Text payloads only: the import section takes the imported payload,
    // other sections accept the default or the raw-list format.
    internal static JsonObject MaterializeProvider(
        string section, JsonObject provider, string content)
    {
        JsonArray payload;
        if (section == Import) {
            var imported = ParseImport(content);
            // The import branch does not check that payload entries are strings, unlike the other
            // branch.
            payload = imported[Payload] as JsonArray ?? throw new InvalidDataException(L.T("CoreProfileProvider.Fault.ImportPayloadArray"));
            if (imported.ContainsKey(Import)) throw new InvalidDataException(L.T("CoreProfileProvider.Fault.ImportNestedImport"));
        } else {
            var retainedSource = Text(provider, Registry.SourceFormat, Registry.Address);
            if (retainedSource is not (RawList.Add or RawList.RawFormat or RawList.Auto))
                throw new InvalidDataException(L.T("CoreProfileProvider.Fault.IndependentProviderNotRaw"));
            var format = Text(provider, Format, DefaultFormat);
            if (format is not (DefaultFormat or RawList.Id))
                throw new InvalidDataException(L.T("CoreProfileProvider.Fault.FormatInvalid"));
            // For example, "a\n# note\n\n b\r" gives ["a", "b"]; Trim also strips the \r left by
            // CRLF line endings.
            if (format == RawList.Id) {
                // One rule per line; blank lines and comment lines are skipped.
                payload = new JsonArray(content.Split('\n')
                    .Select(x => x.Trim()).Where(x =>
                        x.Length > 0 && !x.StartsWith('#') && !x.StartsWith("//", StringComparison.Ordinal))
                    .Select(x => JsonValue.Create(x) as JsonNode)
                    .ToArray());
            } else {
                var document = ProfileRepository.Parse(content);
                // Each key may be missing, but a present key must hold an array; an object or
                // string there is rejected.
                if (document[Payload] is not (null or JsonArray)
                    || document[Rules.Rule] is not (null or JsonArray))
                    throw new InvalidDataException(L.T("CoreProfileProvider.Fault.ImportArrayNotList"));
                // A non-empty payload array wins; otherwise the rule array is used, and failing
                // that an empty payload array. A document with payload [] and rule ["x"] yields
                // ["x"], and one with only payload [] yields an empty list.
                payload = document[Payload] as JsonArray is { Count: > 0 } syntheticRules
                    ? syntheticRules
                    : document[Rules.Rule] as JsonArray ?? document[Payload] as JsonArray
                    ?? throw new InvalidDataException(L.T("CoreProfileProvider.Fault.RawProviderPayloadMissing"));
            }
            if (payload.Any(x => x is not JsonValue value || !value.TryGetValue<string>(out _)))
                throw new InvalidDataException(L.T("CoreProfileProvider.Fault.PayloadMustBeStrings"));
        }
        return InlineProvider(provider, payload);
    }

    static JsonObject InlineProvider(JsonObject provider, JsonArray payload)
    {
        const int maxProviderBytes = 16 * 1024 * 1024;
        // The 16 MiB limit applies to the UTF-8 size of the serialized payload alone, not to the
        // whole provider object.
        if (Encoding.UTF8.GetByteCount(payload.ToJsonString()) > maxProviderBytes)
            throw new InvalidDataException(L.T(SubscriptionProvider.EmbeddedRuleProviderTooLarge));
        // Source, request metadata, cache state and format do not belong in
        // the inline provider object.
        var result = (JsonObject)provider.DeepClone();
        result[Registry.Type] = ProvFormat.HttpContract.Inline;
        // The payload is cloned because a JsonNode that already has a parent, such as one taken
        // from a parsed document, cannot be attached to a second parent.
        result[Payload] = payload.DeepClone();
        foreach (var field in new[] {
            DeepLink.Q.Address, DeepLink.Q.Location, DeepLink.Header,
            Registry.Address, Registry.CacheFreshSeconds, Registry.CacheUntilSeconds, Format
        }) result.Remove(field);
        return result;
    }

    /// <summary>Validate that a provider address is a syntactically valid,
    /// absolute HTTP(S) URI. Managed providers must use HTTPS unless the
    /// host is loopback.</summary>
    static Uri ProviderAddress(string address, bool managed)
    {
        Uri? result = null;
        // The || chain short-circuits, so result is read only after TryCreate has succeeded, which
        // makes the later null-forgiving uses sound.
        bool unsafeAddress = address.Any(char.IsControl)
            || !Uri.TryCreate(address, UriKind.Absolute, out result)
            || (result.Scheme != Uri.UriSchemeHttp && result.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrWhiteSpace(result.Host)
            || !string.IsNullOrEmpty(result.UserInfo)
            || !string.IsNullOrEmpty(result.Fragment);
        if (unsafeAddress)
            throw new InvalidDataException(L.T(SubscriptionProvider.InvalidAddress));
        if (managed && result!.Scheme != Uri.UriSchemeHttps && !result.IsLoopback)
            throw new InvalidDataException(L.T("CoreProfileProvider.Fault.PlaintextRemote"));
        return result!;
    }

    static Dictionary<string, string[]> ProviderHeaders(JsonNode? node)
    {
        // The case-insensitive comparer merges names that differ only in case, since the JSON
        // object itself keeps them as separate keys.
        var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        if (node is null) return result;
        JsonObject values;
        if (node is not JsonObject gateway)
            throw new InvalidDataException(L.T(SubscriptionProvider.HeadersNotObject));
        else values = gateway;
        foreach (var item in values) {
            // A name must be non-empty and use only ASCII letters, digits and the listed
            // punctuation, so spaces and non-ASCII letters fail.
            bool invalidName = item.Key.Length == 0 || item.Key.Any(c => ".:-_:~!%".IndexOf(c) < 0 && !char.IsAsciiLetterOrDigit(c));
            // Names are lowercased before being compared against the blocked list.
            if (!invalidName) invalidName = item.Key.ToLowerInvariant() is DeepLink.Q.Origin.Request.Uri2 or "authorization" or "proxy-authorization" or "cookie";
            if (invalidName) throw new InvalidDataException(L.T(SubscriptionProvider.InvalidHeaderName));
            var array = item.Value as JsonArray;
            // An array gives one value per element and a scalar gives a single value; a null entry
            // is replaced by the same constant used in the blocked-name check.
            string[] joined = array is not null ? array.Select(x => x?.GetValue<string>() ?? DeepLink.Q.Origin.Request.Uri2).ToArray() : [item.Value?.GetValue<string>() ?? DeepLink.Q.Origin.Request.Uri2];
            // Rejecting characters below space other than tab, plus DEL, keeps CR and LF out of
            // header values.
            if (joined.Any(x => x.Any(c => c < ' ' && c != '\t' || c == '\u007f')))
                throw new InvalidDataException(L.T(SubscriptionProvider.InvalidHeaderValue));
            // Values for a repeated name are appended in object order, so "X-A": "1" followed by
            // "x-a": "2" becomes X-A => ["1", "2"].
            result[item.Key] = result.TryGetValue(item.Key, out var previous) ? previous.Concat(joined).ToArray() : joined;
        }
        return result;
    }

    // ---------------------------------------------------------------- share links

    /// <summary>Parse one share link URI into a subscription <c>outbound</c> JSON.</summary>
    public static JsonObject? ParseShareLink(string input) => ParseShareLinkCore(input, null);

    /// <summary>Parse one share input into outbounds. Every accepted outbound
    /// reserves its size from the aggregate share budget in
    /// <paramref name="nodeBytes"/>.</summary>
    static JsonObject[] ParseShareLinks(string input, Action<string>? warning,
        ref long nodeBytes, ref bool budgetFailed)
    {
        // The character-length test is a cheap early exit; any string over 16M characters also
        // exceeds 16 MiB in UTF-8.
        if (string.IsNullOrWhiteSpace(input) || input.Length > 16 * 1024 * 1024
            || Encoding.UTF8.GetByteCount(input) > 16 * 1024 * 1024)
            throw new InvalidDataException(L.T(SubscriptionProvider.ShareInputTooLarge));
        var text = input.Trim();
        // Mieru links can yield several outbounds and reserve their own bytes through the same
        // by-reference counters.
        if (text.StartsWith(UriScheme.Mieru, StringComparison.OrdinalIgnoreCase))
            return ParseMieru(text, warning, false, ref nodeBytes, ref budgetFailed);
        var node = ParseShareLinkCore(text, warning);
        // A single link reserves the UTF-8 size of its serialized outbound.
        ReserveShareBytes(Encoding.UTF8.GetByteCount(node.ToJsonString()),
            ref nodeBytes, ref budgetFailed);
        return [node];
    }

    static void ReserveShareBytes(long bytes, ref long used, ref bool budgetFailed)
    {
        // Written as bytes > limit - used so that used + bytes cannot overflow. With used at 100
        // bytes under 16 MiB, a 200-byte request fails and leaves used unchanged.
        if (bytes > 16L * 1024 * 1024 - used)
        {
            // The flag is set before the throw, so a caller that catches the exception can still
            // see that the budget ran out.
            budgetFailed = true;
            throw new InvalidDataException(L.T(SubscriptionProvider.AggregateShareTooLarge));
        }
        used += bytes;
    }
}

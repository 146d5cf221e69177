/*
 * Converts a provider's raw body into its materialized JSON object. Text formats are decoded,
 * either through BoundedFileReader for local files or as strict UTF-8 for network bytes, and
 * handed to MaterializeProvider. MRS bodies are converted by the supplied converter into an array
 * of rule strings, which is checked and then inlined.
 */
using Dordator.Client.UI;

using Dordator.Client.Localization;

using System.Threading;

using System.Linq;

using System.Text;

using System.Text.Json;

using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    private static async Task<JsonObject> MaterializeProviderBytesAsync(string section, JsonObject provider,
        ReadOnlyMemory<byte> bytes, IMrsRuleConverter? converter, CancellationToken ct, bool localText)
    {
        ValidateProviderFormat(section, provider);
        ct.ThrowIfCancellationRequested();
        // Any format other than MRS is treated as text.
        if (Text(provider, P.Format, string.Empty) != P.Mrs)
            return MaterializeProvider(section, provider,
                localText ? BoundedFileReader.Decode(bytes.ToArray()) : StrictUtf8.GetString(bytes.Span));
        if (converter == null) throw MissingMrsConverter();
        // The byte length and the behavior are checked before the converter runs.
        MrsRuleConverter.ValidateInput(bytes.Length, Text(provider, P.Behavior, string.Empty));
        var parsed = await converter.ConvertAsync(bytes,
            Text(provider, P.Behavior, string.Empty), ct);
        ct.ThrowIfCancellationRequested();
        // The converted array must be non-empty, and every element must be a non-blank string with
        // no control characters. Its serialized form must also stay within 16,777,216 UTF-8 bytes.
        if (parsed.Count == 0 || parsed.Any(x => x is not JsonValue v || !v.TryGetValue<string>(out var s)
            || string.IsNullOrWhiteSpace(s) || s.Any(char.IsControl))
            || Encoding.UTF8.GetByteCount(parsed.ToJsonString()) > 16 * 1024 * 1024)
            throw new InvalidDataException(L.T("profile_error.provider_payload_invalid"));
        return InlineProvider(provider, parsed);
    }
}

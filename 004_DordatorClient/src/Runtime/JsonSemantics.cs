using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

/// <summary>Comparisons of JSON values by what they mean.</summary>
internal static class JsonSemantics
{
    /// <summary>The canonical text of a JSON string value (trimmed, lower case); null for any other value or an empty string.</summary>
    internal static string? Canonical(JsonNode? value) =>
        value is JsonValue text && text.GetValueKind() == JsonValueKind.String
        && text.GetValue<string>().Trim() is { Length: > 0 } trimmed
            ? trimmed.ToLowerInvariant()
            : null;
}

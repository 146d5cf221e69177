using System.Text.Json;

namespace Dordator.Client.Runtime;

/// <summary>Reads the run status a request carries as JSON text.</summary>
internal static class MemoryDecoder
{
    /// <summary>
    /// The status in <paramref name="text"/> (an object with accountIdentity, runId and state);
    /// null when there is no text or it is not such an object, so a request without a status
    /// changes nothing.
    /// </summary>
    internal static Execution.AccountStatus? ExecutionStatus(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("accountIdentity", out JsonElement account) || account.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("runId", out JsonElement run) || !run.TryGetGuid(out Guid runId)
                || !root.TryGetProperty("state", out JsonElement state) || state.ValueKind != JsonValueKind.String
                || !Enum.TryParse(state.GetString(), false, out ExecutionState parsed) || !Enum.IsDefined(parsed))
                return null;
            return new Execution.AccountStatus(account.GetString()!, runId, parsed);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

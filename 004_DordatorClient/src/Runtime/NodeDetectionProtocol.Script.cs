using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

internal sealed partial class NodeDetectionProtocol
{
    // Bounds on the helper's intermediate output, so a script cannot flood the session.
    internal const int MaximumProgressEvents = 1000, MaximumNotifications = 32;

    /// <summary>
    /// Run when the script address answers with a non-2xx status: the run ends with an error that
    /// names the failed download.
    /// </summary>
    internal const string FallbackScript =
        "console.log('" + DetectionPrefix + "' + JSON.stringify({ type: 'error', value: 'The detection script could not be downloaded.' }));\n";

    /// <summary>
    /// An http or https address names a script to download, cached under the SHA-256 of the
    /// address; any other input is the script itself (Url null), keyed by its own SHA-256.
    /// </summary>
    internal static (Uri? Url, string Key) ScriptAddress(string input)
    {
        var text = input.Trim();
        var key = Convert.ToHexStringLower(SHA256.HashData(Utf8.GetBytes(text)));
        return Uri.TryCreate(text, UriKind.Absolute, out var url) && url.Scheme is "http" or "https"
            && !text.Contains('\n') ? (url, key) : (null, key);
    }

    /// <summary>The cache entry of a downloaded script: its status, its text and when it came.</summary>
    internal static JsonObject ScriptEnvelope(NodeDetectionDownload download, string script, DateTimeOffset receivedAt) => new()
    {
        ["status"] = download.Status,
        ["script"] = script,
        ["receivedAt"] = receivedAt.ToUnixTimeSeconds()
    };

    internal static byte[] Canonical(JsonObject value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        if (bytes.Length <= NodeDetectionStore.MaximumCacheBytes) return bytes;
        CryptographicOperations.ZeroMemory(bytes);
        throw Invalid();
    }

    /// <summary>Reads the script back out of a cache entry that <see cref="Canonical"/> wrote.</summary>
    internal static string ScriptFromEnvelope(byte[] envelope)
    {
        using var document = Parse(Utf8.GetString(envelope));
        var root = document.RootElement;
        RequireFields(root, ["status", "script", "receivedAt"], []);
        if (root.GetProperty("script").ValueKind != JsonValueKind.String) throw Invalid();
        var script = root.GetProperty("script").GetString()!;
        ValidateScript(script);
        return script;
    }

    /// <summary>
    /// One line of the helper's output: a detection record (progress, result or error), a
    /// notification, or a plain log line.
    /// </summary>
    private void Consume(ReadOnlySpan<byte> bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string line;
        try { line = Utf8.GetString(bytes).TrimEnd('\r'); }
        catch (DecoderFallbackException) { throw Invalid(); }
        if (line.StartsWith(DetectionPrefix, StringComparison.Ordinal))
        {
            using var document = Parse(line[DetectionPrefix.Length..]);
            var root = document.RootElement;
            RequireFields(root, ["type"], ["value"]);
            var value = root.TryGetProperty("value", out var item) ? item.Clone() : JsonSerializer.SerializeToElement<object?>(null);
            switch (root.GetProperty("type").ValueKind == JsonValueKind.String ? root.GetProperty("type").GetString() : null)
            {
                case "progress":
                    if (++intermediateCount > MaximumProgressEvents) throw Invalid();
                    onEvent(new NodeDetectionEvent(NodeDetectionEventKind.Progress, value));
                    break;
                case "result":
                    // A run gives one result.
                    if (Result is not null) throw Invalid();
                    Result = value;
                    onEvent(new NodeDetectionEvent(NodeDetectionEventKind.Result, value));
                    break;
                case "error":
                    HasError = true;
                    onEvent(new NodeDetectionEvent(NodeDetectionEventKind.Error, value));
                    break;
                default:
                    throw Invalid();
            }
        }
        else if (line.StartsWith(NotificationPrefix, StringComparison.Ordinal))
        {
            if (++notificationCount > MaximumNotifications) throw Invalid();
            using var document = Parse(line[NotificationPrefix.Length..]);
            onEvent(new NodeDetectionEvent(NodeDetectionEventKind.Notification, document.RootElement.Clone()));
        }
        else if (line.Length > 0)
            onEvent(new NodeDetectionEvent(NodeDetectionEventKind.Log, JsonSerializer.SerializeToElement(line)));
    }
}

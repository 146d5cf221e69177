/*
 * Checks a detection run request and its script, then packs them with the proxy address, storage
 * and time budget into one UTF-8 JSON configuration for Node.js. It then reads Node's output
 * stream line by line and hands each line to Consume. Size caps apply at each stage: script,
 * request fields, encoded config, single output line and total output. Encode zeroes an oversized
 * config before throwing, and ReadAsync zeroes its buffers on exit. RequireFields and Parse check
 * reserved JSON payloads, and every format failure surfaces as an InvalidDataException built by
 * Invalid.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

/// <summary>A loaded detection script together with its origin and cache state.</summary>
/// <param name="Source">JavaScript source, or null.</param>
/// <param name="SourceUrl">URL the script was loaded from.</param>
/// <param name="UsedCache">Whether the entry was served from the cache.</param>
/// <param name="PendingCache">Bytes waiting to be written to the cache, or null.</param>
/// <param name="CacheKey">Cache name for the script.</param>
internal sealed record NodeDetectionLoadedScript(string? Source, string SourceUrl, bool UsedCache, byte[]? PendingCache, string CacheKey);

/// <summary>A download outcome: status code and body.</summary>
internal sealed record NodeDetectionDownload(int Status, byte[]? Body);

/// <summary>Validates detection requests, encodes the Node configuration and reads its output.</summary>
internal sealed partial class NodeDetectionProtocol
{
    internal const int MaximumScriptBytes = 1_000_000, MaximumConfigBytes = 8 * 1024 * 1024,
        MaximumLineBytes = 64 * 1024, MaximumOutputBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Writes no BOM and throws EncoderFallbackException on invalid text such as a lone surrogate,
    /// which the validators turn into InvalidDataException.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);
    private const string DetectionPrefix = "RELAYDESK_DETECTION ", NotificationPrefix = "RELAYDESK_NOTIFICATION ";
    private readonly Action<NodeDetectionEvent> onEvent;
    private int intermediateCount, notificationCount;

    /// <summary>
    /// The callback is fixed at construction.
    /// </summary>
    public NodeDetectionProtocol(Action<NodeDetectionEvent> onEvent) => this.onEvent = onEvent;

    internal bool HasError { get; private set; }
    internal JsonElement? Result { get; private set; }

    /// <summary>
    /// NaN or infinity falls back to 30 seconds, and finite values are clamped to 5..120, so 2
    /// becomes 5 and 200 becomes 120.
    /// </summary>
    internal static double Budget(double seconds) =>
        double.IsFinite(seconds) ? Math.Clamp(seconds, 5, 120) : 30;

    internal static void ValidateScript(string source)
    {
        try
        {
            // Whitespace-only text is rejected here, and the byte count is of UTF-8 bytes, not
            // chars.
            if (string.IsNullOrWhiteSpace(source) || Utf8.GetByteCount(source) > MaximumScriptBytes)
                throw Invalid("检测脚本为空、无效或超过 1,000,000 字节。");
            var text = source.AsSpan().TrimStart();
            // Leading whitespace is ignored and the match ignores case, so any script whose first
            // word is ProxyQuality followed by a space or tab is rejected.
            if (text.StartsWith("ProxyQuality ".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("proxyQuality ".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("ProxyQuality\t".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("proxyQuality\t".AsSpan(), StringComparison.OrdinalIgnoreCase))
                throw Invalid("检测脚本缺少受信任的检测内容标识。");
        }
        catch (EncoderFallbackException) { throw Invalid("检测脚本不是有效 UTF-8。"); }
    }

    internal static void ValidateRequest(NodeDetectionRunRequest request)
    {
        // The port must be 1..65535, since it becomes the local proxy address in Encode.
        if (request.RunId == Guid.Empty || string.IsNullOrWhiteSpace(request.Node)
            || request.ScriptInput is null || request.Argument is null
            || request.ProxyPort is < 1 or > 65535)
            throw Invalid("检测运行请求格式无效。");
        try
        {
            // ScriptInput may take up to 4 MiB and Argument up to 1 MiB, both counted as UTF-8
            // bytes.
            if (Utf8.GetByteCount(request.ScriptInput) > 4 * 1024 * 1024 || Utf8.GetByteCount(request.Argument) > 1048576)
                throw Invalid("检测脚本或参数超过解码边界。");
        }
        catch (EncoderFallbackException) { throw Invalid("检测请求不是有效 UTF-8。"); }
    }

    internal static byte[] Encode(NodeDetectionRunRequest request, string source, string sourceUrl, string storage)
    {
        // The request and script are checked again here, so Encode never serializes unchecked
        // input.
        ValidateRequest(request);
        ValidateScript(source);
        // Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped, which keeps
        // the byte count near the raw text size.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            script = source,
            sourceUrl,
            argument = request.Argument,
            node = request.Node,
            proxy = "127.0.0.1:" + request.ProxyPort.ToString(CultureInfo.InvariantCulture),
            storage,
            timeoutSeconds = Budget(request.TimeoutSeconds)
        }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // The 8 MiB cap applies to the whole serialized object, so small parts can still fail
        // together.
        if (bytes.Length <= MaximumConfigBytes) return bytes;
        CryptographicOperations.ZeroMemory(bytes);
        throw Invalid("检测脚本、Storage 和参数组合后的 Node 配置超过 8 MiB。");
    }

    internal async Task ReadAsync(Stream stream, CancellationToken ct)
    {
        var readBytes = new byte[8192];
        var line = new byte[MaximumLineBytes];
        var length = 0;
        long total = 0;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var read = await stream.ReadAsync(readBytes, ct);
                if (read == 0) break;
                total += read;
                // The total counts every byte read, newlines included, and is checked before any
                // line is split.
                if (total > MaximumOutputBytes) throw Invalid("Node.js 采集输出超过上限。");
                for (var i = 0; i < read; i++)
                    if (readBytes[i] == (byte)'\n')
                    {
                        // Only '\n' ends a line, so a preceding '\r' stays in the line passed on,
                        // and an empty line is still consumed.
                        Consume(line.AsSpan(0, length), ct);
                        length = 0;
                    }
                    else
                    {
                        // A line may hold exactly 65536 bytes, and the next non-newline byte
                        // throws.
                        if (length == line.Length) throw Invalid("Node.js 采集单行输出超过上限。");
                        line[length++] = readBytes[i];
                    }
            }
            // A final line with no trailing newline is still consumed.
            if (length > 0) Consume(line.AsSpan(0, length), ct);
        }
        finally { CryptographicOperations.ZeroMemory(readBytes); CryptographicOperations.ZeroMemory(line); }
    }

    internal static void RequireFields(JsonElement root, string[] required, string[] optional)
    {
        if (root.ValueKind != JsonValueKind.Object) throw Invalid("RelayDesk 保留载荷格式无效。");
        var names = root.EnumerateObject().Select(p => p.Name).ToArray();
        // Duplicate names show up as a count smaller than the distinct count, so {"a":1,"a":2}
        // gives 2 against 1 and is rejected. Missing required names and names in neither list are
        // rejected too.
        if (names.Length != names.Distinct(StringComparer.Ordinal).Count()
            || required.Any(n => !names.Contains(n)) || names.Any(n => !required.Contains(n) && !optional.Contains(n)))
            throw Invalid("RelayDesk 保留载荷格式无效。");
    }

    internal static JsonDocument Parse(string json)
    {
        // Depth is capped at 64, and the caller owns and must dispose the returned document.
        try { return JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException) { throw Invalid("RelayDesk 保留载荷格式无效。"); }
    }

    internal static InvalidDataException Invalid(string message = "检测脚本输出或存储格式无效。") => new(message);
}

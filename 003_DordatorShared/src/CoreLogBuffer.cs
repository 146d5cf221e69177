/*
 * Reads log lines from a producer stream and keeps a bounded, redacted history of them. ReadAsync
 * splits the stream into lines, caps each line's length and hides private-key blocks, while
 * PumpAsync runs that reader and passes lines through a small drop-oldest queue to a receiver.
 * Append masks the exact secret values gathered by ConfigurePrivacy, applies the pattern rules in
 * CoreLogPrivacy.Redact, guesses a level and stores the entry, evicting the oldest entries until
 * both limits hold. ConfigurePrivacy and ForgetConfiguration advance a generation counter under
 * the same lock, so Append calls tagged with an older generation are ignored.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Dordator.Shared;

/// <summary>
/// Represents a bounded entry redacted in the core service.
/// </summary>
public sealed record CoreLogEntry(DateTimeOffset Utc, string Level, string Message);

/// <summary>
/// Provides the privacy policy applied to core log text.
/// </summary>
public static class CoreLogPrivacy
{
    /// <summary>
    /// Each pattern is case-insensitive and has a 50 ms match timeout, so a slow match ends in
    /// Redact's timeout notice.
    /// </summary>
    private static readonly Regex[] Secrets = new[]
    {
        "(?<=authorization:\\s*bearer\\s+)[!-~]+",
        "(?<=authorization:\\s*)(?!bearer\\b)[!-~]+",
        "([a-z][a-z0-9+.-]*://[^:/?#\\s]+:)[^@/?#\\s]+@",
        "(/[A-Za-z][a-z0-9+.-]*/)[^?#\\s]+",
        "([?&][^=\\s]*(?:secret|token|password|passwd|authorization|node-order|nodeorder|api[-_]?key)[^=\\s]*=)[^&#\\s]+",
        "((?:authorization|x-api-key|x-auth-token|proxy-authorization|cookie|set-cookie)\\s*=\\s*)[^&;#\\s]+",
        "(\\\\?[@']?(?:api[-_]?key|secret|token|passwd|password|dns-resolver-key|join-cluster-token|node-order|nodeorder|subscribe-url|node-infos|global-infos|xplatform-config|sign)\\\\?[@']?\\s*[:=]\\s*\\\\?[@'\\\"]?)([^,'\\\"}\\r\\n\\\\]+)",
        "(w/\\s*)?(w/exclude-remarks|w/expire|w/emoji|w/include-remarks|w/include|w/remained-days|w/sign|w/url)(\\s*w/\\s*)?([^\\s]+)",
        "(--(?:hash|k|password|passwd|secret|token|api-key|node-order|nodeorder|subscribe-url|node-infos|global-infos|xplatform-config)\\s+)(?![-])[^\\s]+",
        "(/sub\\?(?!target)[^?]*[&?]url=)[^&\\s]+"
    }.Select(pattern => new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50))).ToArray();

    /// <summary>
    /// Recognizes producer vocabulary outside localized service text.
    /// </summary>
    public static bool IsValidLevel(string value) => value is "Error" or "Warning" or "Information" or "Debug" or "Trace";

    /// <summary>
    /// Applies one redaction policy to data at an external boundary.
    /// </summary>
    public static string Redact(string text)
    {
        // Oversized input is replaced whole before any pattern runs.
        if (text.Length > 16 * 1024) return "[mihomo] log record exceeded the bounded parser";
        try
        {
            // Placeholders from earlier patterns stay in the text that later patterns see, so the
            // array order matters.
            // Group 1 is the kept prefix; only the four-group pattern keeps group 2 as well, since
            // elsewhere group 2 is the secret or absent (a "$2" of a missing group stays literal).
            foreach (var pattern in Secrets) text = pattern.Replace(text, m => m.Groups[1].Value + (m.Groups.Count > 3 ? m.Groups[2].Value : "") + "[Secret Removed]");
            // Control characters are removed after redaction so a stored message stays on one
            // line; tab is the only one kept.
            text = new string(text.Where(c => !char.IsControl(c) || c == '\t').ToArray());
            // With the ellipsis, a returned message is at most 4099 characters.
            return text.Length > 4096 ? text[..4096] + "..." : text;
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout in any pattern returns this fixed notice, never partly redacted text.
            return "[mihomo] log redaction timed out";
        }
    }
}

/// <summary>
/// Keeps core log entries within a 2000-entry and character memory bound.
/// </summary>
public sealed class CoreLogBuffer
{
    /// <summary>
    /// Eviction in Append keeps the queue within this count and within MaximumCharacters summed
    /// over message lengths.
    /// </summary>
    public const int MaximumEntries = 2000;
    public const int MaximumCharacters = 128 * 1024;
    private readonly object gate = new();
    private readonly Queue<CoreLogEntry> entries = new();
    /// <summary>
    /// Running sum of the Message lengths in entries; Append and Clear keep it in step with the
    /// queue.
    /// </summary>
    private int characters;
    /// <summary>
    /// Exact strings masked by Append, sorted longest first.
    /// </summary>
    private string[] privateValues = Array.Empty<string>();
    /// <summary>
    /// True while Append is between a BEGIN and an END private key marker line.
    /// </summary>
    private bool privateKey;
    /// <summary>
    /// When set, Append replaces every line with a fixed notice because the collected secret set
    /// exceeded its limits.
    /// </summary>
    private bool suppress;
    /// <summary>
    /// Incremented on every new session and by ForgetConfiguration; Append calls carrying an older
    /// value are dropped.
    /// </summary>
    private long generation;

    /// <summary>
    /// Replaces the external equality set from the exact configuration supplied by the caller.
    /// </summary>
    public long ConfigurePrivacy(JsonObject configuration, bool newSession = true) {
        var values = new HashSet<string>(StringComparer.Ordinal);
        var total = 0;
        var overflow = false;
        // Walks the whole JSON tree; array items inherit their array's key, so a list of passwords
        // is collected like a single one. Key matching ignores case and only non-empty strings are
        // taken.
        void collect(JsonNode? node, string key = "")
        {
            if (overflow) return;
            if (node is JsonObject obj) foreach (var pair in obj) collect(pair.Value, pair.Key);
            else if (node is JsonArray array) foreach (var item in array) collect(item, key);
            else if (node is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 && key.ToLowerInvariant() is "password" or "passwd" or "token" or "uuid" or "secret" or "key")
            {
                if (values.Add(text)) total += text.Length;
                // Past 4096 distinct values or 256 KiB of text, collection stops and the buffer
                // suppresses every line instead.
                if (values.Count > 4096 || total > 256 * 1024) overflow = true;
            }
        }
        collect(configuration);
        lock (gate)
        {
            // A service continuing its ongoing manager log file continues the prior log context.
            if (!newSession) {
                // A continued session merges the old values in, and an earlier suppression stays
                // in force.
                foreach (var old in privateValues)
                    if (values.Add(old)) total += old.Length;
                overflow |= suppress || values.Count > 4096 || total > 256 * 1024;
            }
            // Longest first: with values "abc" and "abcdef", masking "abc" first would leave "def"
            // exposed.
            privateValues = overflow ? Array.Empty<string>() : values.OrderByDescending(x => x.Length).ToArray();
            suppress = overflow;
            if (newSession) {
                privateKey = false;
                // The returned generation lets callers tag appends so lines from the previous
                // configuration are ignored.
                generation++;
            }
            return generation;
        }
    }

    public void Append(string raw, long? expectedGeneration = null)
    {
        lock (gate)
        {
            // Lines tagged for an older configuration are dropped.
            if (expectedGeneration is { } expected && expected != generation) return;
            if (raw.Contains("-----BEGIN ", StringComparison.Ordinal) && raw.Contains("PRIVATE KEY-----", StringComparison.Ordinal)) privateKey = true;
            // Read after the BEGIN check and before the END check, so both marker lines and
            // everything between them are suppressed.
            var wasPrivate = privateKey;
            if (raw.Contains("-----END ", StringComparison.Ordinal) && raw.Contains("PRIVATE KEY-----", StringComparison.Ordinal)) privateKey = false;
            // The level is a substring guess on the unmasked line: "fatal" or "error" wins over
            // "warning", then "debug".
            var parsedLevel = raw.Contains("fatal", StringComparison.OrdinalIgnoreCase) || raw.Contains("error", StringComparison.OrdinalIgnoreCase) ? "Error" : raw.Contains("warning", StringComparison.OrdinalIgnoreCase) ? "Warning" : raw.Contains("debug", StringComparison.OrdinalIgnoreCase) ? "Debug" : "Information";
            if (suppress || wasPrivate || raw.Length > 16 * 1024) raw = "[mihomo] log redaction timed out";
            else
                foreach (var value in privateValues)
                {
                    // The 16-character placeholder can lengthen a line when it replaces shorter
                    // values, so growth is checked after each replacement.
                    raw = raw.Replace(value, "[Secret Removed]", StringComparison.Ordinal);
                    if (raw.Length > 16 * 1024) { raw = "[mihomo] log record exceeded the bounded parser"; break; }
                }
            var text = CoreLogPrivacy.Redact(raw);
            if (string.IsNullOrWhiteSpace(text)) return;
            // Eviction follows: with 2000 entries stored, one more makes 2001, so the oldest is
            // removed.
            entries.Enqueue(new CoreLogEntry(DateTimeOffset.UtcNow, parsedLevel, text));
            characters += text.Length;
            while (entries.Count > MaximumEntries || characters > MaximumCharacters) characters -= entries.Dequeue().Message.Length;
        }
    }

    public CoreLogEntry[] Snapshot()
    {
        // Returns a copy that callers can enumerate without holding the lock.
        lock (gate) return entries.ToArray();
    }

    public void Clear()
    {
        // Only stored entries go; the privacy settings and generation are kept.
        lock (gate) { entries.Clear(); characters = 0; }
    }

    public void ForgetConfiguration()
    {
        // Bumping the generation also drops late appends tagged for the forgotten configuration.
        lock (gate) { generation++; privateValues = Array.Empty<string>(); privateKey = false; suppress = false; }
    }

    /// <summary>
    /// Reads one producer stream and hands its lines to the receiver.
    /// </summary>
    public static async Task PumpAsync(Stream stream, Action<string> receive)
    {
        // Redaction work must not delay the producer's log read; saturation
        // drops the oldest pending lines.
        var pending = Channel.CreateBounded<string>(new BoundedChannelOptions(8) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest });
        // receive runs on a thread-pool task, apart from the read loop.
        var drain = Task.Run(async () => { await foreach (var line in pending.Reader.ReadAllAsync()) receive(line); });
        try
        {
            // TryWrite on a DropOldest channel never waits; with 8 lines pending, the oldest is
            // discarded.
            await ReadAsync(stream, line => pending.Writer.TryWrite(line));
        }
        finally
        {
            // Completing the writer lets the drain loop end after the queued lines are delivered;
            // awaiting it also surfaces exceptions from receive.
            pending.Writer.TryComplete();
            await drain;
        }
    }

    public static async Task ReadAsync(Stream stream, Action<string> receive)
    {
        // Invalid UTF-8 becomes replacement characters instead of throwing, and the stream is left
        // open.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, false), false, 4096, true);
        var block = new char[2048];
        var line = new StringBuilder();
        // Bound transient memory per line.
        var oversized = false;
        var privateKey = false;
        var lostContext = false;
        void publish()
        {
            // TrimEnd removes the CR of a CRLF ending.
            var raw = oversized ? "[mihomo] log record exceeded the bounded parser" : line.ToString().TrimEnd('\r');
            if (raw.Contains("-----BEGIN ", StringComparison.Ordinal) && raw.Contains("PRIVATE KEY-----", StringComparison.Ordinal)) privateKey = true;
            var wasPrivate = privateKey;
            if (raw.Contains("-----END ", StringComparison.Ordinal) && raw.Contains("PRIVATE KEY-----", StringComparison.Ordinal)) privateKey = false;
            // lostContext is never reset, so after the first oversized line every later line is
            // sent as the lost-context notice.
            receive(lostContext ? "[mihomo] earlier oversized log context was lost" : wasPrivate ? "[redacted: signature key material]" : raw);
        }
        int count;
        while ((count = await reader.ReadAsync(block)) > 0)
            for (var i = 0; i < count; i++)
                if (block[i] is '\n') { publish(); line.Clear(); oversized = false; }
                else if (!oversized && line.Length is 16 * 1024) { oversized = true; lostContext = true; line.Clear(); }
                else if (!oversized) line.Append(block[i]);
        // A final line without a trailing newline is still published.
        if (oversized || line.Length > 0) publish();
    }
}

/*
 * Validates a set of named configuration sources and encodes them as one size-capped JSON array of
 * source and configuration pairs. It also turns audit diagnostics (source, JSON path, code,
 * severity) into localized messages. Each diagnostic's path is rewritten by DisplayPath, which
 * walks the matching configuration so that only allowlisted property names appear verbatim and
 * other names become localized placeholders with 1-based key ordinals. The result record splits
 * diagnostics by severity: it exposes deduplicated warning texts and throws a single exception
 * carrying every distinct error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;

namespace Dordator.Client.Runtime;

/// <summary>
/// IsEffective must be true exactly when Source is "UserSettings"; ValidateInputs rejects any other
/// combination.
/// </summary>
internal sealed record ConfigurationFieldAuditInput(string Source, JsonObject Configuration, bool IsEffective = false);

internal sealed record ConfigurationFieldDiagnostic
{
    internal ConfigurationFieldDiagnostic(string source, string path, string code, string reason, string severity,
        JsonObject? configuration = null)
    {
        // Rejects unknown sources or codes, any severity other than "Warning" or "Error", and a
        // blank reason. The reason text is only checked here and is then replaced by a key derived
        // from the code.
        if (!ConfigurationFieldAuditProtocol.Sources.Contains(source) ||
            severity is not ("Warning" or "Error") ||
            !ConfigurationFieldAuditProtocol.Codes.Contains(code) ||
            string.IsNullOrWhiteSpace(reason))
            throw ConfigurationFieldAuditProtocol.InvalidOutput();
        Source = source;
        // Placeholders for unknown names apply only to the final path step of "unknown_field"
        // diagnostics.
        Path = ConfigurationFieldAuditProtocol.DisplayPath(path, configuration, code == "unknown_field");
        Code = code;
        // Reason holds a localization key, not text. Because the code was already validated, the
        // default arm can only be reached by "schema_oneof".
        Reason = code switch
        {
            "unknown_field" => "config_audit_reason_unknown_field",
            "schema_required" => "config_audit_reason_schema_required",
            "schema_type" => "config_audit_reason_schema_type",
            "schema_range" => "config_audit_reason_schema_range",
            "schema_enum" => "config_audit_reason_schema_enum",
            "schema_invalid" => "config_audit_reason_schema_invalid",
            _ => "config_audit_reason_schema_oneof"
        };
        Severity = severity;
    }

    public string Source { get; }
    public string Path { get; }
    public string Code { get; }
    public string Reason { get; }
    public string Severity { get; }

    /// <summary>
    /// The prefix is the error prefix for errors, the notice prefix for "schema_invalid" warnings,
    /// and the warning prefix otherwise. Source is also passed to L.T as a key.
    /// </summary>
    public string Message =>
        $"{L.T(Severity == "Error" ? Localization.L.Keys.ConfigAuditErrorPrefix : Code == "schema_invalid" ? Localization.L.Keys.ConfigAuditNoticePrefix : Localization.L.Keys.ConfigAuditWarningPrefix)}" +
        $"{L.T(Source)} · {Path} · {L.T(Reason)}";

    public override string ToString() => Message;
}

internal sealed record ConfigurationFieldAuditResult(
    IReadOnlyList<ConfigurationFieldDiagnostic> Diagnostics)
{
    /// <summary>
    /// Deduplication compares the rendered messages ordinally, so diagnostics that render the same
    /// text collapse into one entry.
    /// </summary>
    public IReadOnlyList<string> Warnings => Diagnostics
        .Where(d => d.Severity == "Warning")
        .Select(d => d.Message)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    public void ThrowIfErrors()
    {
        var errors = Diagnostics
            .Where(d => d.Severity == "Error")
            .Select(d => d.Message)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Nothing is thrown when there are no errors; otherwise every distinct error message goes
        // into one exception, one message per line.
        if (errors.Length != 0) throw new InvalidDataException(string.Join(Environment.NewLine, errors));
    }
}

internal static class ConfigurationFieldAuditProtocol
{
    internal static readonly HashSet<string> Sources = new(StringComparer.Ordinal) { "ConfigRecord", "PublicRecord", "CommunityPasskeysRecord", "OverlayRecord", "SpeedRecord", "PlaygroundRecord", "UiLangRecord", "TelemetryRecord", "UserSettings" };
    internal static readonly HashSet<string> Codes = new(StringComparer.Ordinal) { "unknown_field", "schema_required", "schema_type", "schema_range", "schema_enum", "schema_oneof", "schema_invalid" };
    internal const int MaximumInputBytes = 64 * 1024 * 1024;
    internal const int MaximumOutputBytes = 1024 * 1024, MaximumDiagnostics = 4096;

    internal static InvalidDataException InvalidOutput() => new(L.T(Localization.L.Keys.ConfigAuditContractViolation));

    internal static byte[] Encode(IReadOnlyList<ConfigurationFieldAuditInput> inputs)
    {
        // Inputs are validated before any bytes are written.
        ValidateInputs(inputs);
        using LimitedMemoryStream buffer = new(MaximumInputBytes);
        try
        {
            // Disposing the writer at the end of this block flushes it, so the stream holds the
            // whole array before ToArray is called.
            using (Utf8JsonWriter writer = new(buffer, new JsonWriterOptions()))
            {
                writer.WriteStartArray();
                foreach (ConfigurationFieldAuditInput input in inputs)
                {
                    writer.WriteStartObject();
                    writer.WriteString("source", input.Source);
                    writer.WritePropertyName("configuration");
                    input.Configuration.WriteTo(writer);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // ToArray returns a copy, so the caller keeps its bytes after the finally block zeroes
            // the stream's internal buffer.
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            // An InvalidDataException from the stream's size cap does not match this filter and
            // propagates with its own message.
            throw new InvalidDataException(L.T(Localization.L.Keys.ConfigAuditInputContractViolation));
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length))); }
    }

    internal static void ValidateInputs(IReadOnlyList<ConfigurationFieldAuditInput> inputs)
    {
        // Requires 1 to 16 non-null inputs with known, distinct sources, non-null configurations,
        // and exactly one effective input. Because only UserSettings may be effective,
        // UserSettings must be present: for example, {ConfigRecord, UserSettings(effective)}
        // passes, but {ConfigRecord} alone fails.
        if (inputs.Count is < 1 or > 16 || inputs.Any(i => i is null || !Sources.Contains(i.Source) || i.Configuration is null ||
                i.IsEffective != (i.Source == "UserSettings")) ||
            inputs.Select(i => i.Source).Distinct(StringComparer.Ordinal).Count() != inputs.Count ||
            inputs.Count(i => i.IsEffective) != 1)
            throw new InvalidDataException(L.T(Localization.L.Keys.ConfigAuditInputContractViolation));
    }

    internal static string DisplayPath(string path, JsonObject? configuration, bool unknown)
    {
        // The path must be 1 to 4096 characters long and start with '$'.
        if (path.Length is < 1 or > 4096 || path[0] != '$') throw InvalidOutput();
        List<(string? Named, int Index)> steps = [];
        int cursorIndex = 1;
        while (cursorIndex < path.Length)
        {
            // The parsed path is limited to 64 steps.
            if (steps.Count >= 64) throw InvalidOutput();
            // A dotted segment must be non-empty and contain only ASCII letters, digits, '-' or
            // '_'.
            if (path[cursorIndex] == '.')
            {
                int start = ++cursorIndex;
                while (cursorIndex < path.Length && path[cursorIndex] != '.' && path[cursorIndex] != '[')
                {
                    if (!char.IsAsciiLetterOrDigit(path[cursorIndex]) && path[cursorIndex] is not '-' and not '_') throw InvalidOutput();
                    cursorIndex++;
                }
                if (cursorIndex == start) throw InvalidOutput();
                steps.Add((path[start..cursorIndex], -1));
            }
            else if (path[cursorIndex++] == '[')
            {
                if (cursorIndex >= path.Length) throw InvalidOutput();
                // A quoted bracket scans to the first unescaped quote, requires ']', and decodes
                // the quoted part as a JSON string, so $["a.b"] yields the name a.b.
                if (path[cursorIndex] == '"')
                {
                    int start = cursorIndex++;
                    bool escaped = false;
                    while (cursorIndex < path.Length)
                    {
                        char ch = path[cursorIndex++];
                        if (escaped) escaped = false;
                        else if (ch == '\\') escaped = true;
                        else if (ch == '"') break;
                    }
                    if (cursorIndex >= path.Length || path[cursorIndex++] != ']') throw InvalidOutput();
                    string name = JsonSerializer.Deserialize<string>(path[start..(cursorIndex - 1)]) ?? throw InvalidOutput();
                    steps.Add((name, -1));
                }
                else
                {
                    // A numeric index allows digits only; TryParse fails on an empty or
                    // overflowing index, which throws.
                    int start = cursorIndex;
                    while (cursorIndex < path.Length && char.IsAsciiDigit(path[cursorIndex])) cursorIndex++;
                    if (cursorIndex >= path.Length || path[cursorIndex++] != ']' ||
                        !int.TryParse(path[start..(cursorIndex - 1)], out int index)) throw InvalidOutput();
                    steps.Add((null, index));
                }
            }
            else throw InvalidOutput();
        }
        // The second pass rebuilds the path for display while a cursor follows the same steps
        // through the configuration.
        StringBuilder display = new("$");
        JsonNode? cursor = configuration;
        bool insideNamedMap = false;
        int ordinal = 0;
        foreach ((string? name, int index) in steps)
        {
            bool last = ++ordinal == steps.Count;
            if (name is null)
            {
                display.Append('[').Append(index).Append(']');
                // The cursor becomes null when the node is not an array or the index is out of
                // range, so later steps show '?' ordinals.
                cursor = cursor is JsonArray array && index < array.Count ? array[index] : null;
                insideNamedMap = false;
                continue;
            }
            // keyIndex is the name's position in the object's property order, or -1 when the
            // cursor is missing or is not an object.
            string[] keys = cursor is JsonObject obj ? obj.Select(p => p.Key).ToArray() : [];
            int keyIndex = Array.IndexOf(keys, name);
            bool suppliedMapKey = insideNamedMap;
            // For example, $.settings.foo against {"settings":{"x":1,"foo":2}} renders
            // "$.settings" followed by "[<map key label>#2]", because "settings" is allowlisted
            // and also a named map.
            if (DisplayKeys.Contains(name) && !suppliedMapKey && !(unknown && last)) display.Append('.').Append(name);
            else display.Append('[').Append(L.T(suppliedMapKey ? Localization.L.Keys.ConfigAuditMapKey : unknown && last ? Localization.L.Keys.ConfigAuditUnknownFieldPath : Localization.L.Keys.ConfigAuditExactPath))
                .Append('#').Append(keyIndex < 0 ? "?" : (keyIndex + 1).ToString()).Append(']');
            cursor = cursor is JsonObject next && next.TryGetPropertyValue(name, out JsonNode? value) ? value : null;
            // Only the step directly after a named map is treated as a map key; a map key that
            // happens to be named like a map does not start another one.
            insideNamedMap = !suppliedMapKey && NamedMaps.Contains(name);
        }
        return display.ToString();
    }

    /// <summary>
    /// Property names that may appear verbatim in displayed paths; any other name is shown only as
    /// a placeholder and ordinal.
    /// </summary>
    private static readonly HashSet<string> DisplayKeys = new(StringComparer.Ordinal) { "AllowZH", "AllowAI", "HTML", "aiServices", "aiSettings", "AiDeepSeekModel", "AiIpapiUsageCode", "AiApiKey", "AiEndpoint", "AiGrokModel", "AiGeminiModel", "group", "name", "UFO", "preferredIP", "isOfficial", "hiddenIP", "officialIP", "highRisk", "filterFlag", "UFOSpeed", "UFORefreshTimeMinutes", "BetaMode", "IPLimit", "ProxyPort", "OverridePort", "OverrideCustomPort", "OverrideInsecureCheckBox", "OperatorIPs", "OperatorSpeed", "OperatorTimelimit", "UaSessions", "UaSessionId", "UaPasswordWindowMinutes", "UaResetIndex", "UaStats", "UaEvents", "UaIsDefault", "AllowTelemetryHeartbeat", "telemetryConsent", "retention", "settings", "resolved-ip", "fixed-ip", "temporary-VpnName", "VpnName", "routePolicies", "proxyServers", "routeSpec", "customUIDs", "UIDs", "routes", "processNames", "ipRanges", "trafficStats", "host", "observedIPs", "realmWildcard", "directHosts", "loopbackExempt", "manualDomains", "fronting", "sniHosts", "passkeyHosts", "clientHosts", "skipHosts", "deviceIpRanges", "profiles", "canonicalLabel", "webDir", "uaExpiryDir", "transportExpiryDir", "Telemetry", "Playground", "Overlay", "Overlay.strategies", "strategies", "SpeedTest", "chunks" };
    /// <summary>
    /// Names whose child keys are user-supplied map keys and are therefore always shown as
    /// placeholders.
    /// </summary>
    private static readonly HashSet<string> NamedMaps = new(StringComparer.Ordinal) { "settings", "fixed-ip", "VpnName", "manualDomains", "sniHosts", "profiles", "strategies" };

    /// <summary>
    /// Throws once the total length would exceed the given maximum, checked before each write.
    /// </summary>
    private sealed class LimitedMemoryStream(int maximum) : MemoryStream
    {
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            // The span is copied into a temporary array, which is zeroed after it is written.
            byte[] bytes = buffer.ToArray();
            try { base.Write(bytes, 0, bytes.Length); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        private void Check(int count) { if (Length + count > maximum) throw new InvalidDataException(Localization.L.Keys.ConfigAuditInputExceedsLimit); }
    }
}

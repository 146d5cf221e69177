/*
 * Turns the user's own profiles (those neither managed nor account-scoped) and a categorized
 * snapshot of client, rewrite and node-detection settings into a size-capped JSON archive, and
 * reads such archives back. Decode also accepts a library envelope that uses other key names.
 * Decode yields a validated Archive, which Merge combines with the local profile list and settings
 * into a Plan. Merge gives a conflicting import a new hash-derived id instead of overwriting the
 * local profile. ReadAsync and WriteAsync move the bytes through CheckedPath: reads are
 * time-limited, and writes go to a temporary file restricted to the current user and are then
 * moved into place.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>Native JSON是跨平台交换格式。</summary>
internal static class PortableProfileArchive
{
    /// <summary>
    /// 64 MiB, i.e. 67,108,864 bytes; checked on encoded output, on decoded input, on a file's
    /// declared length and running read total, and before writing.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Every stored timestamp (exportedAt, updatedAt) is fractional seconds after this instant;
    /// Date adds them back onto it.
    /// </summary>
    static readonly DateTimeOffset SwiftEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// camelCase applies to the whole-object settings and rewrite copies that backups embed;
    /// indenting applies to the final archive bytes.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    /// <summary>
    /// Whitelist of entry names per category: ValidateCategories rejects any other category or key,
    /// and LegacyCategories uses it to pick keys out of a flat settings object. "advanced" and
    /// "rewrite" name nested objects checked against the two tables below.
    /// </summary>
    static readonly Dictionary<string, string[]> CategoryKeys = new()
    {
        ["general"] = ["mode", "logLevel", "dnsEnabled", "dnsMode", "dnsNameservers", "testUrl", "flowTotal", "flowDownload", "flowUpload", "advanced"],
        ["profiles"] = ["customRules", "customProxyGroups", "configOverride", "advanced"],
        ["scripts"] = ["advanced"],
        ["rewrite"] = ["rewrite"],
        ["nodeDetection"] = ["script", "argument", "timeoutSeconds"]
    };
    /// <summary>
    /// Keys allowed inside a category's advanced object; a category with no entry here cannot pass
    /// validation while carrying an advanced object.
    /// </summary>
    static readonly Dictionary<string, string[]> AdvancedKeys = new()
    {
        ["general"] = ["dns", "geoAutoUpdate", "geoUpdateInterval", "geoUrls"],
        ["profiles"] = ["legacyChains", "chains", "connectionTimeout", "qualityCheckEnhanced", "tlsVerification", "connectionCheck"],
        ["scripts"] = ["templateContent", "templateIncludeDirect"]
    };
    /// <summary>
    /// Keys allowed in the nested rewrite.rewrite object, used for both validation and legacy
    /// conversion.
    /// </summary>
    static readonly string[] RewriteKeys = ["hostnames", "excludedHostnames", "rules", "maxBodyBytes", "scriptTimeoutMilliseconds"];

    /// <summary>
    /// Each exported profile becomes a ProfileNode entry, and the settings go under categories
    /// through ExportSettings, which rejects invalid local geo or node-detection settings before
    /// anything is written. A missing detection argument means default options.
    /// </summary>
    internal static byte[] Encode(IEnumerable<StoredProfile> profiles, ClientSettings settings, RewriteSettings rewrite, bool backup, NodeDetectionOptions? detection = null)
    {
        // Filtering here means ProfileNode's own managed/scope check cannot fire for profiles
        // passed through Encode.
        var portable = profiles.Where(p => !p.IsManaged && p.AccountScope is null).ToArray();
        // exportedAt is seconds since the epoch constant, e.g. an export made exactly one day
        // after it stores 86400.
        var root = new JsonObject { ["kind"] = backup ? "backup" : "export", ["version"] = 1, ["exportedAt"] = (DateTimeOffset.UtcNow - SwiftEpoch).TotalSeconds, ["profiles"] = new JsonArray([.. portable.Select(ProfileNode)]), ["categories"] = ExportSettings(settings, rewrite, portable, detection ?? new()) };
        // Backups also carry full settings and rewrite copies; when categories is present, Decode
        // takes settings from categories, not from these copies.
        if (backup) { root["settings"] = JsonSerializer.SerializeToNode(settings, JsonOptions); root["rewrite"] = JsonSerializer.SerializeToNode(rewrite, JsonOptions); }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(root, JsonOptions);
        // The size check runs after serialization, so an oversized archive is fully built before
        // it is rejected.
        return bytes.Length > MaximumBytes ? throw new InvalidDataException("Notice.ProfileTooLarge") : bytes;
    }

    /// <summary>
    /// The import side of <see cref="Encode"/>: an export or backup archive, or the library envelope
    /// FolderSyncArchive writes (format, exported_at, settings.categories, its profiles' wire keys), is
    /// read back, checked (size, duplicate keys, kind, version, categories, chains) and handed to
    /// <see cref="Merge"/>.
    /// </summary>
    internal static Archive Decode(byte[] data)
    {
        // Rejecting by length first means oversized input is never parsed.
        if (data.Length > MaximumBytes) throw new InvalidDataException("Notice.ProfileTooLarge");
        JsonObject root;
        try
        {
            // The read-only JsonDocument pass walks every object and rejects repeated property
            // names with their own notice before the mutable tree is built; malformed JSON in
            // either parse becomes InvalidProfileBackup.
            using (var document = JsonDocument.Parse(data)) CheckUnique(document.RootElement);
            // Valid JSON whose root is not an object, such as an array or a number, is rejected
            // too.
            root = JsonNode.Parse(data) as JsonObject ?? throw new InvalidDataException("Notice.InvalidProfileBackup");
        }
        catch (JsonException) { throw new InvalidDataException("Notice.InvalidProfileBackup"); }
        try
        {
            // Key picks the envelope name when the library marker is present, e.g. Key("content",
            // "config_yaml") reads config_yaml from a library file and content otherwise.
            var library = String(root, "format") == "DordatorWindowsProfileLibrary";
            string Key(string archive, string envelope) => library ? envelope : archive;
            // Library envelopes are treated as exports, so Merge refuses them for a replace.
            var kind = library ? "export" : String(root, "kind");
            // Version must be exactly 1; a missing version falls back to 0 and fails, and a
            // non-integer makes GetValue throw, which the catch below maps to the generic notice.
            if (kind is not ("backup" or "export") || Integer(root, "version", 0) != 1) throw new InvalidDataException("Notice.InvalidProfileBackup");
            // The value is discarded; the call only requires a present, finite export timestamp.
            Date(root, Key("exportedAt", "exported_at"));
            var warnings = new List<string>();
            // An archive without categories carries its settings flat, as older exports did; the
            // library envelope carries them under settings.categories.
            var categories = root["categories"] is { } value
                ? value as JsonObject ?? throw new InvalidDataException("Notice.InvalidProfileBackup")
                : root["settings"] is JsonObject flat ? library ? flat["categories"] as JsonObject ?? throw new InvalidDataException("Notice.InvalidProfileBackup")
                : LegacyCategories(flat) : new JsonObject();
            // Categories are validated before any profile is read, so a bad setting fails the
            // import even when every profile is fine; warnings gathered here end up in
            // Archive.Warnings.
            ValidateCategories(categories, warnings);
            var profiles = new List<StoredProfile>();
            // A missing or non-array profiles entry is rejected, while an empty array is accepted
            // and yields no profiles.
            foreach (var item in root["profiles"] as JsonArray ?? throw new InvalidDataException("Notice.InvalidProfileBackup"))
            {
                var node = item as JsonObject ?? throw new InvalidDataException("Notice.InvalidProfileBackup");
                // Any Guid text form is accepted and stored in 32-digit "N" form; Encode writes
                // uppercase hyphenated, so a round trip keeps the value but changes the spelling.
                if (!Guid.TryParse(String(node, Key("id", "dordator_record_uuid")), out var id)) throw new InvalidDataException("Notice.InvalidProfileId");
                var name = String(node, "name");
                if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Notice.InvalidProfileBackup");
                // The content must parse as a profile, as it did when it was exported.
                var content = String(node, Key("content", "config_yaml"));
                // Normalize's result is discarded; the stored content is the text exactly as read.
                ProfilePreparation.Normalize(content);
                // A missing source URL becomes null and is passed on through the null-forgiving
                // operator.
                var sourceUrl = node[Key("sourceUrl", "url")]?.GetValue<string>();
                // Imported profiles are built as not managed and with no account scope; a missing
                // or non-finite updatedAt rejects the archive.
                profiles.Add(new StoredProfile(id.ToString("N"), name, content, sourceUrl!, false, null!, Date(node, Key("updatedAt", "modified_at_swift")))
                {
                    // Transform and download options come from the wire keys that
                    // ProfileOptionsCodec.WriteWire filled on export.
                    ProfileTransform = ProfileOptionsCodec.ReadTransform(node[LifecycleBoundary.L102]),
                    SubscriptionDownload = ProfileOptionsCodec.ReadDownload(node[LifecycleBoundary.L104])
                });
            }
            // Two entries for one profile id would make the merge ambiguous.
            if (profiles.Select(p => p.Id).Distinct().Count() != profiles.Count) throw new InvalidDataException("Notice.DuplicateProfileId");
            // Chains are attached only after the duplicate-id check; ExcludedManaged is passed as
            // zero and warnings are de-duplicated.
            return new([.. AttachChains(profiles, categories)], categories, kind == "backup", 0, [.. warnings.Distinct()]);
        }
        catch (Exception error) when (error is InvalidOperationException or FormatException or JsonException)
        {
            // Type mismatches from GetValue and format errors become the generic notice with the
            // cause kept as inner exception; InvalidDataException from the checks above is not in
            // the filter and passes through unchanged.
            throw new InvalidDataException("Notice.InvalidProfileBackup", error);
        }
    }

    /// <summary>
    /// Repeats the managed/scope check, requires a Guid id and content that passes Normalize, yet
    /// writes the unnormalized text. The id is written uppercase with hyphens, and UpdatedAt as
    /// seconds since the epoch constant. Chains are not stored here; ExportSettings puts them under
    /// profiles.advanced.chains.
    /// </summary>
    static JsonObject ProfileNode(StoredProfile profile)
    {
        if (profile.IsManaged || profile.AccountScope is not null) throw new InvalidDataException("Notice.UnsafeProfile");
        if (!Guid.TryParse(profile.Id, out var id)) throw new InvalidDataException("Notice.InvalidProfileId");
        var content = ProfileFileResources.Content(profile);
        ProfilePreparation.Normalize(content);
        var node = new JsonObject { ["id"] = id.ToString().ToUpperInvariant(), ["name"] = profile.Name, ["content"] = content, ["sourceUrl"] = profile.SourceUrl, ["updatedAt"] = (profile.UpdatedAt - SwiftEpoch).TotalSeconds };
        // Adds the transform and download keys that Decode reads back through ProfileOptionsCodec.
        ProfileOptionsCodec.WriteWire(node, profile);
        return node;
    }

    /// <summary>
    /// Decode's result: Profiles already carry their chains, and Categories is the validated JSON
    /// that Merge applies.
    /// </summary>
    internal sealed record Archive(StoredProfile[] Profiles, JsonObject Categories, bool IsBackup, int ExcludedManaged, string[] Warnings);
    /// <summary>
    /// Merge's proposed state: Added counts every inserted profile including renamed conflicts,
    /// Conflicts counts only the renamed ones, and Names lists every archive profile, including
    /// ones skipped as identical.
    /// </summary>
    internal sealed record Plan(List<StoredProfile> Profiles, ClientSettings Settings, RewriteSettings Rewrite, string SelectedId, int Added, int Conflicts, int ExcludedManaged, string[] Names, string[] Warnings) { internal NodeDetectionOptions NodeDetectionOptions { get; init; } = new(); }

    /// <summary>
    /// Builds the merged state without touching storage. Archive profiles are added, skipped as
    /// identical, or added under a conflict id. Settings, rewrite and node detection from the
    /// categories are then layered over the local values and checked together.
    /// </summary>
    internal static Plan Merge(Archive archive, IReadOnlyList<StoredProfile> local, string selectedId, ClientSettings settings, RewriteSettings rewrite, bool replace, NodeDetectionOptions? detection = null)
    {
        // Only a backup may replace the local library; an export or library envelope can only be
        // added alongside it.
        if (replace && !archive.IsBackup) throw new InvalidDataException("Notice.ImportBackupRequired");
        // A replace keeps managed and account-scoped local profiles and drops the rest; otherwise
        // every local profile is kept.
        var profiles = replace ? local.Where(p => p.IsManaged || p.AccountScope is not null).ToList() : [.. local];
        int added = 0, conflicts = 0;
        foreach (var profile in archive.Profiles)
        {
            // Matching is by exact id string, and decoded ids are already in "N" form.
            var conflict = profiles.FirstOrDefault(p => p.Id == profile.Id);
            if (conflict is null) { profiles.Add(profile); added++; continue; }
            // Same id and same fingerprint on a portable local profile: nothing is added, and the
            // local copy only takes the newer UpdatedAt when the import's is later.
            if (!conflict.IsManaged && conflict.AccountScope is null && Equivalent(conflict, profile)) { if (profile.UpdatedAt > conflict.UpdatedAt) profiles[profiles.IndexOf(conflict)] = conflict with { UpdatedAt = profile.UpdatedAt }; continue; }
            // A differing profile gets a new id and a name suffix. A profile named Work becomes
            // "Work (" followed by the first eight hex digits of its fingerprint and ")".
            var digest = Fingerprint(profile); int salt = 0;
            while (true)
            {
                // Ids are deterministic, so re-importing the same conflicting archive finds the
                // earlier renamed copy. A taken id that does not hold an equivalent copy moves on
                // to the next salt.
                var id = ConflictId(profile.Id, digest, salt++);
                var candidate = profile with { Id = id, Name = profile.Name + " (" + digest[..8] + ")" };
                var existing = profiles.FirstOrDefault(p => p.Id == id);
                // A free id means a new renamed copy, counted both as added and as a conflict.
                if (existing is null) { profiles.Add(candidate); added++; conflicts++; break; }
                if (existing.IsManaged || existing.AccountScope is not null || !Equivalent(existing, candidate)) continue;
                // An equivalent portable copy already holds this id, so nothing is added.
                break;
            }
        }
        // Keys absent from the categories keep the local values.
        var settingsValue = ApplySettings(archive.Categories, settings);
        var rewriteValue = ApplyRewrite(archive.Categories, rewrite);
        // The throwaway object is discarded; the call runs ApplyDns against the merged settings,
        // so any exception it raises aborts the merge before a plan exists.
        ConfigurationEditing.ApplyDns(new JsonObject(), settingsValue, false);
        // The generated config is discarded; the call serves only so that its exceptions stop the
        // merge.
        rewriteValue.GenerateConfig();
        if (settingsValue.Mode is not ("rule" or "global" or "direct")) throw new InvalidDataException("Notice.InvalidImportedSetting");
        // Enabled is never read from the archive, so this pairs the local rewrite switch with the
        // imported mode.
        if (rewriteValue.Enabled && settingsValue.Mode != "rule") throw new InvalidDataException("Notice.RewriteRequiresRuleMode");
        var warnings = new List<string>();
        // Every portable profile in the result, local ones included, is checked against the merged
        // settings, and its warnings are collected.
        foreach (var profile in profiles.Where(p => !p.IsManaged && p.AccountScope is null)) warnings.AddRange(ProfilePreparation.ValidateForSave(profile, settingsValue).Warnings);
        // The selection survives only if its profile is still present; a replace that drops it
        // yields an empty id.
        var selected = profiles.Any(p => p.Id == selectedId) ? selectedId : string.Empty;
        return new(profiles, settingsValue, rewriteValue, selected, added, conflicts, archive.ExcludedManaged, [.. archive.Profiles.Select(p => p.Name)], [.. archive.Warnings.Concat(warnings).Distinct()]) { NodeDetectionOptions = ApplyNodeDetection(archive.Categories, detection ?? new()) };
    }

    /// <summary>
    /// Equivalence ignores id and UpdatedAt, since neither enters the fingerprint.
    /// </summary>
    static bool Equivalent(StoredProfile a, StoredProfile b) => Fingerprint(a) == Fingerprint(b);
    /// <summary>
    /// Lowercase hex SHA-256 of a JSON object holding name, normalized content, source URL and
    /// chains with Status blanked. Transform and download enter the hash only when one of them is
    /// set.
    /// </summary>
    static string Fingerprint(StoredProfile profile)
    {
        var content = ProfilePreparation.Normalize(ProfileFileResources.Content(profile));
        var stable = profile.ProfileTransform is null && profile.SubscriptionDownload is null
            ? (object)new { profile.Name, content, profile.SourceUrl, chains = profile.Chains.Select(c => c with { Status = "" }) }
            : new { profile.Name, content, profile.SourceUrl, chains = profile.Chains.Select(c => c with { Status = "" }), profile.ProfileTransform, profile.SubscriptionDownload };
        return Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stable)));
    }
    /// <summary>
    /// The first 16 bytes of a SHA-256 over a text built from id, digest and salt, read as a Guid
    /// in "N" form; the same inputs always give the same id.
    /// </summary>
    static string ConflictId(string id, string digest, int salt)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"dordator-profile-conflict:{id}:{digest}:{salt}"));
        return new Guid(bytes.AsSpan(0, 16)).ToString("N");
    }

    /// <summary>
    /// The path must name an existing file, and the whole read is cut off after 20 seconds or by
    /// the caller's token. Both the declared length and the running total are capped, in case the
    /// file grows while it is being read.
    /// </summary>
    internal static async Task<byte[]> ReadAsync(string path, CancellationToken ct)
    {
        path = CheckedPath(path, true);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct); lifetime.CancelAfter(TimeSpan.FromSeconds(20));
        // FileShare.Read lets others read the file but not write it while it is open.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (stream.Length > MaximumBytes) throw new InvalidDataException("Notice.ProfileTooLarge");
        using var output = new MemoryStream();
        var buffer = new byte[8192]; int bytesRead;
        while ((bytesRead = await stream.ReadAsync(buffer, lifetime.Token)) > 0) { if (output.Length + bytesRead > MaximumBytes) throw new InvalidDataException("Notice.ProfileTooLarge"); await output.WriteAsync(buffer.AsMemory(0, bytesRead), lifetime.Token); }
        return output.ToArray();
    }

    /// <summary>
    /// Writes to a temporary file in the target's directory, then moves it over the target. The
    /// finally block deletes the temporary file whenever the move did not happen, whether from
    /// failure, cancellation or a throwing validateCommit.
    /// </summary>
    internal static async Task WriteAsync(string path, byte[] bytes, CancellationToken ct, Action? validateCommit = null)
    {
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Notice.ProfileTooLarge");
        path = CheckedPath(path, false);
        // The same directory keeps the final move on one volume.
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, ".dordator-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails instead of reusing a file that already has this name.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous))
            {
                var user = WindowsIdentity.GetCurrent().User ?? throw new UnauthorizedAccessException("Profile.OwnerIdentityUnavailable");
                // Inheritance is switched off with inherited rules dropped, leaving full control
                // for the current user as the only rule.
                var access = new FileSecurity(); access.SetAccessRuleProtection(true, false); access.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow)); new FileInfo(temporary).SetAccessControl(access);
                await stream.WriteAsync(bytes, ct); await stream.FlushAsync(ct);
            }
            // Cancellation is checked and the path re-validated just before the move, so a
            // directory or reparse point that appeared during the write is caught; validateCommit
            // can veto the commit by throwing.
            ct.ThrowIfCancellationRequested(); CheckedPath(path, false); validateCommit?.Invoke(); File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Requires a fully qualified path without the \\?\ or \\.\ prefixes and returns its normalized
    /// full form. A colon at index 3 or later rejects it, so C:\a.json passes but C:\a.json:s does
    /// not. Every existing ancestor up to the root must not be a reparse point.
    /// </summary>
    internal static string CheckedPath(string path, bool mustExist)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)) throw new InvalidDataException("Notice.InvalidProfilePath");
        var full = Path.GetFullPath(path);
        if (full.IndexOf(':', 3) >= 0) throw new InvalidDataException("Notice.AlternateStreamUnsupported");
        // A path naming an existing directory is rejected either way; mustExist additionally
        // requires an existing file.
        if (Directory.Exists(full) || (mustExist && !File.Exists(full))) throw new InvalidDataException("Notice.InvalidProfilePath");
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Notice.ReparsePointUnsupported");
        return full;
    }
    /// <summary>
    /// Missing or null keys give the fallback; a value of another type makes GetValue throw, which
    /// Decode maps to the generic notice.
    /// </summary>
    static string String(JsonObject value, string key, string fallback = "") => value[key]?.GetValue<string>() ?? fallback;
    static bool Boolean(JsonObject value, string key, bool fallback) => value[key]?.GetValue<bool>() ?? fallback;
    /// <summary>
    /// Unlike the other readers it has no fallback: a missing or null key rejects the archive.
    /// </summary>
    static double Number(JsonObject value, string key) => value[key]?.GetValue<double>() ?? throw new InvalidDataException("Notice.InvalidProfileBackup");
    static int Integer(JsonObject value, string key, int fallback) => value[key]?.GetValue<int>() ?? fallback;
    /// <summary>
    /// E.g. 86400 gives 2001-01-02 UTC; NaN or infinity is rejected.
    /// </summary>
    static DateTimeOffset Date(JsonObject value, string key) { var seconds = Number(value, key); return double.IsFinite(seconds) ? SwiftEpoch.AddSeconds(seconds) : throw new InvalidDataException("Notice.InvalidProfileTimestamp"); }
    /// <summary>
    /// An exit node, when present, wins over the exit provider, which is then not written; Status
    /// is not exported. AttachChains reads this same shape.
    /// </summary>
    static JsonNode ExportChain(ProfileChainItem chain)
    {
        var result = new JsonObject { ["entryName"] = chain.EntryName, ["exitName"] = chain.ExitName, ["isEnabled"] = chain.IsEnabled };
        if (chain.EntryProvider is not null) result["entryProvider"] = chain.EntryProvider;
        if (chain.ExitNodeJson.Length != 0) result["exitNode"] = ConfigurationEditing.ParseNode(chain.ExitNodeJson);
        else if (chain.ExitProvider is not null) result["exitProvider"] = chain.ExitProvider;
        return result;
    }
    /// <summary>
    /// Recursive and case-sensitive, so "a" and "A" may sit side by side, while a repeat at any
    /// depth or inside any array element is rejected.
    /// </summary>
    static void CheckUnique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("Notice.DuplicateProfileKey"); CheckUnique(property.Value); }
        } else if (value.ValueKind == JsonValueKind.Array) foreach (var child in value.EnumerateArray()) CheckUnique(child);
    }

    /// <summary>
    /// Validates node detection, geo URLs (null is rejected) and interval first, so an export fails
    /// on invalid local settings. Chains go under profiles.advanced.chains, keyed by uppercase
    /// hyphenated id; profiles with no chains are left out.
    /// </summary>
    static JsonObject ExportSettings(ClientSettings settings, RewriteSettings rewrite, IEnumerable<StoredProfile> profiles, NodeDetectionOptions detection)
    {
        ClientController.ValidateNodeDetectionOptions(detection);
        GeoResourceSources.Parse(settings.GeoUrls ?? throw new InvalidDataException("Notice.InvalidGeoSources"));
        GeoResourceSources.ValidateInterval(settings.GeoUpdateInterval);
        var chains = new JsonObject();
        // Each value is a string holding a JSON array, not a nested array; AttachChains parses it
        // back.
        foreach (var profile in profiles.Where(p => p.Chains.Count > 0)) chains[Guid.Parse(profile.Id).ToString().ToUpperInvariant()] = new JsonArray([.. profile.Chains.Select(ExportChain)]).ToJsonString();
        return new JsonObject { ["nodeDetection"] = new JsonObject { ["script"] = detection.Script, ["argument"] = detection.Argument, ["timeoutSeconds"] = detection.TimeoutSeconds }, ["general"] = new JsonObject { ["mode"] = settings.Mode, ["logLevel"] = settings.LogLevel, ["dnsEnabled"] = settings.DnsEnabled, ["dnsMode"] = settings.DnsMode, ["dnsNameservers"] = settings.DnsNameservers, ["testUrl"] = LatencySettingsValidation.TestUrl(settings.TestUrl), ["advanced"] = new JsonObject { ["dns"] = settings.Dns, ["geoUrls"] = settings.GeoUrls, ["geoAutoUpdate"] = settings.GeoAutoUpdate, ["geoUpdateInterval"] = settings.GeoUpdateInterval } }, ["profiles"] = new JsonObject { ["customRules"] = settings.CustomRules, ["customProxyGroups"] = settings.CustomProxyGroups, ["configOverride"] = settings.ConfigOverride, ["advanced"] = new JsonObject { ["chains"] = chains } }, ["scripts"] = new JsonObject { ["advanced"] = new JsonObject { ["templateContent"] = settings.TemplateContent, ["templateIncludeDirect"] = settings.TemplateIncludeDirect } }, ["rewrite"] = new JsonObject { ["rewrite"] = new JsonObject { ["hostnames"] = rewrite.Hostnames, ["excludedHostnames"] = rewrite.ExcludedHostnames, ["rules"] = rewrite.RulesJson, ["maxBodyBytes"] = rewrite.MaxBodyBytes, ["scriptTimeoutMilliseconds"] = rewrite.ScriptTimeoutMilliseconds } } };
    }

    /// <summary>
    /// Converts a flat settings object into the category shape. Each category picks its own
    /// top-level keys from CategoryKeys, and the one flat advanced object is split between
    /// categories by AdvancedKeys. nodeDetection is skipped, and every other category gets an entry
    /// even when empty.
    /// </summary>
    static JsonObject LegacyCategories(JsonObject settings)
    {
        var result = new JsonObject();
        foreach (var (category, keys) in CategoryKeys)
        {
            if (category == "nodeDetection") continue;
            var value = new JsonObject();
            foreach (var key in keys.Where(k => k != "advanced" && k != "rewrite"))
                if (settings[key] is { } item) value[key] = item.DeepClone();
            if (settings["advanced"] is JsonObject rawAdvanced && AdvancedKeys.TryGetValue(category, out var allowed))
            {
                var advanced = new JsonObject();
                foreach (var key in allowed)
                {
                    if (rawAdvanced[key] is { } item) advanced[key] = item.DeepClone();
                    else if (key is "geoAutoUpdate" or "geoUpdateInterval" && rawAdvanced.ContainsKey(key)) advanced[key] = null;
                }
                value["advanced"] = advanced;
            }
            // The nested rewrite object is copied only into the rewrite category, filtered by
            // RewriteKeys.
            if (category == "rewrite" && settings["rewrite"] is JsonObject rawRewrite)
            {
                var rewrite = new JsonObject();
                foreach (var key in RewriteKeys)
                    if (rawRewrite[key] is { } item) rewrite[key] = item.DeepClone();
                value["rewrite"] = rewrite;
            }
            result[category] = value;
        }
        return result;
    }
    /// <summary>
    /// Checks each category against the whitelists, then type-checks values by reading them and
    /// discarding the result; a wrong type throws from GetValue, which Decode maps to the generic
    /// notice.
    /// </summary>
    static void ValidateCategories(JsonObject categories, List<string> warnings)
    {
        foreach (var item in categories)
        {
            if (!CategoryKeys.TryGetValue(item.Key, out var keys) || item.Value is not JsonObject entries || entries.Any(p => !keys.Contains(p.Key)))
                throw new InvalidDataException("Notice.InvalidProfileExportCategory");
            if (entries["advanced"] is { } advancedValue && (advancedValue is not JsonObject advanced || !AdvancedKeys.TryGetValue(item.Key, out var allowed) || advanced.Any(p => !allowed.Contains(p.Key)))) throw new InvalidDataException("Notice.InvalidProfileCategory");
            if (entries["rewrite"] is { } rewrite && (rewrite is not JsonObject rewriteValue || rewriteValue.Any(p => !RewriteKeys.Contains(p.Key)))) throw new InvalidDataException("Notice.InvalidRewriteCategory");
            // Node-detection values are checked by applying them over default options.
            if (item.Key == "nodeDetection") ApplyNodeDetection(categories, new());
            if (item.Key == "general" && entries["advanced"] is JsonObject validAdvanced && validAdvanced.ContainsKey("geoUrls")) ReadGeoUrls(validAdvanced);
            if (item.Key == "general" && entries["advanced"] is JsonObject advancedForAuto && advancedForAuto.ContainsKey("geoAutoUpdate")) ReadGeoAuto(advancedForAuto);
            if (item.Key == "general" && entries["advanced"] is JsonObject advancedForInterval && advancedForInterval.ContainsKey("geoUpdateInterval")) ReadGeoInterval(advancedForInterval);
            // Checked in any category carrying logLevel, though only general admits that key.
            if (entries.ContainsKey("logLevel")) ReadLogLevel(entries, "info");
            if (item.Key == "general" && entries["testUrl"] is { } testUrl) LatencySettingsValidation.TestUrl(testUrl.GetValue<string>());
            // Flow values must read as integers that fit a long.
            foreach (var key in new[] { "flowTotal", "flowDownload", "flowUpload" }) if (entries[key] is { } number) number.GetValue<long>();
            if (entries["advanced"] is JsonObject flags) foreach (var key in new[] { "connectionTimeout", "qualityCheckEnhanced" }) if (flags[key] is { } flag) flag.GetValue<bool>();
            if (entries["advanced"] is JsonObject tlsCategory && tlsCategory["tlsVerification"] is { } tls) tls.GetValue<string>();
            if (entries["advanced"] is JsonObject checks && checks["connectionCheck"] is { } check) check.GetValue<string>();
            if (entries["advanced"] is JsonObject { } advancedValue2 && advancedValue2.Any(p => p.Key.StartsWith("dordator", StringComparison.Ordinal))) warnings.Add("Notice.ProfileExportExcludesLocalKeys");
        }
    }
    /// <summary>
    /// A missing category returns local unchanged. Script and argument fall back to local values;
    /// timeoutSeconds keeps the local value when missing but rejects an explicit null. The result
    /// passes through ValidateNodeDetectionOptions.
    /// </summary>
    static NodeDetectionOptions ApplyNodeDetection(JsonObject categories, NodeDetectionOptions local) => categories["nodeDetection"] is not JsonObject v ? local : ClientController.ValidateNodeDetectionOptions(new() { Script = String(v, "script", local.Script), Argument = String(v, "argument", local.Argument), TimeoutSeconds = v.TryGetPropertyValue("timeoutSeconds", out var timeout) ? timeout?.GetValue<double>() ?? throw new InvalidDataException("Notice.InvalidNodeDetection") : local.TimeoutSeconds });
    /// <summary>
    /// Overlays the categories on local settings; a missing category or advanced object acts as
    /// empty, so every field keeps its local value. Geo keys use ContainsKey, so an explicit null
    /// sets auto-update or interval to null, and a null geoUrls is rejected.
    /// </summary>
    static ClientSettings ApplySettings(JsonObject categories, ClientSettings local)
    {
        var general = categories["general"] as JsonObject ?? [];
        var profiles = categories["profiles"] as JsonObject ?? [];
        var advanced = general["advanced"] as JsonObject ?? [];
        var script = (categories["scripts"] as JsonObject)?["advanced"] as JsonObject ?? [];
        var result = local with
        {
            Mode = String(general, "mode", local.Mode), LogLevel = ReadLogLevel(general, local.LogLevel), DnsEnabled = Boolean(general, "dnsEnabled", local.DnsEnabled), DnsMode = String(general, "dnsMode", local.DnsMode), DnsNameservers = String(general, "dnsNameservers", local.DnsNameservers),
            TestUrl = general["testUrl"] is { } testUrl ? LatencySettingsValidation.TestUrl(testUrl.GetValue<string>()) : local.TestUrl, Dns = String(advanced, "dns", local.Dns), GeoUrls = advanced.ContainsKey("geoUrls") ? ReadGeoUrls(advanced) : local.GeoUrls, GeoAutoUpdate = advanced.ContainsKey("geoAutoUpdate") ? ReadGeoAuto(advanced) : local.GeoAutoUpdate, GeoUpdateInterval = advanced.ContainsKey("geoUpdateInterval") ? ReadGeoInterval(advanced) : local.GeoUpdateInterval,
            CustomRules = String(profiles, "customRules", local.CustomRules), CustomProxyGroups = String(profiles, "customProxyGroups", local.CustomProxyGroups), ConfigOverride = String(profiles, "configOverride", local.ConfigOverride), TemplateContent = String(script, "templateContent", local.TemplateContent), TemplateIncludeDirect = Boolean(script, "templateIncludeDirect", local.TemplateIncludeDirect)
        };
        return result;
    }
    static string ReadLogLevel(JsonObject general, string fallback)
    {
        var value = String(general, "logLevel", fallback);
        // A missing key falls back to the given level, and that fallback is validated as well.
        return CoreLogPrivacy.IsValidLevel(value) ? value : throw new InvalidDataException("Notice.InvalidLogLevel");
    }
    static bool? ReadGeoAuto(JsonObject advanced)
    {
        if (advanced["geoAutoUpdate"] is null) return null;
        // Missing or null gives null; any non-boolean value is rejected.
        return advanced["geoAutoUpdate"] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : throw new InvalidDataException("Notice.InvalidGeoAutoUpdate");
    }
    static int? ReadGeoInterval(JsonObject advanced)
    {
        if (advanced["geoUpdateInterval"] is null) return null;
        // The interval must be an integer and pass ValidateInterval; null gives null.
        if (advanced["geoUpdateInterval"] is not JsonValue value || !value.TryGetValue<int>(out var result)) throw new InvalidDataException("Notice.InvalidGeoInterval");
        GeoResourceSources.ValidateInterval(result);
        return result;
    }
    static string ReadGeoUrls(JsonObject advanced)
    {
        var value = advanced["geoUrls"] as JsonValue;
        // Geo URLs can't be cleared: a present but null or non-string value is rejected.
        if (value is null || !value.TryGetValue<string>(out var result) || result is null) throw new InvalidDataException("Notice.GeoUrlsRequired");
        GeoResourceSources.Parse(result);
        return result;
    }
    static RewriteSettings ApplyRewrite(JsonObject categories, RewriteSettings local)
    {
        var value = (categories["rewrite"] as JsonObject)?["rewrite"] as JsonObject ?? [];
        // Rules pass through ImportRulesJson whether they came from the archive or from local; the
        // two integer limits fall back to local values when missing.
        return local with { Hostnames = String(value, "hostnames", local.Hostnames), ExcludedHostnames = String(value, "excludedHostnames", local.ExcludedHostnames), RulesJson = RewriteSettings.ImportRulesJson(String(value, "rules", local.RulesJson)), MaxBodyBytes = Integer(value, "maxBodyBytes", local.MaxBodyBytes), ScriptTimeoutMilliseconds = Integer(value, "scriptTimeoutMilliseconds", local.ScriptTimeoutMilliseconds) };
    }
    /// <summary>
    /// Chain strings are keyed by Guid in any spelling, normalized to "N"; two spellings of one
    /// Guid reject the archive. A legacyChains string applies to every profile without its own
    /// entry. Each chain list is finally applied to its profile's parsed content, and that result
    /// is discarded.
    /// </summary>
    static List<StoredProfile> AttachChains(List<StoredProfile> profiles, JsonObject categories)
    {
        var advanced = (categories["profiles"] as JsonObject)?["advanced"] as JsonObject ?? [];
        var chains = advanced["chains"] as JsonObject;
        var keyed = new Dictionary<string, string>(StringComparer.Ordinal);
        if (chains is not null) foreach (var item in chains) if (!Guid.TryParse(item.Key, out var id) || !keyed.TryAdd(id.ToString("N"), item.Value.GetValue<string>())) throw new InvalidDataException("Notice.InvalidChainKey");
        var fallback = String(advanced, "legacyChains", "");
        return [.. profiles.Select(profile =>
        {
            // An empty or blank string leaves the profile without chains.
            var json = keyed.GetValueOrDefault(profile.Id, fallback);
            if (string.IsNullOrWhiteSpace(json)) return profile;
            var chains = JsonNode.Parse(json) as JsonArray ?? throw new InvalidDataException("Notice.InvalidImportedChains");
            var values = chains.Select(item =>
            {
                var chain = item as JsonObject ?? throw new InvalidDataException("Notice.InvalidImportedChains");
                // A missing isEnabled counts as enabled.
                var entry = String(chain, "entryName"); var exit = String(chain, "exitName"); var enabled = Boolean(chain, "isEnabled", true);
                var entryProvider = chain["entryProvider"]?.GetValue<string>(); var exitProvider = chain["exitProvider"]?.GetValue<string>();
                if (entryProvider is not null && string.IsNullOrWhiteSpace(entryProvider)) throw new InvalidDataException("Notice.InvalidProviderName");
                // An exit-node object without an exit provider makes a node-based chain; here
                // entry and exit names may be blank.
                if (chain["exitNode"] is JsonObject exitNode && exitProvider is null) return new ProfileChainItem(entry, exit, enabled, exitNode.ToJsonString()) { EntryProvider = entryProvider };
                // Otherwise the chain must have no exit node and non-blank entry and exit names,
                // and any given exit provider must be non-blank.
                if (chain["exitNode"] is not null || string.IsNullOrWhiteSpace(entry) || string.IsNullOrWhiteSpace(exit) || exitProvider is not null && string.IsNullOrWhiteSpace(exitProvider)) throw new InvalidDataException("Notice.InvalidImportedProfileChain");
                return new ProfileChainItem(entry, exit, enabled, "") { EntryProvider = entryProvider, ExitProvider = exitProvider };
            }).ToArray();
            // Chains that cannot be applied to the profile's own content fail the import here.
            ConfigurationEditing.ApplyChains(ProfilePreparation.ParseImport(profile.Content), values, false);
            return profile with { Chains = values };
        })];
    }
}

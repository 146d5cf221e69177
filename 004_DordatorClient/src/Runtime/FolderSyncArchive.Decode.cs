namespace Dordator.Client.Runtime;

internal static partial class FolderSyncArchive
{
    // File names of the sync folder: a device's full snapshot and its compact (version 3) copy,
    // the temporary and backup files of a replace, and the per-user device id file.
    internal const string Extension = Suffix;
    internal const string CompactExtension = LegacySuffix;
    internal const string TemporaryPrefix = ".dordator-sync-";
    internal const string TemporaryExtension = ".tmp";
    internal const string BackupPrefix = ".dordator-sync-backup-";
    internal const string BackupExtension = ".bak";
    internal const string InstallFile = "dordator-device.id";

    /// <summary>The reading side of <see cref="Encode"/>: a snapshot file is checked and read back.</summary>
    internal static Snapshot Decode(byte[] utf8)
    {
        if (utf8.Length > 64 * 1024 * 1024) throw new InvalidDataException("Folder snapshot is too large");
        System.Text.Json.Nodes.JsonObject root;
        try
        {
            using (var document = System.Text.Json.JsonDocument.Parse(utf8)) Unique(document.RootElement);
            root = System.Text.Json.Nodes.JsonNode.Parse(utf8) as System.Text.Json.Nodes.JsonObject
                ?? throw new InvalidDataException("Folder snapshot is not an object");
        }
        catch (System.Text.Json.JsonException error) { throw new InvalidDataException("Folder snapshot is not JSON", error); }
        try
        {
            RequireKeys(root, ["format", "version", "device_id", "saved_at", "profiles", "conflicts", "legacy_sha256", "deletions", "settings"]);
            var version = (root["version"] ?? throw new InvalidDataException("Folder snapshot version is missing")).GetValue<int>();
            // Only version 3 carries the format marker, and it must carry it.
            if (version is not (2 or 3) || (version == 3) != root.ContainsKey("format")
                || version == 3 && Text(root, "format") != "swift-v2+belvevik-windows-v3")
                throw new InvalidDataException("Folder snapshot version is unsupported");
            var legacy = root["legacy_sha256"] is null ? null : Text(root, "legacy_sha256");
            if (legacy != null && !IsHash(legacy)) throw new InvalidDataException("Folder snapshot hash is invalid");
            var profiles = Items(root, "profiles").Select(ReadProfile).ToArray();
            if (profiles.Select(p => p.Value.Id).Distinct(StringComparer.Ordinal).Count() != profiles.Length)
                throw new InvalidDataException("Folder snapshot repeats a profile");
            var deletions = Items(root, "deletions").Select(d =>
            {
                RequireKeys(d, ["origin_id", "fingerprint", "profile_observed_at", "deleted_at", "deleted_by_device_id"]);
                var fingerprint = Text(d, "fingerprint");
                if (!IsHash(fingerprint)) throw new InvalidDataException("Folder deletion fingerprint is invalid");
                return new Deletion(Id(Text(d, "origin_id")), fingerprint, Date(d, "profile_observed_at"), Date(d, "deleted_at"), Id(Text(d, "deleted_by_device_id")));
            }).ToArray();
            var settings = Items(root, "settings").Select(r =>
            {
                RequireKeys(r, ["category", "values", "modified_at", "origin_device_id"]);
                var values = r["values"] as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException("Folder setting values are not an object");
                return new Revision(Text(r, "category"), (System.Text.Json.Nodes.JsonObject)values.DeepClone(), Date(r, "modified_at"), Id(Text(r, "origin_device_id")));
            }).ToArray();
            if (settings.Select(r => r.Category).Distinct(StringComparer.Ordinal).Count() != settings.Length)
                throw new InvalidDataException("Folder snapshot repeats a setting category");
            return new Snapshot(version, Id(Text(root, "device_id")), Date(root, "saved_at"), profiles,
                Items(root, "conflicts").Select(ReadConflict).ToArray(), deletions, settings) { LegacySha256 = legacy };
        }
        catch (Exception error) when (error is InvalidOperationException or FormatException or System.Text.Json.JsonException)
        {
            throw new InvalidDataException("Folder snapshot is malformed", error);
        }
    }

    private static WireProfile ReadProfile(System.Text.Json.Nodes.JsonObject item)
    {
        var wire = (System.Text.Json.Nodes.JsonObject)item.DeepClone();
        // The lineage travels beside the profile and is not part of its wire form.
        var lineage = wire["sync_metadata_sha256"] is System.Text.Json.Nodes.JsonObject conflict ? ReadConflict(conflict) : null;
        wire.Remove("sync_metadata_sha256");
        var content = Text(wire, "config_yaml");
        var value = new StoredProfile(Id(Text(wire, "dordator_record_uuid")), Text(wire, "name"), content,
            wire["url"] is null ? null! : Text(wire, "url"), false, null!, SwiftEpoch.AddSeconds(Date(wire, "modified_at_swift")))
        {
            ProfileTransform = ProfileOptionsCodec.ReadTransform(wire[LifecycleBoundary.L102]),
            SubscriptionDownload = ProfileOptionsCodec.ReadDownload(wire[LifecycleBoundary.L104])
        };
        return new WireProfile(value, wire, lineage);
    }
}

/*
 * Merges this device's local profiles and settings with the JSON snapshots other devices publish
 * to a shared folder. It returns two things: the snapshot this device should publish next, and a
 * plan for the local library. Merge drives the work: FromLocal turns each synced local profile
 * into wire JSON, then tombstones and content fingerprints decide whether an incoming version is
 * deleted, identical, new or conflicting. MergeSettings picks one revision per settings category
 * and merges per-profile chain choices on their own. Fingerprint and ConflictId hash a canonical
 * SwiftJson rendering, so every device seeing the same inputs derives the same hashes and conflict
 * identifiers.
 */
namespace Dordator.Client.Runtime;

internal static partial class FolderSyncArchive
{
    internal const string Suffix = ".snapshot.json";
    internal const string LegacySuffix = ".dordator-sync.json";
    internal const string Format = "DordatorWindowsFolderSync";
    /// <summary>
    /// Origin for the "modified_at_swift" wire field, which counts seconds from this instant. A
    /// profile updated one minute after it is written as 60.
    /// </summary>
    internal static readonly DateTimeOffset SwiftEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Runs in order: build local wire profiles, gather tombstones, drop deleted profiles, fold in
    /// other devices' profiles, merge settings, then decode and merge through
    /// PortableProfileArchive. Only profiles that are neither managed nor account-scoped take part.
    /// Malformed identifiers, reserved-ID collisions, settings conflicts or decoding failures throw
    /// InvalidDataException. The returned Plan carries the snapshot to publish, the local plan, the
    /// count of local profiles removed and the count of settings categories that differ from the
    /// local export.
    /// </summary>
    internal static Plan Merge(IReadOnlyList<StoredProfile> localProfiles, string? selectedId, UI.ClientSettings settings, RewriteSettings rewrite, IReadOnlyList<Snapshot> remote, string deviceId, double now, bool includeSettings, UI.NodeDetectionOptions? detection = null)
    {
        // Normalizing first lets the DeviceId comparisons below match regardless of how the caller
        // formatted the GUID.
        deviceId = Id(deviceId);
        // Ordinal device order, then save time, makes every later "Last" pick mean the newest
        // snapshot of a device. It also makes iteration order the same on every device.
        var snapshots = remote.OrderBy(s => s.DeviceId, StringComparer.Ordinal).ThenBy(s => s.SavedAt).ToArray();
        var previous = snapshots.LastOrDefault(s => s.DeviceId == deviceId);
        // Managed and account-scoped profiles are never published; they are handed to the local
        // merge as reserved profiles further down.
        var syncable = localProfiles.Where(p => !p.IsManaged && p.AccountScope == null).ToArray();
        var merged = syncable.Select(p => FromLocal(p, snapshots)).ToList();
        var localCount = merged.Count;
        // ToDictionary throws if two local profiles normalize to the same ID. Entries are added
        // later for incoming copies, so this map ends up holding the lineage of every merged
        // profile.
        var origins = merged.Where(p => p.Lineage != null).ToDictionary(p => Id(p.Value.Id), p => p.Lineage!);
        var tombstones = new Dictionary<string, Deletion>(StringComparer.Ordinal);
        foreach (var deletion in snapshots.SelectMany(s => s.Deletions))
        {
            // Keeps one tombstone per key: the earliest DeletedAt wins, and on equal times the
            // ordinally smaller DeletedBy wins. Every device therefore keeps the same record
            // whatever order it reads the snapshots in.
            if (!tombstones.TryGetValue(deletion.Key, out var kept) || kept.DeletedAt > deletion.DeletedAt || (kept.DeletedAt == deletion.DeletedAt && string.CompareOrdinal(kept.DeletedBy, deletion.DeletedBy) >= 0)) tombstones[deletion.Key] = deletion;
        }
        // A tombstone applies only to the exact version removed: same origin ID, same fingerprint,
        // and the identical modified_at_swift value. A later edit elsewhere changes the timestamp
        // and so survives the deletion.
        bool Deleted(WireProfile profile, Conflict? lineage) => tombstones.Values.Any(d =>
            d.OriginId == (lineage?.OriginId ?? Id(profile.Value.Id)) && d.Fingerprint == Fingerprint(profile, lineage) &&
            d.ObservedAt == Date(profile.Wire, "modified_at_swift"));
        // Profiles this device published before but no longer has locally were deleted here.
        if (previous != null)
            foreach (var removed in previous.Profiles.Where(p => merged.All(l => Id(l.Value.Id) != Id(p.Value.Id))))
            {
                // A conflict record in the snapshot takes precedence over the profile's own
                // lineage. The tombstone then names the root profile and hashes the copy under its
                // original name.
                var lineage = previous.Conflicts.FirstOrDefault(c => c.ProfileId == Id(removed.Value.Id)) ?? removed.Lineage;
                var deletion = new Deletion(lineage?.OriginId ?? Id(removed.Value.Id), Fingerprint(removed, lineage),
                    Date(removed.Wire, "modified_at_swift"), now, deviceId);
                // TryAdd keeps an existing tombstone with the same key, so re-deleting a version
                // never moves its DeletedAt forward.
                tombstones.TryAdd(deletion.Key, deletion);
            }
        // Removes local profiles as well: one whose exact version another device deleted
        // disappears here too.
        merged.RemoveAll(p => Deleted(p, origins.GetValueOrDefault(Id(p.Value.Id))));
        // At this point merged holds only local profiles, so this is the number of local profiles
        // dropped by tombstones.
        var removedCount = localCount - merged.Count;
        // Keyed by snapshot instance; maps each remote profile ID to the ID it ends up under here.
        // The map is used to rename chain selections in that snapshot's settings.
        var mappings = new Dictionary<Snapshot, Dictionary<string, string>>(ReferenceEqualityComparer.Instance);
        var added = 0;
        var conflicts = 0;
        // This device's own snapshots are skipped here; their profiles are either still local or
        // were just tombstoned.
        foreach (var snapshot in snapshots.Where(s => s.DeviceId != deviceId))
        {
            // One map per snapshot, because the same remote ID can land under different local IDs
            // depending on the sender.
            var map = mappings[snapshot] = new(StringComparer.Ordinal);
            // Plain profiles come before conflict copies, so originals claim their identities first.
            foreach (var incoming in snapshot.Profiles.OrderBy(p => snapshot.Conflicts.Any(c => c.ProfileId == Id(p.Value.Id)) || p.Lineage != null).ThenBy(p => Id(p.Value.Id), StringComparer.Ordinal))
            {
                // Same lineage lookup as for tombstones, so a conflict copy is matched under its
                // root ID and original name.
                var lineage = snapshot.Conflicts.FirstOrDefault(c => c.ProfileId == Id(incoming.Value.Id)) ?? incoming.Lineage;
                // Incoming profiles deleted by a tombstone are skipped without a mapping, so their
                // chain entries are dropped when settings are remapped.
                if (Deleted(incoming, lineage)) continue;
                var rootId = lineage?.OriginId ?? Id(incoming.Value.Id);
                var originalName = lineage?.OriginalName ?? incoming.Value.Name;
                var key = Fingerprint(incoming, lineage);
                // A match needs the same root ID and the same fingerprint. An identical copy that
                // arrives under a different conflict ID still folds into the existing profile
                // rather than creating another copy.
                var existing = merged.FindIndex(p => (origins.GetValueOrDefault(Id(p.Value.Id))?.OriginId ?? Id(p.Value.Id)) == rootId && Fingerprint(p, origins.GetValueOrDefault(Id(p.Value.Id))) == key);
                if (existing >= 0)
                {
                    map[Id(incoming.Value.Id)] = Id(merged[existing].Value.Id);
                    // Only a strictly later incoming timestamp advances the merged one. Equal or
                    // older timestamps leave it as is.
                    if (Date(incoming.Wire, "modified_at_swift") > Date(merged[existing].Wire, "modified_at_swift"))
                    {
                        // Same content seen later elsewhere: only the timestamp advances.
                        var wire = (System.Text.Json.Nodes.JsonObject)merged[existing].Wire.DeepClone();
                        // The wire is cloned before the timestamp is written, so the wire object
                        // held by the snapshot it came from is not altered.
                        wire["modified_at_swift"] = Date(incoming.Wire, "modified_at_swift");
                        merged[existing] = merged[existing] with
                        {
                            Value = merged[existing].Value with { UpdatedAt = incoming.Value.UpdatedAt },
                            Wire = wire
                        };
                    }
                    // An identical version has been handled; the add and conflict paths below are
                    // for content not yet present.
                    continue;
                }
                // No profile uses this ID yet, so the incoming version is added unchanged with its
                // own identity. The mapping is then the identity.
                if (merged.All(p => Id(p.Value.Id) != Id(incoming.Value.Id)))
                {
                    merged.Add(incoming);
                    if (lineage != null) origins[Id(incoming.Value.Id)] = lineage;
                    map[Id(incoming.Value.Id)] = Id(incoming.Value.Id);
                    added++;
                    continue;
                }
                // Same ID with different content becomes a conflict copy. The salt starts at 0 and
                // rises until the derived ID is unused. Two devices seeing the same root and
                // fingerprint therefore usually derive the same copy ID.
                int salt = 0; string id; do id = ConflictId(rootId, key, salt++); while (merged.Any(p => Id(p.Value.Id) == id));
                // Records the copy's new ID, its root ID and the name the content had before
                // renaming.
                var conflict = new Conflict(id, rootId, originalName);
                // The name embeds the first 8 hex characters of the content fingerprint, so
                // different conflicting versions of one root get different names.
                var copyName = originalName + " copy_swift2_" + key[..8] + ")";
                // Conflict copies are distinct profiles whose wire UUID matches Value.Id.
                var conflictWire = (System.Text.Json.Nodes.JsonObject)incoming.Wire.DeepClone();
                // The wire UUID and name are rewritten in the cloned JSON as well, so the
                // published wire agrees with the StoredProfile value.
                conflictWire["dordator_record_uuid"] = id;
                conflictWire["name"] = copyName;
                merged.Add(new(incoming.Value with { Id = Guid.Parse(id).ToString("D"), Name = copyName }, conflictWire, conflict));
                // Registering lineage under the new ID lets later incoming copies with the same
                // fingerprint match this copy by root and content.
                origins[id] = conflict;
                map[Id(incoming.Value.Id)] = id;
                // Each conflict copy counts both as an added profile and as a conflict.
                added++; conflicts++;
            }
        }
        // Writes the collected lineage back onto every merged profile, including remote ones added
        // as plain profiles without it.
        merged = merged.Select(p => p with { Lineage = origins.GetValueOrDefault(Id(p.Value.Id)) }).ToList();
        // This device's snapshots keep a chain entry only if its profile ID still exists after
        // merging.
        var identity = merged.ToDictionary(p => Id(p.Value.Id), p => Id(p.Value.Id));
        // Chain selections in each snapshot are renamed to merged IDs. Entries with no mapping are
        // dropped, so a chain choice can never point at a profile that does not exist here.
        var oldSettings = snapshots.Select(s => s with { Settings = s.Settings.Select(r => r with { Values = RemapChains(r.Category, r.Values, s.DeviceId == deviceId ? identity : mappings.GetValueOrDefault(s) ?? new()) }).ToArray() }).ToArray();
        // With includeSettings false, no settings are exported and MergeSettings republishes the
        // previous revisions as they were.
        var localSettings = includeSettings ? ExportCategories(settings, rewrite, syncable, detection) : null;
        if (localSettings?["proxy_chain_groups"] is System.Text.Json.Nodes.JsonObject localChains && previous?.Settings.FirstOrDefault(r => r.Category == "proxy_chain_groups") is { } previousChains)
        {
            // Chains returns the by_profile_id node inside localChains, not a copy. The writes
            // below go into that node before WithChains clones it.
            var chains = Chains(localChains);
            // Profiles whose chains were cleared locally publish an empty selection.
            foreach (var profile in syncable.Where(p => p.Chains.Count == 0))
                if (Chains(previousChains.Values).ContainsKey(Id(profile.Id))) chains[Id(profile.Id)] = "";
            localSettings["proxy_chain_groups"] = WithChains(localChains, chains);
        }
        // Passes this device's newest remapped snapshot as the baseline, and all remapped
        // snapshots, own ones included, as competitors.
        var settingsMerged = MergeSettings(localSettings, oldSettings.LastOrDefault(s => s.DeviceId == deviceId), oldSettings, deviceId, now);
        var categories = localSettings == null ? new System.Text.Json.Nodes.JsonObject() : Categories(settingsMerged);
        // Counts merged categories whose values differ from what was exported locally. For
        // example, a remote newer "proxy_chain_groups" revision counts one.
        var changedSettings = localSettings == null ? 0 : categories.Count(p => !System.Text.Json.Nodes.JsonNode.DeepEquals(p.Value, localSettings[p.Key]));
        var reservedProfiles = localProfiles.Where(p => p.IsManaged || p.AccountScope != null).ToList();
        // Managed and account profiles keep their identities; a synced profile must not take one.
        var reservedIds = reservedProfiles.Select(p => Guid.TryParse(p.Id, out var g) ? g.ToString("D").ToUpperInvariant() : p.Id).ToHashSet(StringComparer.Ordinal);
        // The merge fails outright rather than letting a synced profile replace a managed or
        // account profile with the same ID.
        if (merged.Any(p => reservedIds.Contains(Id(p.Value.Id)))) throw new InvalidDataException("Folder Profile identifier is reserved");
        reservedProfiles.AddRange(merged.Select(p => p.Value));
        // Round-trips the merged wire profiles and categories through the library decoder. The
        // local merge then receives validated StoredProfile values and settings, just as a library
        // import would.
        var importedCategories = PortableProfileArchive.Decode(System.Text.Encoding.UTF8.GetBytes(new System.Text.Json.Nodes.JsonObject
        {
            ["format"] = "DordatorWindowsProfileLibrary", ["version"] = 1, ["exported_at"] = now,
            ["profiles"] = new System.Text.Json.Nodes.JsonArray(merged.Select(p => p.Wire.DeepClone()).ToArray()),
            ["settings"] = new System.Text.Json.Nodes.JsonObject { ["categories"] = categories.DeepClone() }
        }.ToJsonString()));
        // IDs that have an explicit chain entry in the merged settings; the decoded chain value
        // governs those profiles.
        var importedChainKeys = categories["proxy_chain_groups"] is System.Text.Json.Nodes.JsonObject importedChains
            ? Chains(importedChains).Select(p => Id(p.Key)).ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
        importedCategories = importedCategories with
        {
            // Profiles without a remote chain entry keep their local chains.
            Profiles = importedCategories.Profiles.Select(p => !importedChainKeys.Contains(Id(p.Id))
                ? p with { Chains = merged.Single(m => Id(m.Value.Id) == Id(p.Id)).Value.Chains } : p).ToArray()
        };
        // The archive merge is not given this device's own synced profiles. It receives only
        // reserved ones, so the decoded set decides what synced profiles remain.
        var result = PortableProfileArchive.Merge(importedCategories, reservedProfiles.Where(p => p.IsManaged || p.AccountScope != null).ToArray(), selectedId,
            settings, rewrite, false, detection);
        result = result with
        {
            Profiles = result.Profiles.Select(p => !p.IsManaged && p.AccountScope == null
                ? p with { PublicSyncMetadataJson = Metadata(merged.Single(m => Id(m.Value.Id) == Id(p.Id))) } : p).ToList(),
            Added = added, Conflicts = conflicts
        };
        // Published values are the ones the local merge produced. First throws if a merged profile
        // is missing from the result.
        var publishedProfiles = merged.Select(p => p with { Value = result.Profiles.First(q => !q.IsManaged && q.AccountScope == null && Id(q.Id) == Id(p.Value.Id)) }).ToArray();
        // Published snapshots use version 2. Conflicts and tombstones are sorted ordinally, so
        // equal inputs encode to identical bytes and Equivalent can compare them.
        var published = new Snapshot(2,
            deviceId, now, publishedProfiles, publishedProfiles.Where(p => p.Lineage != null).Select(p => p.Lineage!).OrderBy(c => c.ProfileId, StringComparer.Ordinal).ToArray(), tombstones.Values.OrderBy(d => d.Key, StringComparer.Ordinal).ToArray(), settingsMerged) { LegacySha256 = previous?.LegacySha256 };
        return new(published, result, removedCount, changedSettings);
    }

    /// <summary>
    /// The result wire reuses the newest published version whose name, content, URL, transform and
    /// subscription download all equal the local profile. Without such a match the content is
    /// carried inline. Lineage comes from stored metadata, then any snapshot conflict record, then
    /// the last known version.
    /// </summary>
    private static WireProfile FromLocal(StoredProfile profile, Snapshot[] snapshots)
    {
        // Versions of this profile from every snapshot, kept in the sorted snapshot order so the
        // last one is from the highest device ID and newest save.
        var known = snapshots.SelectMany(s => s.Profiles).Where(p => Id(p.Value.Id) == Id(profile.Id)).ToArray();
        WireProfile? synthetic = null;
        if (profile.PublicSyncMetadataJson is { } raw)
        {
            // Stored metadata over 4 MiB of UTF-8 is rejected before parsing.
            if (System.Text.Encoding.UTF8.GetByteCount(raw) > 4 * 1024 * 1024) throw new InvalidDataException("Folder Profile metadata too large");
            var metadata = System.Text.Json.Nodes.JsonNode.Parse(raw) as System.Text.Json.Nodes.JsonObject
                ?? throw new InvalidDataException("Folder Profile metadata is not an object");
            // Stored metadata may not carry these lineage fields, and its record UUID must
            // normalize to the profile's own ID.
            if (metadata.ContainsKey("sync_origin_id") || metadata.ContainsKey("sync_conflicted_from_name") || Id(Text(metadata, "dordator_record_uuid")) != Id(profile.Id))
                throw new InvalidDataException("Folder Profile metadata identity is invalid");
            // Stored metadata is read through the snapshot decoder like any published profile.
            var envelope = new System.Text.Json.Nodes.JsonObject
            {
                ["format"] = "swift-v2+belvevik-windows-v3", ["version"] = 3,
                ["device_id"] = "00000000-0000-0000-0000-000000000000", ["saved_at"] = 0,
                ["profiles"] = new System.Text.Json.Nodes.JsonArray(metadata)
            };
            // Single throws unless decoding yields exactly one profile. Appending it last makes
            // the stored version win the LastOrDefault match below whenever it matches.
            synthetic = Decode(System.Text.Encoding.UTF8.GetBytes(envelope.ToJsonString())).Profiles.Single();
            known = known.Append(synthetic).ToArray();
        }
        var match = known.LastOrDefault(p => p.Value.Name == profile.Name && SameLocalSource(p.Value, profile) &&
            p.Value.SourceUrl == profile.SourceUrl && p.Value.ProfileTransform == profile.ProfileTransform &&
            p.Value.SubscriptionDownload == profile.SubscriptionDownload);
        // Starts from the matching version's wire, else the stored metadata's wire, else an empty
        // object. Fields not rewritten below keep their published values.
        var wire = match != null ? (System.Text.Json.Nodes.JsonObject)match.Wire.DeepClone()
            : synthetic != null ? (System.Text.Json.Nodes.JsonObject)synthetic.Wire.DeepClone() : new System.Text.Json.Nodes.JsonObject();
        wire["dordator_record_uuid"] = Id(profile.Id);
        wire["name"] = profile.Name;
        // Without a matching published version the content travels inline.
        if (match == null) wire["config_yaml"] = ProfileFileResources.Content(profile);
        // A missing source URL removes "url" entirely, so an old URL from a reused wire cannot
        // survive.
        if (profile.SourceUrl != null) wire["url"] = profile.SourceUrl;
        else wire.Remove("url");
        ProfileOptionsCodec.WriteWire(wire, profile);
        // A reused version keeps its published timestamp when UpdatedAt is unchanged. This keeps
        // the fingerprint-plus-timestamp tombstone key and the "advance only if later" rule stable
        // across runs.
        if (match == null || match.Value.UpdatedAt != profile.UpdatedAt)
            wire["modified_at_swift"] = (profile.UpdatedAt - SwiftEpoch).TotalSeconds;
        // Metadata lineage takes precedence over every snapshot, and the latest conflict record
        // naming this ID precedes the last known version's own lineage.
        var inherited = synthetic?.Lineage
            ?? snapshots.SelectMany(s => s.Conflicts).LastOrDefault(c => c.ProfileId == Id(profile.Id)) ?? known.LastOrDefault()?.Lineage;
        return new WireProfile(profile, wire, inherited);
    }

    /// <summary>
    /// Decides whether a published version holds the same content as the local profile. Exact
    /// equality suffices; otherwise timestamps must match and normalizing the prior content must
    /// give exactly the local content.
    /// </summary>
    private static bool SameLocalSource(StoredProfile prior, StoredProfile local)
    {
        var content = ProfileFileResources.Content(local);
        if (prior.Content == content) return true;
        // Content that differs only by normalization, with the same timestamp, is the same source.
        return prior.UpdatedAt == local.UpdatedAt && content == ProfilePreparation.Normalize(content) &&
            ProfilePreparation.Normalize(prior.Content) == content;
    }

    /// <summary>
    /// Produces the JSON stored as a profile's sync metadata: the wire object with the lineage
    /// record embedded under the "sync_metadata_sha256" key.
    /// </summary>
    private static string Metadata(WireProfile profile)
    {
        var metadata = (System.Text.Json.Nodes.JsonObject)profile.Wire.DeepClone();
        if (profile.Lineage is { } lineage) metadata["sync_metadata_sha256"] = ConflictNode(lineage);
        return metadata.ToJsonString();
    }

    /// <summary>
    /// Returns one Revision per local category, sorted ordinally by category. A category's revision
    /// is whichever of this device's candidate and every snapshot's revision is newest. Per-profile
    /// chain entries are then merged separately by their own revision times. Throws when two
    /// revisions share a time and origin but carry different values.
    /// </summary>
    private static Revision[] MergeSettings(System.Text.Json.Nodes.JsonObject? local, Snapshot? previous, Snapshot[] snapshots, string deviceId, double now)
    {
        // Without local settings the device republishes its previous revisions.
        if (local == null) return previous?.Settings ?? [];
        // ToDictionary throws if the previous snapshot lists one category twice.
        var prior = (previous?.Settings ?? []).ToDictionary(r => r.Category);
        var chosen = new Dictionary<string, Revision>();
        // Defaults come from exporting empty settings with no profiles. They are the reference for
        // "not set locally" in Overlay and for new default-only categories.
        var defaults = ExportCategories(new(), new(), []);
        // Local values that still equal the defaults keep the previously published values.
        local = (System.Text.Json.Nodes.JsonObject)local.DeepClone();
        // Only categories published before are overlaid; a category seen for the first time is
        // used as exported.
        foreach (var pair in local.ToArray()) if (prior.TryGetValue(pair.Key, out var baseline))
                local[pair.Key] = Overlay(baseline.Values, (System.Text.Json.Nodes.JsonObject)pair.Value!, (System.Text.Json.Nodes.JsonObject)defaults[pair.Key]!);
        foreach (var pair in local)
        {
            var localBody = (System.Text.Json.Nodes.JsonObject)pair.Value!;
            // Unchanged categories keep their revision. New default-only categories date back to
            // Swift's Date.distantPast, so any real edit elsewhere wins; changed values advance.
            if (prior.TryGetValue(pair.Key, out var exact) && System.Text.Json.Nodes.JsonNode.DeepEquals(exact.Values, localBody)) chosen[pair.Key] = exact;
            else chosen[pair.Key] = new(pair.Key, (System.Text.Json.Nodes.JsonObject)localBody.DeepClone(),
                !prior.ContainsKey(pair.Key) && System.Text.Json.Nodes.JsonNode.DeepEquals(defaults[pair.Key], localBody)
                    ? -63114076800d : Math.Max(now, (prior.GetValueOrDefault(pair.Key)?.ModifiedAt ?? double.MinValue) + 0.002), deviceId);
        }
        // Every snapshot's revisions compete, this device's earlier ones included. Categories this
        // device does not export are ignored and never published by it.
        foreach (var remote in snapshots.SelectMany(s => s.Settings))
        {
            if (!local.ContainsKey(remote.Category)) continue;
            // The newer ModifiedAt wins. On equal times the ordinally greater origin device ID
            // wins, because the current revision is kept only when its origin compares greater.
            if (chosen.TryGetValue(remote.Category, out var current) && (current.ModifiedAt > remote.ModifiedAt || (current.ModifiedAt == remote.ModifiedAt && string.CompareOrdinal(current.OriginDeviceId, remote.OriginDeviceId) > 0))) continue;
            // The same time and origin should identify the same values. Differing values (chain
            // entries aside, merged below) are refused instead of picked arbitrarily.
            if (current?.ModifiedAt == remote.ModifiedAt && current.OriginDeviceId == remote.OriginDeviceId &&
                !System.Text.Json.Nodes.JsonNode.DeepEquals(WithoutChains(current.Category, current.Values), WithoutChains(remote.Category, remote.Values)))
                throw new InvalidDataException("Folder settings conflict needs a new revision");
            chosen[remote.Category] = remote;
        }
        // Active chain selections are per identity and nested under a category that otherwise wins
        // as a whole envelope. Preserve the newest identity-specific decision independently, so one
        // device's catalogue version cannot erase a newer choice for a profile it does not have.
        if (chosen.TryGetValue("proxy_chain_groups", out var chainRevision))
        {
            // Present because remote revisions are only chosen for categories the local export
            // contains.
            var localChains = (System.Text.Json.Nodes.JsonObject)local["proxy_chain_groups"]!;
            // The local chain values enter the per-profile merge as their own revision. It is the
            // prior one if unchanged, otherwise a fresh one stamped like a changed category above.
            Revision previousChains = prior.TryGetValue("proxy_chain_groups", out var old) && System.Text.Json.Nodes.JsonNode.DeepEquals(old.Values, localChains) ? old : new("proxy_chain_groups", localChains, Math.Max(now, (old?.ModifiedAt ?? double.MinValue) + 0.002), deviceId);
            var chains = new System.Text.Json.Nodes.JsonObject();
            var chainRevisions = new Dictionary<string, Revision>();
            // Sorted by ModifiedAt, then origin device, so later revisions overwrite earlier ones
            // and each profile ends up with the entry from its newest revision.
            foreach (var revision in snapshots.SelectMany(s => s.Settings).Where(r => r.Category == "proxy_chain_groups").Append(previousChains).OrderBy(r => r.ModifiedAt).ThenBy(r => r.OriginDeviceId, StringComparer.Ordinal))
                foreach (var pair in Chains(revision.Values))
                {
                    var id = Id(pair.Key);
                    // Two entries for one profile from revisions with the same time and origin
                    // must agree.
                    if (chainRevisions.TryGetValue(id, out var other) && other.ModifiedAt == revision.ModifiedAt && other.OriginDeviceId == revision.OriginDeviceId && !System.Text.Json.Nodes.JsonNode.DeepEquals(chains[id], pair.Value)) throw new InvalidDataException("Folder proxy chain conflict");
                    // An empty-string entry also overwrites an older selection, which is how a
                    // chain cleared on one device propagates.
                    chains[id] = pair.Value?.DeepClone();
                    chainRevisions[id] = revision;
                }
            var merged = WithChains(chainRevision.Values, chains);
            // The chosen revision is re-stamped as this device's only when the per-profile merge
            // changed it, using the same 0.002 step.
            if (!System.Text.Json.Nodes.JsonNode.DeepEquals(merged, chainRevision.Values))
                chosen["proxy_chain_groups"] = chainRevision with { Values = merged, ModifiedAt = Math.Max(now, chainRevision.ModifiedAt + 0.002), OriginDeviceId = deviceId };
        }
        return chosen.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).ToArray();
    }

    /// <summary>
    /// Serializes a snapshot to UTF-8 JSON and throws when the result exceeds 64 MiB. Each
    /// profile's lineage is embedded in its JSON and also listed under "conflicts".
    /// </summary>
    internal static byte[] Encode(Snapshot snapshot)
    {
        var root = new System.Text.Json.Nodes.JsonObject
        {
            ["version"] = snapshot.Version,
            ["device_id"] = snapshot.DeviceId,
            ["saved_at"] = snapshot.SavedAt,
            ["profiles"] = new System.Text.Json.Nodes.JsonArray(snapshot.Profiles.Select(p =>
            { var json = (System.Text.Json.Nodes.JsonObject)p.Wire.DeepClone(); if (p.Lineage is { } lineage) json["sync_metadata_sha256"] = ConflictNode(lineage); return json; }).ToArray()),
            ["conflicts"] = new System.Text.Json.Nodes.JsonArray(snapshot.Conflicts.Select(c => ConflictNode(c)).ToArray())
        };
        // Only version 3 snapshots carry the format marker; Merge publishes version 2.
        if (snapshot.Version == 3)
            root["format"] = "swift-v2+belvevik-windows-v3";
        if (snapshot.LegacySha256 != null)
            root["legacy_sha256"] = snapshot.LegacySha256;
        // Empty deletions and settings are left out rather than written as empty arrays.
        if (snapshot.Deletions.Length > 0)
            root["deletions"] = new System.Text.Json.Nodes.JsonArray(snapshot.Deletions.Select(d => new System.Text.Json.Nodes.JsonObject
            {
                ["origin_id"] = d.OriginId,
                ["fingerprint"] = d.Fingerprint,
                ["profile_observed_at"] = d.ObservedAt,
                ["deleted_at"] = d.DeletedAt,
                ["deleted_by_device_id"] = d.DeletedBy
            }).ToArray());
        if (snapshot.Settings.Length > 0)
            root["settings"] = new System.Text.Json.Nodes.JsonArray(snapshot.Settings.Select(r => new System.Text.Json.Nodes.JsonObject
            {
                ["category"] = r.Category, ["values"] = r.Values.DeepClone(), ["modified_at"] = r.ModifiedAt, ["origin_device_id"] = r.OriginDeviceId
            }).ToArray());
        var utf8 = System.Text.Encoding.UTF8.GetBytes(root.ToJsonString());
        if (utf8.Length > 64 * 1024 * 1024) throw new InvalidDataException("Folder snapshot is too large");
        return utf8;
    }

    /// <summary>
    /// Compares two snapshots by their encoded JSON with SavedAt zeroed on both, so any difference
    /// in profiles, conflicts, tombstones, settings, version or legacy hash counts.
    /// </summary>
    internal static bool Equivalent(Snapshot first, Snapshot second)
    {
        // Saved-time is transport housekeeping. Profiles/settings/tombstones decide whether this
        // device has nothing new to publish after comparing against another participant.
        return System.Text.Json.Nodes.JsonNode.DeepEquals(System.Text.Json.Nodes.JsonNode.Parse(Encode(first with { SavedAt = 0 })),
            System.Text.Json.Nodes.JsonNode.Parse(Encode(second with { SavedAt = 0 })));
    }

    /// <summary>
    /// Reads one conflict record. Unknown fields are rejected, all three fields are required, and
    /// both IDs are normalized.
    /// </summary>
    private static Conflict ReadConflict(System.Text.Json.Nodes.JsonObject c)
    {
        RequireKeys(c, ["profile_id", "origin_id", "original_name"]);
        return new(Id(Text(c, "profile_id")), Id(Text(c, "origin_id")), Text(c, "original_name"));
    }

    // A missing or null collection is empty; anything but an array of objects is malformed.
    private static IEnumerable<System.Text.Json.Nodes.JsonObject> Items(System.Text.Json.Nodes.JsonObject root, string key)
    {
        // The indexer yields null both for an absent key and for an explicit JSON null.
        if (root[key] == null) return [];
        var array = root[key] as System.Text.Json.Nodes.JsonArray ?? throw new InvalidDataException("Folder field is not an array");
        return array.Select(n => n as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException("Folder array item is not an object"));
    }

    /// <summary>
    /// Reads a required string field. Absent or null fails here; a non-string value fails inside
    /// GetValue.
    /// </summary>
    private static string Text(System.Text.Json.Nodes.JsonObject root, string key) =>
        root[key]?.GetValue<string>() ?? throw new InvalidDataException("Folder field is missing");

    /// <summary>
    /// Accepts any layout Guid.TryParse accepts and returns the uppercase hyphenated form. For
    /// example, 32 lowercase hex digits become the 8-4-4-4-12 form in uppercase. Every ID
    /// comparison in this class goes through it.
    /// </summary>
    internal static string Id(string value)
    {
        if (!Guid.TryParse(value, out var guid)) throw new InvalidDataException("Folder identifier is invalid");
        return guid.ToString("D").ToUpperInvariant();
    }

    /// <summary>
    /// Reads a required numeric timestamp. NaN and infinities are rejected.
    /// </summary>
    private static double Date(System.Text.Json.Nodes.JsonObject root, string key)
    {
        var value = (root[key] ?? throw new InvalidDataException("Folder date is missing")).GetValue<double>();
        if (!double.IsFinite(value)) throw new InvalidDataException("Folder date is not finite");
        return value;
    }

    /// <summary>
    /// True only for exactly 64 lowercase hex characters, the form Fingerprint returns.
    /// </summary>
    private static bool IsHash(string value) =>
        value.Length == 64 && value.All(c => "0123456789abcdef".Contains(c));

    /// <summary>
    /// Checks only for keys outside the allowed list; missing keys pass and must be caught by the
    /// reads.
    /// </summary>
    private static void RequireKeys(System.Text.Json.Nodes.JsonObject value, string[] allowed)
    {
        if (value.Any(p => !allowed.Contains(p.Key))) throw new InvalidDataException("Folder object has an unknown field");
    }

    /// <summary>
    /// Walks a parsed element tree and rejects any object that repeats a property name (compared
    /// ordinally) at any depth.
    /// </summary>
    private static void Unique(System.Text.Json.JsonElement value)
    {
        if (value.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var names = new HashSet<string>();
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Folder JSON has a duplicate key");
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) Unique(item);
    }

    /// <summary>
    /// Hashes a profile's content independent of its identity and edit time: the record UUID and
    /// timestamp are overwritten with constants and the embedded lineage is removed. The canonical
    /// SwiftJson text is then hashed with SHA-256 into 64 lowercase hex characters. Two devices
    /// holding the same content under different IDs or times get the same fingerprint.
    /// </summary>
    internal static string Fingerprint(WireProfile profile, Conflict? origin = null)
    {
        // Exclude the target-device edit timestamp, but retain explicit name/source differences.
        var scoped = (System.Text.Json.Nodes.JsonObject)profile.Wire.DeepClone();
        scoped["dordator_record_uuid"] = "00000000-0000-0000-0000-000000000000";
        scoped["modified_at_swift"] = -978307200;
        scoped.Remove("sync_metadata_sha256");
        // Conflict copies are hashed under their original name.
        if (origin != null) scoped["name"] = origin.OriginalName;
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(SwiftJson(scoped))));
    }

    /// <summary>
    /// Derives a conflict copy's ID deterministically from the root ID, fingerprint and salt. Every
    /// device naming the same conflict computes the same GUID.
    /// </summary>
    internal static string ConflictId(string originId, string fingerprint, int salt)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"dordator_profile_sync_conflict_v2:{Id(originId)}\0{fingerprint}\0{salt}"));
        // These two masks set the UUID version and variant bits, so the hash bytes form a
        // well-formed name-based UUID.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // The first 16 hash bytes are read in big-endian order, so the text form follows the byte
        // order of the hash.
        return new Guid(hash.AsSpan(0, 16), bigEndian: true).ToString("D").ToUpperInvariant();
    }

    /// <summary>
    /// Canonical JSON used for fingerprints: object keys sorted ordinally, no whitespace, numbers
    /// in Number's form, strings escaped by Quote. Array order is kept. Values of any other kind
    /// render as null.
    /// </summary>
    internal static string SwiftJson(System.Text.Json.Nodes.JsonNode? value) => value switch
    {
        System.Text.Json.Nodes.JsonObject o => "{" + string.Join(',', o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Quote(p.Key) + ":" + SwiftJson(p.Value))) + "}",
        System.Text.Json.Nodes.JsonArray a => "[" + string.Join(',', a.Select(SwiftJson)) + "]",
        null => "null",
        _ when System.Text.Json.JsonSerializer.SerializeToElement(value) is { ValueKind: System.Text.Json.JsonValueKind.String } e => Quote(e.GetString()),
        _ when System.Text.Json.JsonSerializer.SerializeToElement(value) is { ValueKind: System.Text.Json.JsonValueKind.Number } e => Number(e.GetDouble()),
        _ when System.Text.Json.JsonSerializer.SerializeToElement(value) is { ValueKind: System.Text.Json.JsonValueKind.True } => "true",
        _ when System.Text.Json.JsonSerializer.SerializeToElement(value) is { ValueKind: System.Text.Json.JsonValueKind.False } => "false",
        _ => "null"
    };

    private static string Number(double value)
    {
        // Non-finite numbers cannot be written in JSON and are refused.
        if (!double.IsFinite(value)) throw new InvalidDataException("Non-finite Folder JSON number");
        // Match the exponent form of Swift's Double.description.
        return System.Text.RegularExpressions.Regex.Replace(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant(), "e([+-])0*(\\d)$", "e$1$2");
    }

    /// <summary>
    /// Escapes quotes, backslashes, forward slashes and control characters. Other control
    /// characters below space use a four-digit lowercase hex escape; characters from space upward
    /// are copied as is. Null is written as an empty string.
    /// </summary>
    private static string Quote(string? value)
    {
        var builder = new System.Text.StringBuilder("\"");
        foreach (var c in value ?? "")
            builder.Append(c switch
            {
                '"' => "\\\"", '\\' => "\\\\", '/' => "\\/", '\b' => "\\b", '\f' => "\\f", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                < ' ' => "\\u" + ((int)c).ToString("x4"), _ => c.ToString()
            });
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Exports settings and profiles through PortableProfileArchive and returns a copy of its
    /// "categories" object, keyed by category name.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject ExportCategories(
        UI.ClientSettings settings, RewriteSettings rewrite, IEnumerable<StoredProfile> profiles,
        UI.NodeDetectionOptions? detection = null)
    {
        var bundle = System.Text.Json.Nodes.JsonNode.Parse(PortableProfileArchive.Encode(
            profiles, settings, rewrite, false, detection));
        return (System.Text.Json.Nodes.JsonObject)bundle!["categories"]!.DeepClone();
    }

    /// <summary>
    /// Starts from the previous values and lays current values over them. A current key is applied
    /// when the previous object already has it or its value differs from the default, so a key
    /// absent before and still at its default stays absent. The two nested objects named below are
    /// overlaid recursively instead of replaced.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Overlay(
        System.Text.Json.Nodes.JsonObject previous, System.Text.Json.Nodes.JsonObject current,
        System.Text.Json.Nodes.JsonObject defaults)
    {
        var result = (System.Text.Json.Nodes.JsonObject)previous.DeepClone();
        foreach (var pair in current)
            if (result.ContainsKey(pair.Key) || !System.Text.Json.Nodes.JsonNode.DeepEquals(pair.Value, defaults[pair.Key]))
                result[pair.Key] = pair.Key is "per_profile_chains" or "mapping_info_sheet"
                    && pair.Value is System.Text.Json.Nodes.JsonObject nestedCurrent && result[pair.Key] is System.Text.Json.Nodes.JsonObject nestedPrevious
                    ? Overlay(nestedPrevious, nestedCurrent, defaults[pair.Key] as System.Text.Json.Nodes.JsonObject ?? new()) : pair.Value?.DeepClone();
        return result;
    }

    /// <summary>
    /// Throws from PortableProfileArchive.Decode when the categories are not valid; the decoded
    /// result is discarded.
    /// </summary>
    private static void ValidateCategories(System.Text.Json.Nodes.JsonObject categories)
    {
        // Decoding a library envelope validates the categories.
        PortableProfileArchive.Decode(System.Text.Encoding.UTF8.GetBytes(new System.Text.Json.Nodes.JsonObject
        {
            ["format"] = "DordatorWindowsProfileLibrary", ["version"] = 1, ["exported_at"] = 0,
            ["profiles"] = new System.Text.Json.Nodes.JsonArray(),
            ["settings"] = new System.Text.Json.Nodes.JsonObject { ["categories"] = categories.DeepClone() }
        }.ToJsonString()));
    }

    /// <summary>
    /// Turns revisions into a category-to-values object, each value a copy.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Categories(IEnumerable<Revision> revisions) =>
        new(revisions.Select(r => new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(r.Category, r.Values.DeepClone())));

    /// <summary>
    /// Returns the live "by_profile_id" object inside value, or a new empty object when either
    /// level is missing. Writes to a returned live object change value itself.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Chains(System.Text.Json.Nodes.JsonObject value) =>
        (value["per_profile_chains"] as System.Text.Json.Nodes.JsonObject)?["by_profile_id"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();

    /// <summary>
    /// Used for comparisons that should ignore per-profile chain entries; other categories are
    /// compared whole.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject WithoutChains(string category, System.Text.Json.Nodes.JsonObject values) =>
        category == "proxy_chain_groups" ? WithChains(values, new System.Text.Json.Nodes.JsonObject()) : (System.Text.Json.Nodes.JsonObject)values.DeepClone();

    /// <summary>
    /// Returns a copy of values with "by_profile_id" replaced by a copy of chains. With no chains
    /// the key is removed, but "per_profile_chains" itself is left in place.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject WithChains(System.Text.Json.Nodes.JsonObject values, System.Text.Json.Nodes.JsonObject chains)
    {
        var result = (System.Text.Json.Nodes.JsonObject)values.DeepClone();
        var nested = result["per_profile_chains"] as System.Text.Json.Nodes.JsonObject;
        if (chains.Count == 0) nested?.Remove("by_profile_id");
        else
        {
            if (nested == null) result["per_profile_chains"] = nested = new System.Text.Json.Nodes.JsonObject();
            nested["by_profile_id"] = chains.DeepClone();
        }
        return result;
    }

    /// <summary>
    /// Renames each chain entry's key to its mapped ID and drops entries with no mapping. Other
    /// categories pass through as copies. A key that is not a GUID makes Id throw.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject RemapChains(string category, System.Text.Json.Nodes.JsonObject values, Dictionary<string, string> mapping)
    {
        if (category != "proxy_chain_groups") return (System.Text.Json.Nodes.JsonObject)values.DeepClone();
        var remapped = new System.Text.Json.Nodes.JsonObject();
        foreach (var pair in Chains(values))
            if (mapping.TryGetValue(Id(pair.Key), out var key)) remapped[key] = pair.Value?.DeepClone();
        return WithChains(values, remapped);
    }

    /// <summary>
    /// Same three fields ReadConflict accepts, so an encoded conflict reads back unchanged.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject ConflictNode(Conflict c) => new()
    {
        ["profile_id"] = c.ProfileId,
        ["origin_id"] = c.OriginId,
        ["original_name"] = c.OriginalName
    };

    /// <summary>
    /// ProfileId is the conflict copy's own ID, OriginId the root profile it forked from, and
    /// OriginalName the root's name used when fingerprinting the copy.
    /// </summary>
    internal sealed record Conflict(string ProfileId, string OriginId, string OriginalName);
    // A deletion names the exact profile version that was removed.
    internal sealed record Deletion(string OriginId, string Fingerprint, double ObservedAt, double DeletedAt, string DeletedBy)
    { internal string Key => OriginId + "\0" + Fingerprint + "\0" + ObservedAt.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// One settings category's values, stamped with the time and device that produced them; the
    /// newest stamp wins in MergeSettings.
    /// </summary>
    internal sealed record Revision(string Category, System.Text.Json.Nodes.JsonObject Values, double ModifiedAt, string OriginDeviceId);
    /// <summary>
    /// Pairs a profile's local record with its published JSON and, for conflict copies, the lineage
    /// linking it to its root.
    /// </summary>
    internal sealed record WireProfile(
        StoredProfile Value, System.Text.Json.Nodes.JsonObject Wire, Conflict? Lineage = null);
    /// <summary>
    /// LegacySha256 is not part of the record's positional fields; Merge copies it from this
    /// device's previous snapshot.
    /// </summary>
    internal sealed record Snapshot(int Version, string DeviceId, double SavedAt, WireProfile[] Profiles, Conflict[] Conflicts, Deletion[] Deletions, Revision[] Settings)
    { internal string? LegacySha256 { get; init; } }
    /// <summary>
    /// Removed counts local profiles dropped by tombstones; ChangedSettings counts categories
    /// differing from the local export.
    /// </summary>
    internal sealed record Plan(Snapshot Snapshot, PortableProfileArchive.Plan Local, int Removed, int ChangedSettings);
}

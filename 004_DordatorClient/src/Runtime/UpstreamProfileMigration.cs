/*
 * Retires upstream presets whose mode is "local" and redirects whatever referred to them, editing
 * the parsed root in place. Apply uses MarkRetired to collect retired names from the top-level
 * presets and from custom listeners, and it drops any listener left with no presets.
 * SurvivingPresetNames then restores any name that is still defined elsewhere. Groups are
 * repaired, and each remaining retired name goes to ConfigurationEditing.RenameReferences with
 * "server" as the replacement.
 */
namespace Dordator.Client.Runtime {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json.Nodes;

    internal static class UpstreamProfileMigration {
        internal static void Apply(JsonObject root) {
            HashSet<string> retired = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> removedListeners = new HashSet<string>(StringComparer.Ordinal);
            JsonArray? presets = root["presets"] as JsonArray;
            if (presets != null) {
                MarkRetired(presets, retired);
            }

            JsonObject? listeners = root["local-listeners"] as JsonObject;
            if (listeners != null) {
                // ToArray takes a snapshot so listeners can be removed from the object during the
                // loop.
                foreach ((string name, JsonNode? value) in listeners.ToArray()) {
                    if (value is not JsonObject listener) {
                        continue;
                    }

                    JsonObject? settings = listener["mirror-settings"] as JsonObject;
                    // This runs before the mode check, so listeners of every mode lose the key.
                    settings?.Remove("transparent-handshake");

                    // The "custom" comparison is exact, unlike the case-insensitive "local" test
                    // in MarkRetired.
                    if (listener["mode"]?.ToString() != "custom") {
                        continue;
                    }

                    JsonArray? presetNames = listener["preset-names"] as JsonArray;
                    // A listener is dropped only when MarkRetired removed an entry and none
                    // remain, so a listener whose list started empty is kept.
                    if (presetNames == null || !MarkRetired(presetNames, retired) || presetNames.Count != 0) {
                        continue;
                    }

                    removedListeners.Add(name);
                    listeners.Remove(name);
                }
            }

            // With nothing retired or removed, only the handshake keys changed.
            if (retired.Count == 0 && removedListeners.Count == 0) {
                return;
            }

            // A retired name is spared from renaming when a surviving preset still carries it. For
            // example, "edge" retired from one listener but still defined in presets stays "edge".
            SurvivingPresetNames(presets, retired);
            if (listeners != null) {
                foreach (KeyValuePair<string, JsonNode?> pair in listeners) {
                    SurvivingPresetNames((pair.Value?["preset-names"]) as JsonArray, retired);
                }
            }

            // Checked after removal, this rejects a root whose presets and listeners are both
            // missing or empty.
            if ((presets == null || presets.Count == 0) && (listeners == null || listeners.Count == 0)) {
                throw new InvalidDataException("Removing every upstream preset would make the saved configuration invalid.");
            }

            // A missing group-presets array behaves as an empty one.
            JsonArray groups = root["group-presets"] as JsonArray ?? [];
            foreach (JsonObject group in groups.OfType<JsonObject>()) {
                JsonArray? groupNames = group["preset-names"] as JsonArray;
                bool groupChanged = false;
                if (groupNames != null) {
                    // Iterating in reverse keeps the remaining indices valid during RemoveAt.
                    for (int i = groupNames.Count - 1; i >= 0; --i) {
                        if (removedListeners.Contains(groupNames[i]?.ToString() ?? string.Empty)) {
                            groupNames.RemoveAt(i);
                            groupChanged = true;
                        }
                    }
                }

                // Because && binds tighter than ||, this holds when the group still names
                // listeners, when force-skip or source-data-force-skip is set and listeners
                // remain, or when force-skip or use-source-data is set and presets remain.
                bool hasUpstream = groupNames?.Count > 0
                    || (IsUpstream(group, "force-skip") || IsUpstream(group, "source-data-force-skip"))
                    && listeners?.Count > 0
                    || (IsUpstream(group, "force-skip") || IsUpstream(group, "use-source-data"))
                    && presets?.Count > 0;
                JsonArray? matching = group["presets"] as JsonArray;
                // This is evaluated before removal, so it records whether the original first entry
                // was retired.
                bool startsUpstream = matching?.Count > 0 && retired.Contains(matching[0]?.ToString() ?? string.Empty);
                bool retiredReference = false;
                if (matching != null) {
                    for (int i = matching.Count - 1; i >= 0; --i) {
                        if (retired.Contains(matching[i]?.ToString() ?? string.Empty)) {
                            matching.RemoveAt(i);
                            retiredReference = true;
                        }
                    }
                }

                // Groups that referenced nothing retired or removed stay unchanged.
                if (!retiredReference && !groupChanged) {
                    continue;
                }

                // The group is rebuilt with only its name, mode "single" and presets ["server"];
                // all other keys are discarded.
                if (group["mode"]?.ToString() == "include-only") {
                    JsonNode? target = group["name"]?.DeepClone();
                    group.Clear();
                    group["name"] = target;
                    group["mode"] = "single";
                    group["presets"] = new JsonArray(JsonValue.Create("server"));
                }
                else if (matching == null || matching.Count == 0) {
                    // A fallback is written only when no upstream is left: fallback-preset-name,
                    // or "server" when that is absent.
                    if (!hasUpstream) {
                        group["presets"] = new JsonArray(group["fallback-preset-name"]?.DeepClone()
                            ?? JsonValue.Create("server"));
                    }
                }
                else if (startsUpstream && matching.Count > 0 && matching[0]?.ToString() == "local") {
                    matching.Insert(0, JsonValue.Create("server"));
                }
            }

            // This runs last, so the group checks above still matched the original retired names.
            foreach (string name in retired) {
                ConfigurationEditing.RenameReferences(root, name, "server", false);
            }
        }

        /// <summary>
        /// Removes each object entry whose mode is "local" in any case and records its non-empty
        /// name. It returns whether anything was removed. Every object entry loses
        /// "transparent-handshake" whether or not it is kept.
        /// </summary>
        private static bool MarkRetired(JsonArray nodes, HashSet<string> retired) {
            bool changed = false;
            for (int i = nodes.Count - 1; i >= 0; --i) {
                if (nodes[i] is not JsonObject preset) {
                    continue;
                }

                preset.Remove("transparent-handshake");
                if (!string.Equals(preset["mode"]?.ToString(), "local", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                string? name = preset["name"]?.ToString();
                if (!string.IsNullOrEmpty(name)) {
                    retired.Add(name);
                }

                nodes.RemoveAt(i);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Deletes from retired the name of each object still in survivors; a null array changes
        /// nothing.
        /// </summary>
        private static void SurvivingPresetNames(JsonArray? survivors, HashSet<string> retired) {
            if (survivors == null) {
                return;
            }

            foreach (JsonObject preset in survivors.OfType<JsonObject>()) {
                retired.Remove(preset["name"]?.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// Returns true when the key's text is "remote" in any case or exactly "true"; a missing
        /// key gives false.
        /// </summary>
        private static bool IsUpstream(JsonObject group, string key) {
            return group[key]?.ToString().Equals("remote", StringComparison.OrdinalIgnoreCase) == true
                || group[key]?.ToString() == "true";
        }
    }
}

/*
 * Builds the effective configuration of a stored profile and checks it before saving.
 * PrepareSource parses the profile content. For unmanaged profiles it runs a template and groups
 * pass with the profile's own template, merges an optional subscription override over the
 * top-level keys and re-parses the result, then runs the pass again with the full settings but no
 * template. ValidateForSave calls PrepareSource, applies chains and custom rules, strips checked
 * HTTP providers from a copy and renders that copy. The remaining helpers read provider
 * definitions and strictly described JSON values, throwing InvalidDataException on shapes they do
 * not accept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using YamlDotNet.RepresentationModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using YamlDotNet.Core;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>Appends the strict-import rejection count to the user-visible warnings.</summary>
    internal static IReadOnlyList<string> ImportWarnings(ManualImportDraft draft)
    {
        // A missing summary or a count of zero or less returns the warnings unchanged; otherwise a
        // new list gets one extra line: the localized import result followed by the failure
        // details.
        var summary = draft.Summary;
        return summary == null || summary.RejectedLineCount <= 0
            ? draft.Warnings
            : [.. draft.Warnings, L.F("ImportLinkResult", summary.ImportedNodeCount, summary.RejectedLineCount) + ManualImportFailures(summary)];
    }

    /// <summary>
    /// Managed profiles get a single template and groups pass with the caller's settings and report
    /// the override as not applied. Unmanaged profiles get two passes around the optional
    /// subscription override.
    /// </summary>
    internal static EffectiveProfileSource PrepareSource(StoredProfile profile, ClientSettings settings)
    {
        var configuration = ParseImport(profile.Content);
        ProfileFileResources.Apply(profile, configuration);
        if (profile.IsManaged)
            return new(CustomRoutingRules.ApplyTemplateAndGroups(configuration, settings, true, ProfileRepository.Parse), [], false);
        var transform = profile.ProfileTransform;
        ProfileOptionsCodec.Validate(transform);
        // The first pass uses the transform's template when there is one and blanks the override,
        // groups and rules, so those three only act in the second pass at the end.
        var effectiveSettings = settings with
        {
            TemplateContent = transform?.Content ?? settings.TemplateContent,
            TemplateIncludeDirect = transform?.IncludeDirect ?? settings.TemplateIncludeDirect,
            ConfigOverride = "",
            CustomProxyGroups = "",
            CustomRules = "",
        };
        var result = CustomRoutingRules.ApplyTemplateAndGroups(configuration, effectiveSettings,
            false, ProfileRepository.Parse);
        string[] warnings = [];
        // Stays true when there is no override; it turns false only when a present override cannot
        // be parsed or re-imported.
        var applied = true;
        if (!string.IsNullOrWhiteSpace(transform?.SubscriptionOverride))
        {
            // A parse failure of these three kinds leaves overlay null and marks the override
            // ignored instead of throwing.
            JsonObject? overlay = null; try { overlay = ProfileRepository.Parse(transform.SubscriptionOverride); }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or YamlDotNet.Core.YamlException) { applied = false; }
            if (overlay != null) CustomRoutingRules.CheckSubscriptionOverlayKeys(overlay);
            if (overlay is not null)
            {
                // The merge is shallow: each top-level overlay key replaces the whole value in a
                // copy of the first-pass result, so an overlay proxies array replaces the list
                // rather than extending it.
                var merged = (JsonObject)result.DeepClone();
                foreach (var item in overlay)
                    merged[item.Key] = item.Value?.DeepClone();
                // A legal low anchor edit could otherwise make the ordinary rule pass explode the seeded input.
                if (Encoding.UTF8.GetByteCount(merged.ToJsonString()) > 16 * 1024 * 1024)
                    throw new InvalidDataException(L.T("SubscriptionOverrideTooLarge"));
                // The size check above sits outside this try, so an oversized merge throws to the
                // caller, while the failures caught here only mark the override ignored.
                try
                {
                    // This exception is raised inside the try, so a non-array proxies value ends
                    // as an ignored override, not an error.
                    if (merged.ContainsKey("proxies") && merged["proxies"] is not JsonArray)
                        throw new InvalidDataException(L.T("SubscriptionOverrideInvalid"));
                    // Re-parsing the merged JSON sends it through the same import path as fresh
                    // profile content.
                    result = ParseImport(merged.ToJsonString());
                }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or OverflowException) { applied = false; }
            }
            if (!applied) warnings = [L.T("SubscriptionOverrideIgnored")];
        }
        // The second pass keeps all of the caller's settings, including override, groups and
        // rules, but with an empty template, so only the first pass applies a template.
        result = CustomRoutingRules.ApplyTemplateAndGroups(result,
            settings with { TemplateContent = "" }, false, ProfileRepository.Parse);
        return new(result, warnings, applied);
    }

    /// <summary>
    /// Holds the prepared configuration, any warnings to show, and whether the subscription
    /// override took effect.
    /// </summary>
    internal sealed record EffectiveProfileSource(JsonObject Configuration, string[] Warnings,
        bool SubscriptionOverrideApplied);

    internal static ProfilePreparation.EffectiveProfileSource ValidateForSave(StoredProfile profile,
        ClientSettings settings)
    {
        // Intentionally before render: a blocked remote must not let the later fallback masquerade
        // as a canceled/successful action in callers that tolerate runtime preparation fallback.
        if (!profile.IsManaged) profile.SubscriptionDownload?.Validate();
        var source = PrepareSource(profile, settings);
        var configuration = ConfigurationEditing.ApplyChains(source.Configuration,
            profile.Chains, false).Configuration;
        // The deep clone lets the provider removals below work on a private copy of the
        // configuration after chains and rules.
        var runtime = (JsonObject)CustomRoutingRules.ApplyRules(configuration,
            settings.ActiveCustomRules, profile.IsManaged).DeepClone();
        // When a provider section is present, it must be an object whose entries are all objects;
        // anything else throws.
        foreach (var section in new[] { "proxy-providers", "rule-providers" }) if (runtime[section] is not null)
        {
            if (runtime[section] is not JsonObject entries) throw new InvalidDataException(L.T("ProviderParseFailed"));
            // Only marked HTTP providers are removable. A local/unmarked provider stays a visible fatal boundary.
            foreach (var entry in entries.ToArray())
            {
                if (entry.Value is not JsonObject { } provider) throw new InvalidDataException(L.T("ProviderParseFailed"));
                // Entries marked inline are kept. Entries marked http must carry a url; their
                // address and headers are checked and the entry is removed. Any other marking, or
                // a missing url, throws. For example, meta http with no url throws, while meta
                // inline stays in the rendered copy.
                var type = provider["meta"]?.GetValue<string>();
                if (type == "inline") continue;
                var url = type == "http" ? provider["url"]?.GetValue<string>() : null;
                if (url is null) throw new InvalidDataException(L.T("ProviderParseFailed"));
                ProviderAddress(url, profile.IsManaged); ProviderHeaders(provider["header"]); entries.Remove(entry.Key);
            }
        }
        // Rendering the stripped copy is the last step and its output is not used; the caller gets
        // the prepared source from before chains and rules.
        ProfileRepository.Render(profile with { Content = runtime.ToJsonString() }, settings);
        return source;
    }
    internal static bool IsHttpProviderDefinition(JsonObject definition)
    {
        // True only for definitions marked http that pass the proxy-providers declaration check.
        // An InvalidDataException from that check gives false; other exceptions propagate.
        if (Text(definition, "meta", "") != "http") return false;
        try { ValidateHttpProviderDeclaration("proxy-providers", definition, true); return true; }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// True when the value is an array with at least one object whose kind and meta are both
    /// non-blank strings. Numbers or other non-string values in those fields do not count.
    /// </summary>
    internal static bool HasEffectiveDomainSetEntries(JsonNode? value) => value is JsonArray items
        && items.OfType<JsonObject>().Any(node => node["kind"] is JsonValue entryKind
        && entryKind.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
        && node["meta"] is JsonValue entryData && entryData.TryGetValue<string>(out var entry)
        && !string.IsNullOrWhiteSpace(entry));

    internal static JsonObject? ProviderEntry(JsonObject config, ProfileChainItem rule)
    {
        // A missing path returns null. Otherwise the first object is returned that has a non-empty
        // filter, a data locator equal to the rule source, and header values matching the rule's
        // entry header in the same order.
        var entries = (config["proxy-providers"]?[rule.EntryProvider]?["providers"] as JsonArray);
        return entries is null ? null : entries.OfType<JsonObject>().FirstOrDefault(
            item => { var definition = item["data"] as JsonObject;
                // When data is absent, the locator is read from an empty object, so it compares as
                // an empty string.
                return Text(item, "filter", "") is { Length: > 0 } matched
                && Text(definition ?? [], "locator", "") == rule.Source
                && Values(definition?["header"]).SequenceEqual(ProviderHeaders(rule.EntryHeader)); }
            );
    }
    /// <summary>
    /// The message is the key string itself, not the L.T lookup used elsewhere in this class.
    /// </summary>
    internal static InvalidDataException ProviderParseFailed() => new("ProviderParseFailed");
    internal static Dictionary<string, JsonElement> DescribedFields(JsonElement value, string? allowed)
    {
        if (value.ValueKind != JsonValueKind.Object) throw ProviderParseFailed();
        // allowed is a space-separated list of accepted names, and null accepts any name. An
        // unknown name throws, and so does a name repeated in the raw JSON, because
        // EnumerateObject yields duplicates. For example, allowed "url header" with a field path
        // throws.
        var names = allowed?.Split(' ').ToHashSet(StringComparer.Ordinal);
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var field in value.EnumerateObject())
            if (names is not null && !names.Contains(field.Name) || !fields.TryAdd(field.Name, field.Value)) throw ProviderParseFailed();
        return fields;
    }
    /// <summary>
    /// Strings are returned as is. With numeric set, a number that parses to a long is normalized,
    /// so 1.0 becomes 1, while 1.5 or a value beyond long range keeps its raw text. Every other
    /// kind throws, and so does a number when numeric is not set.
    /// </summary>
    internal static string? DescribedText(JsonElement value, bool numeric = false) => value.ValueKind
        == JsonValueKind.String ? value.GetString()
        : numeric && value.ValueKind == JsonValueKind.Number
            ? value.GetRawText() is var raw && long.TryParse(raw, NumberStyles.AllowLeadingSign
                | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out var number) ? number.ToString(CultureInfo.InvariantCulture) : raw
        : throw ProviderParseFailed();
    /// <summary>
    /// Accepts only a JSON number that parses to a long with no fractional part, so 2.0 gives 2,
    /// and 2.5 or an out-of-range value throws.
    /// </summary>
    internal static long DescribedNumber(JsonElement value) => value.ValueKind
        == JsonValueKind.Number && long.TryParse(value.GetRawText(), NumberStyles.AllowLeadingSign
            | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out var number) ? number : throw ProviderParseFailed();
    /// <summary>
    /// Carries only an index, read back through SourceIndex; no message is set.
    /// </summary>
    internal sealed class NodeSourceException(int index) : Exception
    { public int SourceIndex { get; } = index; }
}

using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text;
using Dordator.Client.UI;
using Dordator.Client.Localization;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using System;
using System.Net.Http;
using Dordator.Shared;
using System.Security.Cryptography;

namespace Dordator.Client.Runtime;
/// <summary>
/// Normalizes imported profile content before it is persisted and prepares
/// the effective configuration that runs at activation time.
/// </summary>
public static partial class ProfilePreparation
{
    /// <summary>
    /// A 16 MiB limit (16 × 1024 × 1024) on the UTF-8 byte count, checked on the trimmed input and
    /// again on the configuration generated from share links.
    /// </summary>
    const int MaximumBytes = 16777216;
    const int MaximumProviderBytes = 16777216;

    /// <summary>
    /// Passes when proxies is an array or proxy-providers is an object, but fails if either key is
    /// present with the wrong type. For example, an empty proxies object fails even beside valid
    /// providers, and a key present with a null value also fails.
    /// </summary>
    internal static void CheckSubscriptionSource(JsonObject source)
    {
        if ((source[CoreKeys.Proxies] is not JsonArray && source[CoreKeys.ProxyProviders] is not JsonObject) ||
            (source.ContainsKey(CoreKeys.Proxies) && source[CoreKeys.Proxies] is not JsonArray) ||
            (source.ContainsKey(CoreKeys.ProxyProviders) && source[CoreKeys.ProxyProviders] is not JsonObject))
            throw new InvalidDataException(L.T("Subscriptions must contain an array of provider entries, an object of inline nodes, or both."));
    }

    /// <summary>
    /// After the shape check, passes if the inline nodes count as managed, or if any provider with
    /// a non-blank name is an object holding a local resource; otherwise it throws.
    /// </summary>
    internal static void CheckManagedSubscriptionSource(JsonObject source)
    {
        CheckSubscriptionSource(source);
        if (HasInlineManagedNodes(source)) return;
        if (source[CoreKeys.ProxyProviders] is JsonObject providers && providers.Any(static p => !string.IsNullOrWhiteSpace(p.Key)
            && p.Value is JsonObject provider && HasLocalResource(provider))) return;
        throw new InvalidDataException(L.T("Managed subscription does not contain any importable nodes."));
    }

    /// <summary>
    /// True when the proxies value holds a local resource; failing that, true only if some provider
    /// has type file and its path holds a local resource.
    /// </summary>
    internal static bool HasInlineManagedNodes(JsonObject source)
    {
        if (!HasLocalResource(source[CoreKeys.Proxies])) return source[CoreKeys.ProxyProviders] is JsonObject providers && providers.Any(static p => p.Value is JsonObject provider
            && Text(provider, CoreKeys.Type, string.Empty) == CoreKeys.File && HasLocalResource(provider[CoreKeys.Path]));
        return true;
    }
    /// <summary>Normalizes a profile body, preserving supplied rules and groups.</summary>
    public static string Normalize(string input) => ParseImport(input).ToJsonString();

    /// <summary>Parses a supported profile body or recognized node share link into a configuration.</summary>
    public static JsonObject ParseImport(string input)
    {
        // The emptiness check looks at the raw input, while the size limit is measured on the
        // trimmed text that is parsed afterwards.
        if (string.IsNullOrWhiteSpace(input) || Encoding.UTF8.GetByteCount(input.Trim()) > MaximumBytes) throw new InvalidDataException(L.T("Profile is empty or too large"));
        var text = input.Trim();
        var shareLines = text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith('#')).ToArray();
        if (shareLines.Length > 0 && Regex.IsMatch(shareLines[0], @"^(?:[a-z][a-z0-9+.-]*:)?//", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            var imported = new JsonArray();
            // This pair is passed by reference into each line's ParseShareLinks call, so its state
            // carries from one link line to the next.
            long exportedPriority = 0;
            bool hasExportedPriority = false;
            for (var lineIndex = 0; lineIndex < shareLines.Length; lineIndex++)
            {
                try
                {
                    foreach (var node in ParseShareLinks(shareLines[lineIndex], null, ref exportedPriority, ref hasExportedPriority)) imported.Add(node);
                }
                catch (Exception ex) when (ex is InvalidDataException or FormatException or ArgumentException or JsonException)
                {
                    // The reported number counts only kept lines, so blank and # lines are
                    // skipped; the cause's text is appended only for InvalidDataException.
                    throw new InvalidDataException(L.F("Share line {0} is invalid", lineIndex + 1) + (ex is InvalidDataException ? ": " + ex.Message : string.Empty));
                }
            }
            // Link imports rename duplicate names instead of rejecting them, then the generated
            // configuration is measured against the size limit again.
            var configuration = NodeConfiguration(imported, true);
            if (Encoding.UTF8.GetByteCount(configuration.ToJsonString()) > MaximumBytes) throw new InvalidDataException(L.T("Profile is too large"));
            return configuration;
        }
        // Base64 is tried only for text that starts with neither brace nor bracket and contains no
        // colon, and the decoded text must contain a newline; otherwise parsing falls through to
        // the YAML path. Decoded text re-enters ParseImport, so it may itself be links or base64.
        if (!text.StartsWith('{') && !text.StartsWith('[') && !text.Contains(':'))
        {
            var decoded = TryBase64(text);
            if (decoded != null && decoded.Contains('\n')) return ParseImport(decoded);
        }
        if (text.StartsWith('['))
        {
            // Inline JSON node arrays are untrusted remote payloads too; keep
            // their nesting depth on the same bounds as provider payloads.
            var nodes = (JsonNode.Parse(text, null, new JsonDocumentOptions { MaxDepth = 40 }) as JsonArray)
                ?? throw new InvalidDataException(L.T("Profile must be a YAML object, node array, base64 node links or share links"));
            return NodeConfiguration(nodes, false);
        }
        if (text.StartsWith("ssd://", StringComparison.Ordinal))
        {
            // Each line becomes a YAML list item under servers, and the node array is then read
            // from the parsed document's proxies entry.
            var document = ProfileRepository.Parse("servers:\n" + string.Join('\n', text.Split('\n').Select(line => "- " + line)));
            return NodeConfiguration(document[CoreKeys.Proxies] as JsonArray ?? throw new InvalidDataException(L.T("Profile must be a YAML object, node array, base64 node links or share links")), false);
        }
        var source = ProfileRepository.Parse(text);
        // An object with scalar name and type and none of the four section keys is taken as one
        // bare node and wrapped like a node array.
        if (source[CoreKeys.Name] is JsonValue && source[CoreKeys.Type] is JsonValue && new[] { CoreKeys.Proxies, CoreKeys.ProxyProviders, CoreKeys.ProxyGroups, CoreKeys.Rules }.All(name => !source.ContainsKey(name)))
        {
            var servers = source.DeepClone();
            return NodeConfiguration(new JsonArray(servers), false);
        }
        // Any other document must have at least one of these four sections, even if it has only
        // groups or rules.
        if (new[] { CoreKeys.Proxies, CoreKeys.ProxyProviders, CoreKeys.ProxyGroups, CoreKeys.Rules }.All(name => !source.ContainsKey(name)))
            throw new InvalidDataException(L.T("Profile must define at least one of proxies, proxy-providers, tunnels or listeners"));
        // A supplied proxies array is validated without renaming, so duplicate names throw; the
        // other sections are returned untouched.
        if (source[CoreKeys.Proxies] is { } proxies) if (proxies is not JsonArray nodeArray) throw new InvalidDataException(L.T("Profile proxies field must be a node array")); else ValidateNodes(nodeArray, false);
        return source;
    }

    /// <summary>
    /// Builds a minimal runnable configuration. For nodes A and B it yields proxies [A, B], a group
    /// Proxy of type select listing [A, B, Direct], and rules [Match].
    /// </summary>
    static JsonObject NodeConfiguration(JsonArray nodes, bool renameDuplicates)
    {
        if (nodes.Count == 0) throw new InvalidDataException(L.T("Profile imported no runnable nodes"));
        // ValidateNodes writes names and ports back into the nodes, so working on a clone leaves
        // the caller's array as it was.
        var proxies = (JsonArray)nodes.DeepClone();
        ValidateNodes(proxies, renameDuplicates);
        var names = new JsonArray([.. proxies.Select(x => JsonValue.Create(x[CoreKeys.Name]!.GetValue<string>()))])
        {
            CoreKeys.Direct
        };
        return new()
        {
            [CoreKeys.Proxies] = proxies,
            [CoreKeys.ProxyGroups] = new JsonArray(new JsonObject { [CoreKeys.Name] = CoreKeys.Proxy, [CoreKeys.Type] = CoreKeys.Select, [CoreKeys.Proxies] = names }),
            [CoreKeys.Rules] = new JsonArray(CoreKeys.Match)
        };
    }

    static void ValidateNodes(JsonArray nodes, bool renameDuplicates)
    {
        // Direct and Reject are seeded first, so a node using either name counts as a duplicate;
        // with renaming, a node named Direct becomes Direct 2.
        var names = new HashSet<string>(StringComparer.Ordinal) { CoreKeys.Direct, CoreKeys.Reject };
        var renamedNames = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            if (node is not JsonObject item || item[CoreKeys.Type] is not JsonValue) throw new InvalidDataException(L.T("Profile duplicate or unsupported node entry"));
            var nodeName = Text(item, CoreKeys.Name, string.Empty);
            // Names are trimmed only in renaming mode; otherwise surrounding spaces stay part of
            // the name.
            if (renameDuplicates) nodeName = nodeName.Trim();
            if (string.IsNullOrWhiteSpace(nodeName) || nodeName.Any(char.IsControl)) throw new InvalidDataException(L.T("Profile contains incomplete node data"));
            if (!names.Add(nodeName))
            {
                if (!renameDuplicates) throw new InvalidDataException(L.T("Subscription contained duplicate node names"));
                var baseName = nodeName;
                // A per-base-name counter starts at 2. Three nodes named A become A, A 2 and A 3.
                // If A 2 was already taken, the loop skips to A 3 and stores 4 for the next A.
                var nextOrdinal = renamedNames.GetValueOrDefault(baseName, 2);
                do nodeName = baseName + ' ' + nextOrdinal++;
                while (!names.Add(nodeName));
                renamedNames[baseName] = nextOrdinal;
            }
            item[CoreKeys.Name] = nodeName;
            // A present local port is replaced by the result of Integer, bounded to 1–65535, which
            // reads the node's string form.
            if (item[CoreKeys.SsLocalPort] is { } portValue) item[CoreKeys.SsLocalPort] = Integer(portValue.ToString(), CoreKeys.SsLocalPort, 1, 65535);
        }
    }

    static string RenderMaterialized(
        StoredProfile profile,
        ClientSettings settings,
        JsonObject root)
    {
        // Applies the profile's chains and then the active custom rules to the given root, then
        // renders a copy of the profile whose content is the result. The record's with expression
        // leaves the stored profile unchanged.
        var configuration = CustomRoutingRules.ApplyRules(
            ConfigurationEditing.ApplyChains(root, profile.Chains, false, null).Configuration,
            settings.ActiveCustomRules,
            profile.IsManaged);
        return ProfileRepository.Render(
            profile with { Content = configuration.ToJsonString() },
            settings);
    }

    /// <summary>Compares the configuration which is running with a freshly materialized configuration to determine whether the resulting proxies have changed.</summary>
    internal static string? RebuildProviderChains(
        StoredProfile profile,
        ClientSettings settings,
        string runningConfiguration,
        string refreshedConfiguration)
    {
        // Only enabled chains whose exit is a provider rather than an inline exit node matter;
        // null means there is nothing to rebuild or the proxies did not change.
        var providerChains = profile.Chains
            .Where(r => r.IsEnabled && r.ExitNodeJson is "" && r.ExitProvider != null).ToArray();
        if (providerChains.Length == 0) return null;

        var running = JsonNode.Parse(runningConfiguration)!.AsObject();
        var candidate = JsonNode.Parse(refreshedConfiguration)!.AsObject();
        if (!providerChains.Any(rule => rule.ExitProvider!.StartsWith("subscription:"))) return null;
        // Starts from the prepared source and overlays the refreshed proxy-provider and
        // rule-provider sections, so the comparison reflects only refreshed provider payloads.
        var resources = PrepareSource(profile, settings).Configuration;
        foreach (var name in new[] { CoreKeys.ProxyProviders, CoreKeys.RuleProviders })
        {
            var provider = candidate[name];
            if (provider != null) resources[name] = provider.DeepClone();
        }
        var result = RenderMaterialized(profile, settings, resources);
        return JsonNode.DeepEquals(running[CoreKeys.Proxies], JsonNode.Parse(result)![CoreKeys.Proxies]) ? null : result;
    }

    /// <summary>
    /// Any parse failure counts as having no HTTP providers.
    /// </summary>
    internal static bool HasHttpNodeSources(string content)
    {
        try
        {
            var root = ParseImport(content);
            return root[CoreKeys.ProxyProviders] is JsonObject providers && providers.Any(p =>
                p.Value is JsonObject provider && Text(provider, CoreKeys.Type, string.Empty) == CoreKeys.Http);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or YamlException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Ignores HTTP providers backed by the profile's own file resources. If preparation fails, it
    /// instead reports whether any owned file resource sits in the proxy-provider section.
    /// </summary>
    internal static bool HasHttpNodeSources(StoredProfile profile, ClientSettings settings)
    {
        try
        {
            var owned = OwnedFileSourceIds(profile);
            var root = PrepareSource(profile, settings).Configuration;
            return root[CoreKeys.ProxyProviders] is JsonObject providers && providers.Any(p =>
                p.Value is JsonObject provider && Text(provider, CoreKeys.Type, string.Empty) == CoreKeys.Http
                && !owned.Contains(new(CoreKeys.ProxyProviders, p.Key)));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or YamlException or InvalidOperationException)
        {
            try { return OwnedFileSourceIds(profile).Any(id => id.Section == CoreKeys.ProxyProviders); }
            catch (Exception fallback) when (fallback is InvalidDataException or JsonException or YamlException or InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// Returns an empty set when the profile has no file resources; otherwise it parses the stored
    /// content, so parse errors propagate to the caller.
    /// </summary>
    internal static HashSet<ProviderSourceId> OwnedFileSourceIds(StoredProfile profile)
        => profile.FileResources is { Count: > 0 }
            ? [.. ProfileFileResources.Active(profile, ParseImport(profile.Content)).Select(r => new ProviderSourceId(r.Section, r.Name))]
            : [];

    /// <summary>
    /// Applies the same filter as HasHttpNodeSources, but returns the matching provider ids; the
    /// set is empty when there is no provider object.
    /// </summary>
    internal static HashSet<ProviderSourceId> NodeRefreshTargets(StoredProfile profile, ClientSettings settings)
    {
        var providers = PrepareSource(profile, settings).Configuration[CoreKeys.ProxyProviders] as JsonObject;
        var owned = OwnedFileSourceIds(profile);
        return [.. providers != null
            ? providers.Where(pair => pair.Value is JsonObject provider
                && Text(provider, CoreKeys.Type, string.Empty) == CoreKeys.Http
                && !owned.Contains(new(CoreKeys.ProxyProviders, pair.Key)))
                .Select(pair => new ProviderSourceId(CoreKeys.ProxyProviders, pair.Key))
            : []];
    }

    /// <summary>
    /// The two tests are independent: some enabled chain must have an entry provider, and any
    /// chain's rule nodes must include one of the targets.
    /// </summary>
    internal static bool RefreshesProviderEntryChain(StoredProfile profile, IReadOnlySet<ProviderSourceId> targets)
        => profile.Chains.Any(r => r.IsEnabled && r.EntryProvider != null)
            && profile.Chains.Any(r => Chains.RuleNodes(r).Any(id => targets.Contains(id)));

    /// <summary>
    /// Returns true if the policy rejects the payload change. Otherwise it is true when any enabled
    /// entry-provider chain's provider differs between the running configuration and the
    /// file-resource content. The provider key is the second colon-separated segment, so file:home
    /// gives home, and empty content compares against null.
    /// </summary>
    internal static bool ProviderChainNeedsRestart(StoredProfile profile, string runningConfiguration, string rebuiltConfiguration)
    {
        var before = CoreConfigurationPolicy.Validate(runningConfiguration);
        try { CoreConfigurationPolicy.ValidateProviderPayloadChange(before, rebuiltConfiguration); }
        catch (InvalidDataException) { return true; }
        return profile.Chains
            .Where(rule => rule.IsEnabled && rule.EntryProvider != null)
            .Any(rule => !JsonNode.DeepEquals(JsonNode.Parse(runningConfiguration)![CoreKeys.ProxyProviders]![rule.EntryProvider!.Split(':')[1]],
                ProfileFileResources.Content(profile) is var source && source.Length > 0 ? ParseImport(source)[CoreKeys.ProxyProviders]![rule.EntryProvider.Split(':')[1]] : null));
    }

}

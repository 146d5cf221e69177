/*
 * Determines which concrete proxy nodes can serve as the exit of a chain and produces standalone
 * JSON for them. Candidates come from top-level outbounds, from inline providers whose payload is
 * filtered and renamed by ProviderMembers, and from inventory entries for other providers. Choices
 * lists these candidates, and Resolve demands exactly one match for a rule. MaterializeMember and
 * MaterializeEntryProvider bake a provider's detour and override settings into node copies, and
 * CyclicEntries finds chain rules whose entry-to-exit links loop back on themselves.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Resolves chain exit nodes from the configuration and the node inventory.</summary>
internal static class ChainNodeReferences
{
    /// <summary>
    /// Bounds every regex call in ProviderMembers; a match that runs longer than this skips the
    /// node for that pass.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// True for a non-empty type that, after invariant lowercasing, is none of the listed group,
    /// routing or blocking kinds; only such nodes count as exit candidates.
    /// </summary>
    private static bool Physical(string type)
    {
        var lower = type.ToLowerInvariant();
        return lower.Length > 0 &&
            lower != Protocols.Dns &&
            lower != Protocols.Pass &&
            lower != Protocols.Relay &&
            lower != Protocols.Direct &&
            lower != Protocols.Reject &&
            lower != Protocols.Select &&
            lower != Protocols.Reroute &&
            lower != Protocols.UrlTestCompact &&
            lower != Protocols.Fallback &&
            lower != Protocols.Selector &&
            lower != Protocols.UrlTest &&
            lower != Protocols.Compatible &&
            lower != Protocols.LoadBalanceCompact &&
            lower != Protocols.RejectDrop &&
            lower != Protocols.LoadBalance;
    }

    internal static ChainExitChoice[] Choices(JsonObject source, IReadOnlyList<NodeInventoryTarget> inventory)
    {
        var choices = ConfigurationEditing.Objects(source[EditorConfigKeys.Outbounds])
            .Where(node => Physical(ConfigurationEditing.Text(node, EditorConfigKeys.Type)))
            .Select(node => new ChainExitChoice(ConfigurationEditing.Text(node, EditorConfigKeys.Tag), null)).ToList();
        if (source[EditorConfigKeys.Providers] is JsonObject providers)
            foreach (var pair in providers)
                if (pair.Value is JsonObject provider)
                {
                    // An inline provider offers only final names that occur once, since two raw
                    // tags renamed to the same name make that name ambiguous. Other provider types
                    // take their members from the inventory.
                    if (ConfigurationEditing.Text(provider, EditorConfigKeys.Type) == "inline")
                        choices.AddRange(ProviderMembers(provider).Where(n => Physical(ConfigurationEditing.Text(n.Item2, EditorConfigKeys.Type)))
                            .GroupBy(n => n.Item1, StringComparer.Ordinal).Where(g => g.Count() == 1).Select(g => new ChainExitChoice(g.Key, pair.Key)));
                    else
                        choices.AddRange(inventory.Where(t => t.Provider == pair.Key && Physical(t.Protocol))
                            .Select(t => new ChainExitChoice(t.Name, pair.Key)));
                }
        // Empty names are dropped, and duplicates are removed by ChainExitChoice equality.
        return choices.Where(o => o.Name.Length > 0).Distinct().ToArray();
    }

    /// <summary>Returns the single concrete exit node of the rule, or throws when it is missing or ambiguous.</summary>
    internal static JsonObject Resolve(JsonObject source, ProfileChainItem rule, IReadOnlyList<NodeInventoryTarget> editorInventory)
    {
        var providerName = rule.ExitProvider;
        if (providerName is null)
        {
            // With no exit provider, an exit named like a provider-less entry gives no distinct
            // exit, so it is rejected before any lookup.
            if (rule.EntryProvider is null && rule.EntryName == rule.ExitName) throw new InvalidDataException(L.T("NetworkExplorerChainExitMeaningMissing"));
            // Take(2) is enough to tell one match from several; a second match falls through to
            // the throw.
            var global = ConfigurationEditing.Objects(source[EditorConfigKeys.Outbounds])
                .Where(n => ConfigurationEditing.Text(n, EditorConfigKeys.Tag) == rule.ExitName && Physical(ConfigurationEditing.Text(n, EditorConfigKeys.Type)))
                .Take(2).ToArray();
            if (global.Length == 1) return (JsonObject)global[0].DeepClone();
        }
        else if (source[EditorConfigKeys.Providers] is JsonObject providers && providers[providerName] is JsonObject provider)
        {
            // A default provider tries the inventory first, which yields only tag and type; when
            // the inventory has no usable entry, the payload members are searched below.
            if (ConfigurationEditing.Text(provider, EditorConfigKeys.Type) == "default")
            {
                var d = editorInventory?.SingleOrDefault(t => t.Provider == providerName && t.Name == rule.ExitName);
                if (d is not null && Physical(d.Protocol)) return new() { [EditorConfigKeys.Tag] = d.Name, [EditorConfigKeys.Type] = d.Protocol };
            }
            var members = ProviderMembers(provider).Where(n => n.Item1 == rule.ExitName && Physical(ConfigurationEditing.Text(n.Item2, EditorConfigKeys.Type))).Take(2).ToArray();
            if (members.Length == 1) return MaterializeMember(provider, members[0].Item1, members[0].Item2);
        }
        // Reached for an unknown provider and for zero or several matches.
        throw new InvalidDataException(L.T("NetworkExplorerChainExitNotSingleConcreteNode"));
    }

    private static JsonObject MaterializeMember(JsonObject provider, string name, JsonObject original)
    {
        // The clone keeps the provider's payload unchanged.
        var output = (JsonObject)original.DeepClone();
        output[EditorConfigKeys.Tag] = name;
        var transport = ConfigurationEditing.Text(provider, EditorConfigKeys.Detour);
        if (transport is { Length: > 0 }) output[EditorConfigKeys.Detour] = transport;
        // Whitelisted override keys are copied after the provider detour, so an override detour
        // wins over the provider's own.
        if (provider[EditorConfigKeys.Override] is JsonObject overrides)
            foreach (var field in overrides)
                if (field.Key is EditorConfigKeys.Tfo or EditorConfigKeys.Udp or EditorConfigKeys.UdpOverTcp or EditorConfigKeys.Detour or EditorConfigKeys.SkipCertVerify or EditorConfigKeys.NetworkInterface or EditorConfigKeys.Mptcp or EditorConfigKeys.Up or EditorConfigKeys.Down or EditorConfigKeys.IpVersion) output[field.Key] = field.Value?.DeepClone();
        return output;
    }

    /// <summary>
    /// Rewrites the provider in place, so its payload lists the final members and its filter
    /// settings are gone.
    /// </summary>
    internal static void MaterializeEntryProvider(JsonObject provider, string name, IReadOnlyList<NodeInventoryTarget> inventory)
    {
        // For an inline provider, ToArray materializes every member before the payload is
        // replaced, so the old payload is fully read first.
        if (ConfigurationEditing.Text(provider, EditorConfigKeys.Type) == "default")
        {
            // Without an inventory, or when none of its entries names this provider, the provider
            // is left as it was.
            if (inventory is null) return;
            var members = inventory.Where(t => t.Provider == name).Select(t => (JsonNode)new JsonObject { [EditorConfigKeys.Tag] = t.Name, [EditorConfigKeys.Type] = t.Protocol }).ToArray();
            if (members.Length == 0) return;
            provider[EditorConfigKeys.Payload] = new JsonArray(members);
        }
        else if (ConfigurationEditing.Text(provider, EditorConfigKeys.Type) == "inline")
            provider[EditorConfigKeys.Payload] = new JsonArray(ProviderMembers(provider)
                .Select(n => (JsonNode)MaterializeMember(provider, n.Item1, n.Item2)).ToArray());
        else return;
        // Removal happens only after a payload was rebuilt. The new payload already reflects the
        // filters, detour and overrides, so keeping these keys would apply them again to renamed
        // entries.
        foreach (var key in new[] { EditorConfigKeys.Filter, EditorConfigKeys.ExcludeFilter, EditorConfigKeys.ExcludeType, EditorConfigKeys.Detour, EditorConfigKeys.Override })
            provider.Remove(key);
    }

    /// <summary>
    /// Yields each surviving payload node with its final name: filtered by type and patterns,
    /// renamed by rules, then given a prefix and suffix.
    /// </summary>
    private static IEnumerable<(string, JsonObject)> ProviderMembers(JsonObject provider)
    {
        // Holds the raw tags already yielded; a node matching several filter patterns is emitted
        // once, under the first pattern it matches.
        var raws = new HashSet<string>(StringComparer.Ordinal);
        var ignored = ConfigurationEditing.Text(provider, EditorConfigKeys.ExcludeType).Split('|', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var replacement = provider[EditorConfigKeys.Override] as JsonObject;
        var restrictions = ConfigurationEditing.Text(provider, EditorConfigKeys.ExcludeFilter).Split('`', StringSplitOptions.RemoveEmptyEntries);
        // Empty entries are kept, so an empty filter yields one empty pattern that accepts every
        // tag. For example, "HK`JP" gives two passes, with HK members first and JP members after.
        var expressions = ConfigurationEditing.Text(provider, EditorConfigKeys.Filter).Split('`', StringSplitOptions.None);
        for (var e = 0; e < expressions.Length; e++)
        {
            var pattern = expressions[e];
            foreach (var node in ConfigurationEditing.Objects(provider[EditorConfigKeys.Payload]))
            {
                var raw = ConfigurationEditing.Text(node, EditorConfigKeys.Tag);
                if (raw.Length == 0 || ignored.Contains(ConfigurationEditing.Text(node, EditorConfigKeys.Type)) || raws.Contains(raw)) continue;
                // An invalid pattern or a match over RegexTimeout skips the node for this pass
                // only; the node is not recorded, so a later pass may still emit it.
                var emitted = raw;
                try
                {
                    // && binds tighter than ||, so exclude patterns apply even when the pass has
                    // no filter pattern.
                    if (pattern.Length > 0 && !Regex.IsMatch(raw, pattern, RegexOptions.CultureInvariant, RegexTimeout) ||
                        restrictions.Any(p => Regex.IsMatch(raw, p, RegexOptions.CultureInvariant, RegexTimeout))) continue;
                    // Rename rules run in order, each on the previous result.
                    foreach (var rule in ConfigurationEditing.Objects(replacement?[EditorConfigKeys.ProxyName]))
                        emitted = Regex.Replace(emitted, ConfigurationEditing.Text(rule, EditorConfigKeys.Pattern), ConfigurationEditing.Text(rule, EditorConfigKeys.Replacement), RegexOptions.CultureInvariant, RegexTimeout);
                }
                catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException) { continue; }
                raws.Add(raw);
                // A missing prefix or suffix concatenates as empty. Deduplication uses the raw
                // tag, so distinct nodes may share an emitted name; callers handle that by
                // counting matches.
                yield return (replacement?[EditorConfigKeys.AdditionalPrefix]?.GetValue<string>() + emitted + (replacement?[EditorConfigKeys.AdditionalSuffix]?.GetValue<string>()), node);
            }
        }
    }

    /// <summary>
    /// Returns every entry that lies on a loop of entry-to-exit links among enabled rules.
    /// </summary>
    internal static HashSet<ChainExitChoice> CyclicEntries(IReadOnlyList<ProfileChainItem> rules)
    {
        // Only rules whose ExitNodeJson is an empty string, not null, take part; when one entry
        // has several rules, the first decides its exit.
        var byEntry = rules.Where(r => r.IsEnabled && r.ExitNodeJson?.Length == 0).GroupBy(r => r.Entry).ToDictionary(g => g.Key, g => new ChainExitChoice(g.First().ExitName, g.First().ExitProvider));
        // Shared across roots, so each entry is walked at most once overall.
        var verified = new HashSet<ChainExitChoice>();
        var result = new HashSet<ChainExitChoice>();
        foreach (var root in byEntry.Keys)
        {
            var path = new List<ChainExitChoice>();
            var current = root;
            while (byEntry.TryGetValue(current, out var next) && verified.Add(current))
            {
                path.Add(current);
                current = next;
            }
            // The walk stops at a missing link or an already visited entry; if that entry is on
            // this path, the tail from it is the loop. For example, A→B, B→C, C→B gives path A,B,C
            // ending at B, so B and C are added. A walk ending at an entry from an earlier walk
            // finds it outside its path and adds nothing.
            var loop = path.IndexOf(current);
            if (loop >= 0) result.UnionWith(path.Skip(loop));
        }
        return result;
    }
}

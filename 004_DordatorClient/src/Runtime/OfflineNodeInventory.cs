/*
 * Builds an offline picture of a profile's proxy groups, their members and the nodes behind them
 * from stored configuration, so groups can be shown and pre-selected without a running core.
 * Build, EffectiveRevision and FromDownloadedNodeSources share one pipeline: prepare the profile
 * source, apply chains, apply custom routing rules. Describe turns the result into Metadata, while
 * Capture describes a running core's configuration and overlays the groups the core reports.
 * Present combines Metadata with stored choices into group state and node rows. SHA-256 hashes of
 * serialized inputs act as revisions, letting Build reuse matching live Metadata and Describe
 * reuse resolved file providers.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.UI;
using Dordator.Shared;
using AppLanguageCore = Dordator.Client.I18n.LanguageCore;

namespace Dordator.Client.Runtime;

internal static class OfflineNodeInventory
{
    /// <summary>
    /// Names accepted as group members, policy references and terminal entries without being nodes
    /// or groups; such members map to a null target id.
    /// </summary>
    private static readonly HashSet<string> Builtins = new(StringComparer.Ordinal)
    { AppLanguageCore.Direct, AppLanguageCore.Reject, AppLanguageCore.GlobalProxy, AppLanguageCore.GlobalMatch, AppLanguageCore.FinalFallback, AppLanguageCore.Pass };
    /// <summary>
    /// Compares raw UTF-8 bytes, which orders names by code point rather than by UTF-16 code unit;
    /// this fixes the order in which all-node and all-provider members are appended.
    /// </summary>
    private static readonly IComparer<string> CoreNameOrder = Comparer<string>.Create((left, right) =>
        System.Text.Encoding.UTF8.GetBytes(left).AsSpan().SequenceCompareTo(System.Text.Encoding.UTF8.GetBytes(right)));

    /// <summary>
    /// Targets holds every addressable node, top-level and provider-scoped, made unique by id in
    /// Describe; each Group keeps its member-to-target map.
    /// </summary>
    internal sealed record Metadata(
        string EffectiveRevision,
        NodeInventoryTarget[] Targets,
        NodeInventoryProvider[] Providers,
        Group[] Groups,
        string[] RuleTargets,
        string? TerminalTarget)
    {
        /// <summary>
        /// Hash from ProviderRevision; Build compares it to decide whether resolved file providers
        /// may be carried over. Empty until Describe sets it.
        /// </summary>
        internal string ProviderRevision { get; init; } = string.Empty;
    }

    /// <summary>
    /// Targets maps each member name to a target id, or to null for built-ins, other groups, and
    /// provider members listed after an unavailable provider; key order is member order.
    /// </summary>
    internal sealed record Group(NodeGroupItem Item, IReadOnlyDictionary<string, string?> Targets);
    /// <summary>
    /// Revision is computed by Present over structure only, so selection changes leave it
    /// unchanged.
    /// </summary>
    internal sealed record Result(Metadata Metadata, NodeGroupState Grouping, NodeItem[] Rows, string Revision);

    /// <summary>
    /// Depends only on profile identity and the providers section, so cached provider results
    /// survive edits to groups or rules.
    /// </summary>
    internal static string ProviderRevision(StoredProfile profile, JsonObject source) =>
        Hash(new { profile.Id, profile.AccountScope, Providers = source[AppFieldCore.Providers] });

    /// <summary>
    /// A JSON array keeps the parts apart: top-level node A becomes [null,"A"] and A under provider
    /// p becomes ["p","A"], and quotes or commas inside names cannot make two different pairs
    /// equal.
    /// </summary>
    internal static string TargetId(string? provider, string name) =>
        JsonSerializer.Serialize(new[] { provider, name });

    /// <summary>
    /// The inventory target that a group's member stands for: the target the group recorded for
    /// it, else the top-level node of that name.
    /// </summary>
    internal static string ConnectionTarget(IReadOnlyDictionary<string, Group>? groups, string group, string member) =>
        groups?.GetValueOrDefault(group)?.Targets.GetValueOrDefault(member) ?? TargetId(null, member);

    /// <summary>
    /// Selectable only when the name is non-empty, has no control characters, and the core API path
    /// built from the escaped name passes the proxy-group policy.
    /// </summary>
    internal static bool AllowedGroup(string group) =>
        group.Length > 0 && !group.Any(char.IsControl) &&
        CoreConfigurationPolicy.IsAllowedApi(ServiceAction.CoreProxyGroups,
            AppRouteCore.ApiPrefix + Uri.EscapeDataString(group));

    /// <summary>
    /// Covers every input that changes the description: profile identity, composed configuration
    /// text, IPv6 preference and enabled chains resolved through a provider. A chain counts when it
    /// has an entry provider, or when its exit node JSON is an empty string and it names an exit
    /// provider; a null exit node JSON does not count.
    /// </summary>
    private static string InventoryRevision(StoredProfile profile, ClientSettings settings, JsonObject configuration) => Hash(
        new
        {
            profile.Id, profile.AccountScope, Configuration = configuration.ToJsonString(), settings.PreferNodeIpv6,
            Chains = profile.Chains.Where(r => r.IsEnabled && (r.EntryProvider is not null || (r.ExitNodeJson?.Length == 0 && r.ExitProvider is not null)))
            .Select(r => new { r.EntryName, r.EntryProvider, r.ExitProvider, r.ExitName })
        });

    /// <summary>
    /// Must repeat Build's steps up to its hash and stop before NodeAddressPreference, so both
    /// yield the same revision for the same profile and settings.
    /// </summary>
    internal static string EffectiveRevision(StoredProfile profile, ClientSettings settings)
    {
        var source = ProfilePreparation.PrepareSource(profile, settings).Configuration;
        ConfigurationEditing.ChainResult chained =
            ConfigurationEditing.ApplyChains(source, profile.Chains);
        var composed = CustomRoutingRules.ApplyRules(chained.Configuration,
            settings.ActiveCustomRules, profile.IsManaged);
        return InventoryRevision(profile, settings, composed);
    }

    internal static Result Build(StoredProfile profile, ClientSettings settings,
        IReadOnlyDictionary<string, string> choices, Metadata? live = null, bool connected = false)
    {
        var source = ProfilePreparation.PrepareSource(profile, settings).Configuration;
        ConfigurationEditing.ChainResult chained =
            ConfigurationEditing.ApplyChains(source, profile.Chains);
        var composed = CustomRoutingRules.ApplyRules(chained.Configuration,
            settings.ActiveCustomRules, profile.IsManaged);
        string effectiveRevision = InventoryRevision(profile, settings, composed);
        // Applied after hashing, as EffectiveRevision never applies it; the preference is hashed
        // as its own field instead.
        NodeAddressPreference.Apply(composed, settings.PreferNodeIpv6);
        // Live Metadata with the same revision is reused whole; otherwise the configuration is
        // described again, passing live along only while its provider revision still matches, so
        // resolved file providers can be reused.
        Metadata data = live?.EffectiveRevision == effectiveRevision ? live
            : Describe(profile, source, composed, chained.Helpers, chained.ActiveEntries, effectiveRevision, settings.PreferNodeIpv6,
                live?.ProviderRevision == ProviderRevision(profile, source) ? live : null);
        // Live selections override stored choices only when connected and the live data describes
        // this exact revision.
        return Present(data, choices, connected && live?.EffectiveRevision == effectiveRevision);
    }

    /// <summary>
    /// Describes the downloaded root in place of the profile source but stamps it with the
    /// profile's own EffectiveRevision, so a later Build with the same profile and settings reuses
    /// it as live Metadata. The prepared source still supplies source-group filters and the
    /// provider revision.
    /// </summary>
    internal static Metadata FromDownloadedNodeSources(StoredProfile profile, ClientSettings settings,
        JsonObject root)
    {
        var source = ProfilePreparation.PrepareSource(profile, settings).Configuration;
        ConfigurationEditing.ChainResult chained = ConfigurationEditing.ApplyChains(root, profile.Chains);
        var composed = CustomRoutingRules.ApplyRules(chained.Configuration,
            settings.ActiveCustomRules, profile.IsManaged);
        NodeAddressPreference.Apply(composed, settings.PreferNodeIpv6);
        return Describe(profile, source, composed, chained.Helpers, chained.ActiveEntries,
            EffectiveRevision(profile, settings), settings.PreferNodeIpv6);
    }

    /// <summary>
    /// Describes the configuration text a running core uses, then replaces declared groups with the
    /// groups the core reports in actual.
    /// </summary>
    internal static Metadata Capture(StoredProfile profile, ClientSettings settings, string configuration,
        NodeGroupState actual, IReadOnlySet<string> helpers, IReadOnlySet<string> chained,
        JsonObject? observedProviders = null)
    {
        var source = ProfilePreparation.PrepareSource(profile, settings).Configuration;
        // The null-forgiving cast throws unless the text parses to a JSON object.
        var document = (JsonObject)JsonNode.Parse(configuration)!;
        if (observedProviders is not null &&
            document[AppFieldCore.Providers] is JsonObject observedPolicies)
            foreach (string name in observedPolicies.Select(static pair => pair.Key).ToArray())
            {
                // A provider with an observed proxies array becomes an inline provider listing
                // name and kind of each named node; lacking filters and overrides, Describe treats
                // it as committed if at least one node remains. Providers without observations
                // keep their configured form.
                if (observedProviders[name]?[AppFieldCore.Proxies] is JsonArray providerNodes)
                    observedPolicies[name] = new JsonObject
                    {
                        [AppFieldCore.Kind] = AppFieldCore.KindInline,
                        [AppFieldCore.Nodes] = new JsonArray(providerNodes.OfType<JsonObject>().Where(node =>
                                Text(node, AppFieldCore.Name).Length > 0).Select(node => (JsonNode)new JsonObject
                                {
                                    [AppFieldCore.Name] = Text(node, AppFieldCore.Name),
                                    [AppFieldCore.Kind] = Text(node, AppFieldCore.Kind)
                                }).ToArray())
                    };
            }
        Metadata described = Describe(profile, source, document, helpers, chained,
            EffectiveRevision(profile, settings), settings.PreferNodeIpv6);
        Dictionary<string, Group> declared = described.Groups.ToDictionary(x => x.Item.Name, StringComparer.Ordinal);
        Group[] groups = actual.Groups.Select(item =>
        {
            declared.TryGetValue(item.Name, out Group? known);
            // Member order follows the core; a member the declared group did not record maps to
            // null. Membership counts as complete because the core listed it, while the status
            // comes from the declared group, or null for groups the configuration never declared.
            var members = item.Members.ToDictionary(name => name, name => known?.Targets.GetValueOrDefault(name), StringComparer.Ordinal);
            return new Group(item with { MembershipComplete = true, InventoryStatus = known?.Item.InventoryStatus }, members);
        }).ToArray();
        // Rule and terminal targets also come from the core, not from the configuration.
        return described with
        {
            Groups = groups,
            RuleTargets = [.. actual.RuleTargets],
            TerminalTarget = actual.TerminalTarget,
        };
    }

    internal static Result Present(Metadata data, IReadOnlyDictionary<string, string> choices, bool connected)
    {
        // Manual groups take a stored choice when disconnected. Example: members [A,B], Selected
        // B: choice A gives A; choice C gives B; if Selected were also absent, A, the first
        // member. The terminal group also accepts an empty choice.
        var items = data.Groups.Select(g => connected || !NodeGroupPresentation.IsManual(g.Item.Kind) ? g.Item : g.Item with
        {
            Selected = choices.TryGetValue(g.Item.Name, out string? choice) &&
                (g.Item.Members.Contains(choice, StringComparer.Ordinal) ||
                    (g.Item.Name == AppLanguageCore.TerminalTarget && choice.Length == 0))
                ? choice : g.Item.Members.Contains(g.Item.Selected, StringComparer.Ordinal)
                    ? g.Item.Selected : g.Item.Members.FirstOrDefault() ?? string.Empty
        }).ToArray();
        var grouping = new NodeGroupState(items, data.RuleTargets, data.TerminalTarget);
        var byId = data.Targets.ToDictionary(t => t.Id, StringComparer.Ordinal);
        // Index i aligns each presented item with its Group in data, since Select keeps order.
        NodeItem[] rows = items.SelectMany((g, i) => g.Members.Select(name =>
        {
            string? id = data.Groups[i].Targets.GetValueOrDefault(name);
            return new NodeItem(name, g.Name, g.Kind, null, g.Selected == name)
            {
                TargetId = id,
                CanSelect = NodeGroupPresentation.IsManual(g.Kind) && AllowedGroup(g.Name),
                IsOfflineSelection = !connected && choices.GetValueOrDefault(g.Name) == name,
                IsChained = id is not null && byId.TryGetValue(id, out NodeInventoryTarget? target) && target.IsChained
            };
        })).ToArray();
        // Selected values are left out, so changing a choice alone keeps the revision.
        string revision = Hash(
            new
            {
                data.EffectiveRevision, data.Targets, data.Providers,
                Groups = data.Groups.Select(g => new { g.Item.Name, g.Item.Kind, g.Item.Members, g.Item.MembershipComplete, g.Targets })
            });
        // Decoration receives the phase derived from connected, so rows differ between live and
        // offline display.
        rows = NodeGroupSnapshot.DecorateNodes(rows, grouping, connected ? ConnectionPhase.Connected
            : ConnectionPhase.Disconnected).ToArray();
        return new Result(data, grouping, rows, revision);
    }

    /// <summary>
    /// Lists top-level nodes, then providers, then groups; each group's members resolve against the
    /// nodes and provider targets collected before it. Incomplete groups stay listed but carry
    /// GroupNotOffline.
    /// </summary>
    private static Metadata Describe(StoredProfile profile, JsonObject source,
        JsonObject configuration, IReadOnlySet<string> helpers, IReadOnlySet<string> chained,
        string revision, bool preferNodeIpv6, Metadata? knownProviders = null)
    {
        // The original import is parsed again so each configured node can be compared with what
        // the profile itself declared.
        JsonObject parsedSource = ProfilePreparation.ParseImport(profile.Content);
        NodeAddressPreference.Apply(parsedSource, preferNodeIpv6);
        // For duplicate names the first node wins.
        Dictionary<string, JsonObject> rawNodes = Objects(parsedSource[AppFieldCore.Proxies])
            .GroupBy(node => Text(node, AppFieldCore.Name), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Helper nodes are hidden from the inventory and skipped as group members.
        JsonObject[] nodes = Objects(configuration[AppFieldCore.Proxies])
            .Where(node => !helpers.Contains(Text(node, AppFieldCore.Name))).ToArray();
        List<NodeInventoryTarget> targets = nodes.Select(node =>
        {
            string name = Text(node, AppFieldCore.Name);
            rawNodes.TryGetValue(name, out JsonObject? raw);
            // For a node whose id is in chained, the kind is read from the raw import instead of
            // the configured node.
            bool canDiscard = chained.Contains(TargetId(null, name));
            return new NodeInventoryTarget(TargetId(null, name), name, null,
                Text(canDiscard && raw is not null ? raw : node, AppFieldCore.Kind), canDiscard,
                !profile.IsManaged && raw is not null && JsonNode.DeepEquals(raw, node));
        }).ToList();
        // Built before the provider loop, so it holds top-level nodes only.
        Dictionary<string, string?> byName = targets.ToDictionary(n => n.Name, n => (string?)n.Id, StringComparer.Ordinal);
        List<NodeInventoryProvider> providers = [];
        Dictionary<string, NodeInventoryTarget[]> providerTargets = new(StringComparer.Ordinal);
        // Only resolved providers from knownProviders are kept for reuse.
        ILookup<string, NodeInventoryTarget>? knownTargetsByProvider =
            knownProviders?.Targets.ToLookup(target => target.Provider);
        Dictionary<string, NodeInventoryProvider>? knownStatuses = knownProviders?.Providers
            .Where(provider => provider.IsResolved).ToDictionary(provider => provider.Name, StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonNode?> pair in configuration[AppFieldCore.Providers] as JsonObject ?? new JsonObject())
        {
            JsonObject? policy = pair.Value as JsonObject;
            if (Text(policy, AppFieldCore.Kind) == AppFieldCore.KindFile)
            {
                // A file provider resolved earlier reuses that status and targets, with the
                // chained flag recomputed against the current chained set.
                if (knownStatuses?.GetValueOrDefault(pair.Key) is NodeInventoryProvider known)
                {
                    providers.Add(known);
                    NodeInventoryTarget[] cached = knownTargetsByProvider![pair.Key]
                        .Select(target => target with { IsChained = chained.Contains(target.Id) }).ToArray();
                    providerTargets[pair.Key] = cached;
                    targets.AddRange(cached);
                    continue;
                }
            }
            JsonNode? overrides = policy?[AppFieldCore.Override];
            // Filters, exclusions and overrides can change which nodes a provider yields, so only
            // unfiltered providers whose override is absent or identity-preserving qualify.
            bool selectable = policy is not null &&
                !Nonempty(policy, AppFieldCore.Filter) &&
                !Nonempty(policy, AppFieldCore.ExcludeFilter) &&
                !Nonempty(policy, AppFieldCore.ExcludeType) &&
                (overrides is null || IdentityPreservingOverride(overrides));
            JsonObject[] providerNodes = Objects(policy?[AppFieldCore.Nodes]).ToArray();
            // Committed means an inline provider with at least one node, every node named; only
            // these yield targets offline.
            bool committedHelper = selectable && Text(policy, AppFieldCore.Kind) == AppFieldCore.KindInline &&
                providerNodes.Length > 0 && providerNodes.All(node => Text(node, AppFieldCore.Name).Length > 0);
            // Status text is tried in order: available, not selectable, inline but incomplete,
            // otherwise not available offline.
            providers.Add(new NodeInventoryProvider(pair.Key, committedHelper, committedHelper ? AppLanguageCore.ProviderAvailable : !selectable ? AppLanguageCore.ProviderNotSelectable : Text(policy, AppFieldCore.Kind) == AppFieldCore.KindInline ? AppLanguageCore.ProviderInlineIncomplete : AppLanguageCore.ProviderNotOffline));
            // Ids are scoped by provider, so the same name under two providers gives two targets;
            // repeats within one provider collapse to the first.
            NodeInventoryTarget[] exactHelper = committedHelper ? providerNodes.Select(node => new NodeInventoryTarget(
                TargetId(pair.Key, Text(node, AppFieldCore.Name)), Text(node, AppFieldCore.Name), pair.Key,
                Text(node, AppFieldCore.Kind), chained.Contains(TargetId(pair.Key, Text(node, AppFieldCore.Name))), false))
                .DistinctBy(n => n.Id).ToArray() : [];
            providerTargets[pair.Key] = exactHelper;
            targets.AddRange(exactHelper);
        }

        JsonObject[] groupDefinitions = Objects(configuration[AppFieldCore.ProxyGroups]).ToArray();
        HashSet<string> declaredGroupNames = groupDefinitions.Select(g => Text(g, AppFieldCore.Name)).ToHashSet(StringComparer.Ordinal);
        Dictionary<string, JsonObject> sourceGroups = Objects(source[AppFieldCore.ProxyGroups]).GroupBy(g => Text(g, AppFieldCore.Name), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        Dictionary<string, NodeInventoryProvider> providerStatus = providers.ToDictionary(p => p.Name, StringComparer.Ordinal);
        var groups = new List<Group>();
        foreach (JsonObject g in groupDefinitions)
        {
            string name = Text(g, AppFieldCore.Name);
            bool complete = true;
            var membership = new Dictionary<string, string?>(StringComparer.Ordinal);
            string policyName = Text(g, AppFieldCore.PolicyRef);
            // A policy reference must name a built-in or a top-level node and must not name a
            // group; otherwise InventoryChanged is thrown.
            if (policyName.Length > 0 && (!Builtins.Contains(policyName) && !byName.ContainsKey(policyName) ||
                declaredGroupNames.Contains(policyName)))
                throw new InvalidDataException(AppLanguageCore.InventoryChanged);
            sourceGroups.TryGetValue(name, out JsonObject? sourceGroup);
            // Exclusions make membership depend on the core, so such groups get no members and are
            // incomplete.
            bool globalVariable = Nonempty(g, AppFieldCore.ExcludeType) ||
                Nonempty(sourceGroup, AppFieldCore.ExcludeFilter) ||
                (Nonempty(g, AppFieldCore.ExcludeFilter) && helpers.Count == 0);
            bool upstreamProvider = Nonempty(g, AppFieldCore.Filter);
            bool all = Flag(g, AppFieldCore.AllProviders) || Flag(g, AppFieldCore.Builtin);
            // Builtin or Implicit groups use every provider in byte order; others use their own
            // list.
            string[] providerNames = Flag(g, AppFieldCore.Builtin) || Flag(g, AppFieldCore.Implicit)
                ? [.. providerTargets.Keys.Order(CoreNameOrder)] : Strings(g[AppFieldCore.Use]).ToArray();
            string[] members = Strings(g[AppFieldCore.Proxies]).ToArray();
            if (globalVariable)
                complete = false;
            else
            {
                foreach (string member in members)
                {
                    if (helpers.Contains(member)) continue;
                    // TryAdd keeps the first entry for a repeated name, here and in the steps
                    // below.
                    if (byName.TryGetValue(member, out string? id)) membership.TryAdd(member, id);
                    else if (Builtins.Contains(member) || declaredGroupNames.Contains(member)) membership.TryAdd(member, null);
                    else complete = false;
                }
                // All-provider groups append every top-level node, unless a filter makes the
                // result unknown offline.
                if (all)
                {
                    if (upstreamProvider)
                        complete = false;
                    else foreach (string member in byName.Keys.Order(CoreNameOrder)) membership.TryAdd(member, byName[member]);
                }
                bool unavailableProvider = false;
                foreach (string providerName in providerNames)
                {
                    // After the first unavailable provider, later providers still add names but
                    // with null ids, since their order relative to the missing nodes is unknown.
                    if (upstreamProvider ||
                        !providerStatus.TryGetValue(providerName, out NodeInventoryProvider? provider) || !provider.IsResolved)
                    {
                        complete = false; unavailableProvider = true;
                    }
                    else foreach (NodeInventoryTarget target in providerTargets[providerName])
                            membership.TryAdd(target.Name, unavailableProvider ? null : target.Id);
                }
                // An all-provider group that found nothing falls back to its policy reference, or
                // to GlobalMatch when it has none.
                if (membership.Count == 0 && complete && all && providerNames.Length == 0)
                {
                    string implicitName = Text(g, AppFieldCore.PolicyRef);
                    if (implicitName.Length == 0) implicitName = AppLanguageCore.GlobalMatch;
                    if (byName.TryGetValue(implicitName, out string? id)) membership.TryAdd(implicitName, id);
                    else if (Builtins.Contains(implicitName)) membership.TryAdd(implicitName, null);
                    else complete = false;
                }
                if (membership.Count == 0) complete = false;
            }
            string kind = Kind(Text(g, AppFieldCore.Kind));
            // Only manual kinds get a default selection, the first member.
            string defaultSelection = NodeGroupPresentation.IsManual(kind)
                ? membership.Keys.FirstOrDefault() ?? string.Empty : string.Empty;
            groups.Add(new Group(new NodeGroupItem(name, kind, defaultSelection, membership.Keys.ToArray()) {
                MembershipComplete = complete, InventoryStatus = complete ? null : AppLanguageCore.GroupNotOffline }, membership));
        }
        // Without a declared terminal group one is synthesized: Direct and Reject, then nodes not
        // of direct or reject kind, then every declared group, with Direct selected.
        if (!declaredGroupNames.Contains(AppLanguageCore.TerminalTarget))
        {
            var terminal = new Dictionary<string, string?>(StringComparer.Ordinal) { [AppLanguageCore.Direct] = null, [AppLanguageCore.Reject] = null };
            foreach (JsonObject n in nodes.Where(n => { string node = Text(n, AppFieldCore.Kind); return node is not AppLanguageCore.KindDirect and not AppLanguageCore.KindReject; })) terminal.TryAdd(Text(n, AppFieldCore.Name), byName[Text(n, AppFieldCore.Name)]);
            foreach (string name in declaredGroupNames) terminal.TryAdd(name, null);
            groups.Add(new Group(new NodeGroupItem(AppLanguageCore.TerminalTarget, AppFieldCore.GroupTypeSelect, AppLanguageCore.Direct, terminal.Keys.ToArray()), terminal));
        }
        // Rule and terminal targets are read from the configuration text via NodeGroupSnapshot.
        NodeGroupState grouping = NodeGroupSnapshot.Create(
            new JsonObject(), configuration.ToJsonString(), helpers);
        // DistinctBy keeps the first target per id, so top-level nodes precede provider-scoped
        // ones.
        return new Metadata(revision, targets.DistinctBy(t => t.Id).ToArray(), providers.ToArray(), groups.ToArray(),
            [.. grouping.RuleTargets], grouping.TerminalTarget) { ProviderRevision = ProviderRevision(profile, source) };
    }

    /// <summary>
    /// Aliases are matched case-insensitively; an unmapped value comes back in its original case.
    /// </summary>
    private static string Kind(string value) => value.ToLowerInvariant() switch
    {
        AppFieldCore.AdapterSelect => AppFieldCore.GroupTypeSelect,
        AppFieldCore.GroupTypeURLTest => AppFieldCore.GroupURLTest,
        AppFieldCore.SpeedTestType => AppFieldCore.GroupTypeSpeedTest,
        AppFieldCore.FailoverType => AppFieldCore.GroupFallback,
        AppFieldCore.BalanceType => AppFieldCore.GroupLoadBalance,
        _ => value
    };

    /// <summary>
    /// Tests JSON text, so an empty string is empty but an empty array or object ("[]", "{}")
    /// counts as non-empty.
    /// </summary>
    private static bool Nonempty(JsonObject? o, string key) => o?[key] is { } value && value.ToString().Length > 0;
    /// <summary>
    /// An empty patch, or one whose only key is OperationIf set to ReplaceIfAbsent.
    /// </summary>
    private static bool IdentityPreservingOverride(JsonNode value) =>
        value is JsonObject patch &&
        (patch.Count == 0 || (patch.Count == 1 &&
            patch[AppFieldCore.OperationIf] is JsonValue operation && operation.TryGetValue<string>(out string? operationName) &&
            operationName == AppLanguageCore.ReplaceIfAbsent));
    /// <summary>
    /// Non-string values and missing keys read as empty.
    /// </summary>
    private static string Text(JsonObject? o, string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : string.Empty;
    /// <summary>
    /// True only for a JSON true.
    /// </summary>
    private static bool Flag(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
    private static IEnumerable<JsonObject> Objects(JsonNode? value) => value is JsonArray a ? a.OfType<JsonObject>() : [];
    /// <summary>
    /// Non-arrays yield nothing; non-string entries are skipped.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? value) => value is JsonArray a ? a.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out string? s) ? s : null).OfType<string>() : [];
    /// <summary>
    /// Uppercase hex of the JSON bytes, so property and array order change the hash.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}

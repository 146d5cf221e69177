/*
 * Builds the list of configuration layers a profile passes through, from the raw subscription
 * through template, overlays, DNS option, custom proxy groups and fixed DNS, ending with the
 * effective configuration, and records a warning for each layer field that the final result does
 * not use. Every layer is appended in application order, and each later layer compares its fields
 * against all earlier ones before joining. Warnings begin with those from source preparation and
 * are deduplicated at the end. Managed profiles skip the template, overlay and DNS-option layers
 * but gain a fixed-DNS layer.
 */
namespace Dordator.Client.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.UI;

/// <summary>
/// Inputs holds layers in application order; only the last, the effective configuration, is created
/// with the final flag set to true.
/// </summary>
internal sealed record ConfigurationFieldAuditPlan(IReadOnlyList<ConfigurationFieldAuditInput> Inputs, string[] Warnings)
{
    internal static ConfigurationFieldAuditPlan Create(StoredProfile profile, ClientSettings settings, string? preparedConfiguration = null)
    {
        var subscriptionFields = ProfilePreparation.ParseImport(profile.Content);
        var source = ProfilePreparation.PrepareSource(profile, settings);
        var inputs = new List<ConfigurationFieldAuditInput> { new(ConfigurationFieldAuditSources.Subscription, subscriptionFields, false) };
        var warnings = source.Warnings.ToList();

        // Records the warning as message text only, attaching the configuration of the first input
        // carrying that source label, or null when none has been added yet.
        void Inactive(string source, string path, string reason)
        {
            warnings.Add(new ConfigurationFieldDiagnostic(source, path, ConfigurationFieldAuditStatuses.Inactive, reason,
                "Apply 按最终配置实际使用的值展示；被上游配置覆盖的字段不会生效。",
                inputs.FirstOrDefault(i => i.Source == source)?.Configuration).Message);
        }

        // Before appending a layer, flags every key in each earlier layer that the new layer
        // redefines with a different value, so equal redefinitions stay silent.
        void Overlay(string source, JsonObject fields)
        {
            foreach (var input in inputs)
                foreach (var (key, value) in fields)
                    if (input.Configuration.ContainsKey(key) && !JsonNode.DeepEquals(input.Configuration[key], value))
                        Inactive(input.Source, FieldPath(key), ConfigurationFieldAuditReasons.OverriddenByLaterInput);
            inputs.Add(new(source, fields, false));
        }

        if (!profile.IsManaged)
        {
            var transform = profile.ProfileTransform;
            // A profile transform's content takes precedence over the global template, and the
            // label tells the warning which of the two supplied the body.
            var body = transform?.Content ?? settings.TemplateContent;
            var label = transform is null ? ConfigurationFieldAuditSources.DefaultTemplate : ConfigurationFieldAuditSources.ProfileTransform;
            if (!string.IsNullOrWhiteSpace(body))
            {
                var templateFields = ProfileRepository.Parse(body);
                // Template proxies never reach the result, so they are stripped from the layer and
                // reported once instead of being compared key by key.
                if (templateFields.Remove(YamlConfigurationParser.ProxiesKey))
                {
                    Inactive(label, ConfigurationFieldAuditPaths.Proxies, ConfigurationFieldAuditReasons.OverriddenByEffectiveValue);
                }
                inputs.Add(new(label, templateFields, false));
                // Subscription fields are checked against the prepared source, so any key the
                // template replaced or removed is flagged; a key absent from the source compares
                // against null.
                foreach (var (key, value) in subscriptionFields) if (key != YamlConfigurationParser.ProxiesKey && !JsonNode.DeepEquals(value, source.Configuration[key]))
                    Inactive(ConfigurationFieldAuditSources.Subscription, FieldPath(key), ConfigurationFieldAuditReasons.OverriddenByTemplate);
            }
            if (source.SubscriptionOverrideApplied && !string.IsNullOrWhiteSpace(transform?.SubscriptionOverride))
                Overlay(ConfigurationFieldAuditSources.ProfileOverlay, ProfileRepository.Parse(transform.SubscriptionOverride!));
            if (!string.IsNullOrWhiteSpace(settings.ConfigOverride))
                Overlay(ConfigurationFieldAuditSources.GlobalOverride, ProfileRepository.Parse(settings.ConfigOverride));
        }
        if (!string.IsNullOrWhiteSpace(settings.CustomProxyGroups))
            Overlay(ConfigurationFieldAuditSources.CustomProxyGroups, new JsonObject { [YamlConfigurationParser.ProxyGroupsKey] = source.Configuration[YamlConfigurationParser.ProxyGroupsKey]?.DeepClone() });
        if (!profile.IsManaged && !string.IsNullOrWhiteSpace(settings.Dns))
        {
            var dns = ProfileRepository.Parse(settings.Dns);
            foreach (var input in inputs)
                foreach (var (key, value) in dns)
                if (input.Configuration[YamlConfigurationParser.DnsKey] is JsonObject inputDns && inputDns.ContainsKey(key) && !JsonNode.DeepEquals(inputDns[key], value))
                    Inactive(input.Source, ConfigurationFieldAuditPaths.Dns + FieldPath(key)[1..], ConfigurationFieldAuditReasons.OverriddenByDnsOption);
            inputs.Add(new(ConfigurationFieldAuditSources.DnsOption, new JsonObject { [YamlConfigurationParser.DnsKey] = dns }, false));
        }
        // Without prepared text, the result is rebuilt from the source by applying chains, then
        // custom rules, then runtime settings.
        JsonObject configuration = preparedConfiguration is null
            ? CustomRoutingRules.ApplyRules(ConfigurationEditing.ApplyChains(source.Configuration, profile.Chains).Configuration, settings.ActiveCustomRules, profile.IsManaged)
            : ProfileRepository.Parse(preparedConfiguration);
        if (preparedConfiguration is null) ProfileRepository.ApplyRuntimeSettings(configuration, settings, profile.IsManaged);
        if (profile.IsManaged && !JsonNode.DeepEquals(subscriptionFields[YamlConfigurationParser.DnsKey], configuration[YamlConfigurationParser.DnsKey]) &&
            configuration[YamlConfigurationParser.DnsKey] is JsonObject localDns)
        {
            var boundaryDns = subscriptionFields[YamlConfigurationParser.DnsKey] as JsonObject ?? new JsonObject();
            // NameserverPolicy entries are exempt from the fixed-DNS comparison.
            foreach (var (key, value) in boundaryDns) if (key != nameof(TelvariaDnsSettings.NameserverPolicy) && !JsonNode.DeepEquals(value, localDns[key]))
                Inactive(ConfigurationFieldAuditSources.Subscription, ConfigurationFieldAuditPaths.Dns + FieldPath(key)[1..], ConfigurationFieldAuditReasons.OverriddenByFixedDns);
            inputs.Add(new(ConfigurationFieldAuditSources.FixedDnsProjection, new JsonObject { [YamlConfigurationParser.DnsKey] = localDns.DeepClone() }, false));
        }

        // The effective configuration is appended only after this loop, so it is never compared
        // against itself.
        foreach (var input in inputs)
        {
            foreach (var key in new[] { YamlConfigurationParser.RulesKey, YamlConfigurationParser.RuleProvidersKey, YamlConfigurationParser.ProxyProvidersKey, YamlConfigurationParser.SubRulesKey, YamlConfigurationParser.TunKey, YamlConfigurationParser.DnsKey, YamlConfigurationParser.AuthenticationKey })
                if ((!profile.IsManaged || key != YamlConfigurationParser.DnsKey) && input.Configuration.ContainsKey(key) && !JsonNode.DeepEquals(input.Configuration[key], configuration[key]))
                    Inactive(input.Source, ConfigurationFieldAuditPaths.Root + key, ConfigurationFieldAuditReasons.Managed);
            foreach (var key in new[] { YamlConfigurationParser.ListenersKey, YamlConfigurationParser.WindowsManagedNetworkKey, YamlConfigurationParser.RedirPortKey })
                if (input.Configuration.ContainsKey(key) && !JsonNode.DeepEquals(input.Configuration[key], configuration[key]))
                    Inactive(input.Source, ConfigurationFieldAuditPaths.Root + key, ConfigurationFieldAuditReasons.SystemRelayOwned);
            // Keys in this group are flagged whenever present, whatever their value.
            foreach (var key in new[] { ConfigurationFieldKeys.Rules, ConfigurationFieldKeys.ManagedRuleWrapper, ConfigurationFieldKeys.TunEnabled, ConfigurationFieldKeys.StackRelayNetwork, ConfigurationFieldKeys.Dns, ConfigurationFieldKeys.Panel, ConfigurationFieldKeys.Node, ConfigurationFieldKeys.NetworkPort, ConfigurationFieldKeys.SocksPort })
                if (input.Configuration.ContainsKey(key)) Inactive(input.Source, ConfigurationFieldAuditPaths.Root + key, ConfigurationFieldAuditReasons.OutsideLocalOwnership);
        }

        var effectiveTun = configuration[YamlConfigurationParser.TunKey];
        // GetValue throws if the flag is present but not a boolean; when it is false, the
        // effective tun is reduced to that single flag after all comparisons have already run
        // against the full value.
        if (effectiveTun?[YamlConfigurationParser.WindowsAutoRedirectKey]?.GetValue<bool>() == false)
            configuration[YamlConfigurationParser.TunKey] = new JsonObject { [YamlConfigurationParser.WindowsAutoRedirectKey] = false };

        inputs.Add(new(ConfigurationFieldAuditSources.EffectiveConfiguration, configuration, true));
        // Ordinal deduplication collapses repeated warnings for the same path and reason.
        return new(inputs, warnings.Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Plain keys such as "mixed-port" append directly to the root, while a key like "a.b" or an
    /// empty key becomes a bracketed JSON string, for example root + ["a.b"].
    /// </summary>
    private static string FieldPath(string key) => key.Length > 0 && key.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
        ? ConfigurationFieldAuditPaths.Root + key : ConfigurationFieldAuditPaths.Root + "[" + JsonSerializer.Serialize(key) + "]";
}

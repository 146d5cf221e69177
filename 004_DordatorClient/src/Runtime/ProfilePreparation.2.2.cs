using Dordator.Client.UI;

using Dordator.Client.Localization;

using System.Text;

using System.Linq;

using System.Text.Json;

using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// Converts MRS text through a fresh converter with the provider's behavior; any other format
    /// is materialized directly.
    /// </summary>
    private static async Task<JsonObject> InlineProviderAsync(string section, JsonObject provider,
        string text, CancellationToken ct)
    {
        ValidateProviderFormat(section, provider);
        ct.ThrowIfCancellationRequested();
        // A missing format is treated as non-MRS.
        if (Text(provider, P.Format, string.Empty) != P.Mrs)
            return MaterializeProvider(section, provider, text);
        var result = await new MrsRuleConverter(Text(provider, P.Behavior, string.Empty))
            .ConvertAsync(InvariantEncoding.GetBytes(text), ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return MaterializeProvider(section, provider, string.Join(Environment.NewLine, result.Rules));
    }

    /// <summary>
    /// Mutates and returns the same object. The payload is cloned because a JsonNode can have only
    /// one parent.
    /// </summary>
    private static JsonObject InlineProvider(JsonObject provider, JsonArray rules)
    {
        provider.Remove("url");
        provider["type"] = "inline";
        provider["payload"] = rules.DeepClone();
        return provider;
    }

    /// <summary>
    /// An http provider takes its list from "proxies" in proxy-providers and from "payload"
    /// otherwise. An inline provider reuses its own payload.
    /// </summary>
    private static JsonObject MaterializeProvider(string section, JsonObject provider, string text)
    {
        ValidateProviderFormat(section, provider);
        var type = Text(provider, "type", string.Empty);
        JsonArray rules;
        if (type == "http")
        {
            var rulesTable = MaterializedConfiguration.Parse(MaterializedConfiguration.FreezeStringBuffer(text));
            // When the root is not an object, the lookup finds nothing, so a scalar or array
            // document yields no value rather than a type error.
            var root = rulesTable.RootElement.ValueKind == JsonValueKind.Object ? rulesTable.RootElement : default;
            ConfigurationSections.TryGetPropertyIgnoreCase(ref root, section == ConfigurationSections.ProxyProviders
                ? P.Proxies : P.Payload, out var value);
            rules = ConfigurationSections.ConvertToleratingBoundedLeaves(value, -1);
        }
        else if (type == "inline") rules = ConfigurationSections.ConvertToleratingBoundedLeaves(provider["payload"], -1);
        else throw new InvalidDataException(L.T("profile_error.provider_type_invalid"));
        return InlineProvider(provider, rules);
    }
}

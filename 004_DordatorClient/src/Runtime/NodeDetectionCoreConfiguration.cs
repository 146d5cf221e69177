/*
 * Builds and checks the core configuration for a node detection run. Project rewrites a prepared
 * configuration so that a new selector group leads the service-direct group to one node or
 * provider, with one mixed port and a loopback controller. IsReady checks a running configuration
 * for the same listener and authentication settings. Serialize turns the projected object into
 * text with surrogate pairs unescaped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Shared;
namespace Dordator.Client.Runtime;
static class NodeDetectionCoreConfiguration
{
    /// <summary>
    /// Requires distinct ports in 1–65535, non-blank node and selector names, a non-empty secret,
    /// and a provider that is null or non-blank; each failure throws InvalidDataException.
    /// </summary>
    internal static JsonObject Project(JsonObject prepared, string nodeName, string? provider, string selector, int proxyPort, int controllerPort, string secret, bool allowGroup = false)
    {
        if (string.IsNullOrWhiteSpace(nodeName) || string.IsNullOrWhiteSpace(selector)
            || provider is not null && string.IsNullOrWhiteSpace(provider)
            || proxyPort is < 1 or > 65535 || controllerPort is < 1 or > 65535
            || proxyPort == controllerPort || string.IsNullOrEmpty(secret))
            throw new InvalidDataException(ClientText.NodeDetectionInvalidArguments);
        JsonObject projected = CoreConfigurationPolicy.Validate(prepared.ToJsonString());
        // Missing proxy or group arrays are read as empty, and a missing provider map is read as
        // null.
        JsonArray sourceProxies = projected[CoreConfigurationSchema.ProxiesKey] as JsonArray ?? [];
        JsonArray sourceGroups = projected[CoreConfigurationSchema.ProxyGroupsKey] as JsonArray ?? [];
        JsonObject? sourceProviders = projected[CoreConfigurationSchema.ProxyProvidersKey] as JsonObject;
        static string? Name(JsonObject p) => p[CoreConfigurationSchema.NameKey]?.GetValue<string>();
        // The selector becomes a new group name, so it may not match any proxy, group or provider,
        // nor the service-direct name, whose group is rebuilt below.
        if (sourceProxies.OfType<JsonObject>().Any(p => Name(p) == selector)
            || sourceGroups.OfType<JsonObject>().Any(p => Name(p) == selector)
            || sourceProviders?.ContainsKey(selector) == true || selector == CoreConfigurationSchema.ServiceDirectName)
            throw new InvalidDataException(ClientText.NodeDetectionReservedSelectorName);
        if (provider is null)
        {
            // Without a provider, the node must name exactly one proxy or group: one proxy plus
            // one group of that name gives 2 and fails, and a group match passes only with
            // allowGroup.
            int proxyCount = sourceProxies.OfType<JsonObject>().Count(p => Name(p) == nodeName);
            int groupCount = sourceGroups.OfType<JsonObject>().Count(p => Name(p) == nodeName);
            if (proxyCount + groupCount != 1 || (!allowGroup && groupCount != 0)
                || nodeName == CoreConfigurationSchema.ServiceDirectName)
                throw new InvalidDataException(ClientText.NodeDetectionSelectableNodeNotFound);
        }
        else if (sourceProviders?[provider] is not JsonObject)
        {
            // With a provider, only the provider entry is checked, and it must be an object.
            throw new InvalidDataException(ClientText.NodeDetectionExecutionSourceProviderMissing);
        }
        // Copies the object groups except any service-direct group, which is replaced below;
        // entries that are not objects are dropped.
        JsonArray groups = new([.. sourceGroups.OfType<JsonObject>().Where(p => Name(p) != CoreConfigurationSchema.ServiceDirectName).Select(p => p.DeepClone())]);
        var selectorGroup = new JsonObject
        {
            [CoreConfigurationSchema.NameKey] = selector,
            [CoreConfigurationSchema.TypeKey] = CoreConfigurationSchema.ProxyProviderType
        };
        // A direct node goes under the proxies key and a provider under the use key, each as a
        // one-name array.
        selectorGroup[provider is null ? CoreConfigurationSchema.ProxiesKey : CoreConfigurationSchema.UseKey] = new JsonArray((JsonNode)(provider ?? nodeName));
        groups.Add(selectorGroup);
        // The service-direct group holds only the selector, so it reaches the chosen node through
        // the selector group.
        groups.Add(new JsonObject { [CoreConfigurationSchema.NameKey] = CoreConfigurationSchema.ServiceDirectName, [CoreConfigurationSchema.TypeKey] = CoreConfigurationSchema.ProxyProviderType, [CoreConfigurationSchema.ProxiesKey] = new JsonArray((JsonNode)selector) });
        projected[CoreConfigurationSchema.ProxyGroupsKey] = groups;
        projected[CoreConfigurationSchema.ModeKey] = CoreConfigurationSchema.RuleMode;
        // Only the mixed port listens: the plain port key is removed and the other ports are 0,
        // which is the shape IsReady expects.
        projected[CoreConfigurationSchema.MixedPortKey] = proxyPort;
        projected.Remove(CoreConfigurationSchema.PortKey);
        projected[CoreConfigurationSchema.SocksPortKey] = 0;
        projected[CoreConfigurationSchema.RedirPortKey] = 0;
        projected[CoreConfigurationSchema.TproxyPortKey] = 0;
        projected[CoreConfigurationSchema.HttpPortKey] = 0;
        projected[CoreConfigurationSchema.AllowLanKey] = false;
        projected[CoreConfigurationSchema.BindAddressKey] = CoreConfigurationSchema.DefaultBindAddress;
        projected[CoreConfigurationSchema.ExternalControllerKey] = string.Concat("127.0.0.1:", controllerPort.ToString());
        projected[CoreConfigurationSchema.SecretKey] = secret;
        projected[CoreConfigurationSchema.AuthenticationExpressionKey] = new JsonObject { [CoreConfigurationSchema.BasicAuthenticationKey] = false };
        if (projected[CoreConfigurationSchema.InboundKey] is JsonObject inbound) inbound.Remove(CoreConfigurationSchema.TunKey);
        projected[CoreConfigurationSchema.TcpConcurrentKey] = new JsonObject { [CoreConfigurationSchema.EnabledKey] = false, [CoreConfigurationSchema.FallbackKey] = false };
        projected[CoreConfigurationSchema.GeoAutoUpdateKey] = false;
        projected[CoreConfigurationSchema.GeoUpdateIntervalKey] = new JsonObject { [CoreConfigurationSchema.GeoIpIntervalKey] = CoreConfigurationSchema.DisabledUpdateInterval, [CoreConfigurationSchema.GeoSiteIntervalKey] = CoreConfigurationSchema.DisabledUpdateInterval, [CoreConfigurationSchema.MmdbIntervalKey] = CoreConfigurationSchema.DisabledUpdateInterval, [CoreConfigurationSchema.AsnIntervalKey] = CoreConfigurationSchema.DisabledUpdateInterval };
        return projected;
    }
    /// <summary>
    /// True only if config is an object whose socks, redir, tproxy and http ports are integer 0 and
    /// whose mixed port equals port, with basic authentication and LAN access false and the default
    /// bind address; for port 7890, a missing http port fails.
    /// </summary>
    internal static bool IsReady(JsonElement config, int port)
    {
        if (config.ValueKind is not JsonValueKind.Object) return false;
        string[] numericKeys = [CoreConfigurationSchema.SocksPortKey, CoreConfigurationSchema.RedirPortKey, CoreConfigurationSchema.TproxyPortKey, CoreConfigurationSchema.HttpPortKey, CoreConfigurationSchema.MixedPortKey];
        foreach (string key in numericKeys)
            if (!config.TryGetProperty(key, out JsonElement value) || value.ValueKind is not JsonValueKind.Number || !value.TryGetInt32(out int actual) || actual != (key == CoreConfigurationSchema.MixedPortKey ? port : 0))
                return false;
        return config.TryGetProperty(CoreConfigurationSchema.AuthenticationExpressionKey, out JsonElement authentication) && authentication.ValueKind is JsonValueKind.Object && authentication.TryGetProperty(CoreConfigurationSchema.BasicAuthenticationKey, out JsonElement basic) && basic.ValueKind is JsonValueKind.False
            && config.TryGetProperty(CoreConfigurationSchema.AllowLanKey, out JsonElement lan) && lan.ValueKind is JsonValueKind.False
            && config.TryGetProperty(CoreConfigurationSchema.BindAddressKey, out JsonElement bind) && bind.ValueKind is JsonValueKind.String && bind.GetString() == CoreConfigurationSchema.DefaultBindAddress;
    }
    /// <summary>
    /// Throws InvalidDataException unless the text parses back to a tree equal to config.
    /// </summary>
    internal static string Serialize(JsonObject config)
    {
        string serialized = config.ToJsonString();
        var builder = new StringBuilder(serialized.Length);
        for (int i = 0; i < serialized.Length; i++)
        {
            char current = serialized[i];
            if (current is not '\\')
            {
                builder.Append(current);
                continue;
            }
            if (i + 11 < serialized.Length && serialized[i + 1] is 'u' && serialized[i + 6] is '\\' && serialized[i + 7] is 'u'
                && ushort.TryParse(serialized.AsSpan(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort high)
                && ushort.TryParse(serialized.AsSpan(i + 8, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort low)
                && char.IsHighSurrogate((char)high) && char.IsLowSurrogate((char)low))
            {
                builder.Append((char)high).Append((char)low);
                // With the loop increment, this steps past all twelve characters.
                i += 11;
            }
            else
            {
                // Other escapes are copied with their next character, so the second half of an
                // escaped backslash is never read as a new escape.
                builder.Append(current);
                if (++i < serialized.Length)
                    builder.Append(serialized[i]);
            }
        }
        string yaml = builder.ToString();
        if (!JsonNode.DeepEquals(config, JsonNode.Parse(yaml)))
            throw new InvalidDataException(ClientText.NodeDetectionConfigurationRoundTripMismatch);
        return yaml;
    }
}

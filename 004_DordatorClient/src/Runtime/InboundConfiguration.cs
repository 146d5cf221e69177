/*
 * Turns the user's listener text into a JSON inbound array and applies it, together with the
 * port-preservation choice, to a core configuration root. ValidateSettings puts the same parsed
 * inbounds and the mixed port into a probe object and runs DNS, configuration and controller-port
 * validation on it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

internal static class InboundConfiguration
{
    internal static JsonArray Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 2_088_960) throw new InvalidDataException(L.T("INBOUND_LINES"));
        // Indents every line by two spaces under the inbound key so the text parses as that key's
        // block. DeepClone detaches the array from the parsed document, because a JsonNode can
        // have only one parent. A missing or non-array value throws.
        return ProfileRepository.Parse($"{CoreInboundPolicy.InboundSetting}:" +
            string.Join("\n", text.Split('\n').Select(line => "\n  " + line)))[CoreInboundPolicy.InboundSetting]?.DeepClone() as JsonArray ?? throw new InvalidDataException(L.T("INVALID_INBOUNDS"));
    }

    internal static void Apply(JsonObject root, ClientSettings settings)
    {
        // Without preservation, extra inbounds and the legacy mixed listener are removed. With it,
        // the HTTP and SOCKS port keys must be absent or 0 and are then removed.
        if (!settings.PreserveInboundPorts)
        {
            CoreConfigurationPolicy.RemoveAdditionalInbounds(root);
            if (root["listeners"] is JsonObject legacy) legacy.Remove("dordator-mixed");
        }
        else foreach (var key in new[] { CoreInboundPolicy.ModernHttpPort, CoreInboundPolicy.ModernSocksPort })
        {
            var current = root[key];
            // "0" matches only a numeric zero; the string "0" serialises with quotes and is
            // rejected.
            if (current is not null && current.ToJsonString() != "0") throw new InvalidDataException(L.T("PRESERVE_PORTS_INVALID"));
            root.Remove(key);
        }
        // Configured listeners replace the inbound setting outright.
        if (!string.IsNullOrWhiteSpace(settings.Listeners)) root[CoreInboundPolicy.InboundSetting] = Parse(settings.Listeners);
    }

    internal static void ValidateSettings(ClientSettings settings)
    {
        var probe = new JsonObject
        {
            [CoreInboundPolicy.ModernMixedPort] = settings.MixedPort,
            [CoreInboundPolicy.InboundSetting] = Parse(settings.Listeners)
        };
        ConfigurationEditing.ApplyDns(probe, settings, false);
        CoreConfigurationPolicy.ValidateControllerPort(CoreConfigurationPolicy.Validate(probe.ToJsonString()), settings.ControllerPort, null);
    }
}

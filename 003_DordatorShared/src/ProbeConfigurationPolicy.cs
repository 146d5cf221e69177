using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;

namespace Dordator.Shared;

/// <summary>
/// Locks the unprivileged Test Agent's temporary Mihomo to loopback-only, non-admin operation.
/// The elevated service owns process creation and token/port policy; this class never accepts a
/// caller-supplied executable path, data directory, listener, policy object or Coordinator URL.
/// </summary>
public static class ProbeConfigurationPolicy
{
    /// <summary>Accepts only 32-character hexadecimal ids.</summary>
    public static bool IsValidId(string id) => id != null && id.Length == 32 && id.All(char.IsAsciiHexDigit) &&
        Guid.TryParseExact(id, "N", out _);
    /// <summary>Removes inherited Desktop routing/admin controls while preserving profile policies and providers.</summary>
    public static JsonObject Validate(string configuration)
    {
        // Inbounds are stripped after base validation so only the policy-set listeners remain.
        var root = CoreConfigurationPolicy.Validate(configuration);
        CoreConfigurationPolicy.RemoveAdditionalInbounds(root);
        // Port 0 and allow-lan false remove the inherited Desktop listener and any LAN exposure.
        root["mixed-port"] = 0; root["allow-lan"] = false;
        root["geodata-mode"] = new JsonObject { ["enable"] = false }; root["sniffer"] = new JsonObject { ["enable"] = false };
        // Dropping the profile listen value removes the inherited controller endpoint.
        if (root["profile"] is JsonObject profile) profile.Remove("listen");
        root["external-ui"] = new JsonObject { ["enable"] = false, ["download"] = false };
        return root;
    }
    /// <summary>Exposes only read-only application state plus the Coordinator's probe-timeout mutation.</summary>
    public static bool IsAllowedApi(string path) =>
        path is "/version" or "/proxies" or "/rules" or "/traffic"
        || CoreConfigurationPolicy.TryGetDelayTimeoutMilliseconds(path, out _);
}

using System.Text.Json.Nodes;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Makes the core's configuration text out of a profile's configuration and the settings.</summary>
internal static class ConfigurationTransformer
{
    /// <summary>
    /// A copy of <paramref name="configuration"/> with the client's runtime settings and listeners
    /// applied (ProfileRepository.ApplyRuntimeSettings, InboundConfiguration.Apply); with
    /// <paramref name="support"/>, its warnings are taken as known and the result is the same.
    /// </summary>
    internal static string Generate(JsonObject configuration, ClientSettings settings, string[]? support)
    {
        var root = (JsonObject)configuration.DeepClone();
        ProfileRepository.ApplyRuntimeSettings(root, settings, false);
        InboundConfiguration.Apply(root, settings);
        return root.ToJsonString();
    }
}

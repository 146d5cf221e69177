namespace Dordator.Client.Runtime;

/// <summary>
/// Where the client finds its panel channel: the configuration file beside dordator.exe (product,
/// application id, scope and discovery sources, read by InitializeBackendAsync; without it the
/// account features stay off) and the discovery manifest path of each channel family.
/// </summary>
internal static class ClientChannelPolicy
{
    internal const string ClientConfigurationFileName = "dordator.client.json";

    internal static class Family
    {
        /// <summary>The manifest of the main channel (DiscoveryOptions' default path).</summary>
        internal const string Main = "/client/relaydesk/manifest";
    }
}

using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Makes the launch of a connection from what it runs: a profile or a prepared geo plan.</summary>
internal static class ConnectionLauncher
{
    /// <summary>
    /// The launch of <paramref name="profile"/> with <paramref name="settings"/>; the configuration
    /// is <paramref name="runtimeText"/> when given, else the profile's. Null when there is none.
    /// </summary>
    internal static ConnectionLaunch? Resolve(StoredProfile profile, ClientSettings settings, string? runtimeText)
    {
        var content = runtimeText ?? profile.Content;
        if (string.IsNullOrWhiteSpace(content)) return null;
        var revision = RuntimeCoreState.ConfigurationRevision(
            RuntimeCoreState.RevisionFor([profile with { Content = content }], settings, new RewriteSettings()),
            settings, settings.TunEnabled, SystemNetworkInterfaces.Empty, settings.MixedPort, profile.Id);
        return Create(settings, profile.Id, revision, profile.Id);
    }

    /// <summary>The launch of a prepared geo plan with <paramref name="settings"/>.</summary>
    internal static ConnectionLaunch CreateFromGeoPlan(GeoRuntimePlan plan, ClientSettings settings) =>
        Create(settings, null, plan.Fingerprint, BridgeNames.RandomSecret());

    private static ConnectionLaunch Create(ClientSettings settings, string? serverPlan, string revision, string secret) =>
        new(settings, settings, serverPlan, revision, revision + ":" + secret, secret,
            new LaunchProfile(settings.TunEnabled), new CoreControllerClient(new AdaptiveConnectionService(string.Empty)));
}

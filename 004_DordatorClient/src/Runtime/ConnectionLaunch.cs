using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// What a connection is started with: the settings of its core, the server plan (the profile whose
/// nodes it routes through), its configuration revision and routing scope, and the controller of
/// the core the service runs for it.
/// </summary>
internal sealed record ConnectionLaunch(
    ClientSettings Core,
    ClientSettings Settings,
    string? ServerPlan,
    string ConfigurationRevision,
    string RoutingScope,
    string RoutingSecret,
    LaunchProfile Profile,
    CoreControllerClient ControllerClient)
{
    internal bool IsTun => Settings.TunEnabled;
    internal bool TunCapture { get; init; } = Profile.TunCapture;
    internal string RoutingKey => RoutingSecret + ":" + RoutingScope;
    internal string? TunStack => Settings.TunOptions?.Stack;
    internal string? TunDevice { get; init; }
    internal string? AdapterName { get; init; }
    internal int? RouteAdapterIndex { get; init; }
    internal int? AdapterMetric { get; init; }
    /// <summary>The health files prepared for this launch's scope before it starts.</summary>
    internal string? QuietSnapshot { get; init; }

    /// <summary>The same launch routed through <paramref name="plan"/> in <paramref name="scope"/>.</summary>
    internal ConnectionLaunch ForServerPlan(string? plan, string scope) =>
        this with { ServerPlan = plan, RoutingScope = scope };

    /// <summary>The launch of the controller that stands by while this one is replaced.</summary>
    internal ConnectionLaunch BackupControllerLauncher() =>
        this with { RoutingScope = RoutingScope + ".backup", TunCapture = false };
}

/// <summary>What a launch takes from its profile: whether TUN captures its traffic.</summary>
internal sealed record LaunchProfile(bool TunCapture);

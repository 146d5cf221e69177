namespace Dordator.Client.UI;

/// <summary>The core's running modes that the settings offer.</summary>
internal static class RunningModeCatalog
{
    internal const string Rule = "rule";
}

/// <summary>The core's log levels that the settings offer.</summary>
internal static class LogLevelCatalog
{
    internal const string Info = "Information";
}

internal static class NodeDetectionStages
{
    internal const string Idle = "";
}

/// <summary>
/// How a subscription is downloaded: the four strategies a user can store, each one route plan of
/// <see cref="Runtime.SubscriptionRoute.Plan"/>.
/// </summary>
internal static class SubscriptionDownloadPath
{
    /// <summary>Through the client's running proxy, else the system proxy; then directly.</summary>
    internal const string Automatic = "automatic";
    /// <summary>Through the client's running proxy; without one, the system proxy and then directly only with fallback.</summary>
    internal const string RequireLocalProxy = "local-proxy";
    /// <summary>Directly first, then through a proxy.</summary>
    internal const string DirectSystem = "direct";
    /// <summary>Through the system proxy first, then the client's proxy or directly.</summary>
    internal const string DirectOnly = "system";
}

/// <summary>The strategy names that settings and profiles store.</summary>
internal static class SubscriptionNetworking
{
    /// <summary>What a profile gets by default, with fallback on.</summary>
    internal const string Fallback = SubscriptionDownloadPath.RequireLocalProxy;
    /// <summary>What a profile gets with fallback off.</summary>
    internal const string Automatic = SubscriptionDownloadPath.Automatic;
    internal const string Native = SubscriptionDownloadPath.DirectSystem;
    internal const string System = SubscriptionDownloadPath.DirectOnly;
}

/*
 * Builds the ordered routes a subscription download tries, from the chosen download path, the
 * fallback setting and an optional verified local proxy port.
 */
namespace Dordator.Client.Runtime;

internal readonly record struct SubscriptionRoute(
    SubscriptionRouteKind Kind,
    int? LocalPort = null)
{
    internal static SubscriptionRoute[] Plan(
        UI.SubscriptionDownloadOptions options,
        int? verifiedActiveProxyPort)
    {
        var direct = new SubscriptionRoute(SubscriptionRouteKind.Direct);
        var system = new SubscriptionRoute(SubscriptionRouteKind.System);
        // Only ports 1 to 65535 make a Local route, so null, 0 or 70000 leave it null and the
        // branches below use System or Direct instead.
        SubscriptionRoute? localActive = verifiedActiveProxyPort is >= 1 and <= 65535
            ? new SubscriptionRoute(SubscriptionRouteKind.Local, verifiedActiveProxyPort)
            : null;

        // RequireLocalProxy with no valid port and fallback off matches no arm and throws.
        var routes = options.EffectivePath switch
        {
            UI.SubscriptionDownloadPath.Automatic => new[] { localActive ?? system, direct },
            UI.SubscriptionDownloadPath.RequireLocalProxy when localActive.HasValue => new[] { localActive.Value, direct },
            UI.SubscriptionDownloadPath.DirectSystem => new[] { direct, localActive ?? system },
            UI.SubscriptionDownloadPath.DirectOnly => new[] { system, localActive ?? direct },
            UI.SubscriptionDownloadPath.RequireLocalProxy when options.UseFallback => new[] { system, direct },
            _ => throw new InvalidDataException(Localization.L.T("subscription.download.unresolved")),
        };
        // Without fallback only the first route is kept, so Automatic with port 8080 yields just
        // Local(8080).
        return options.UseFallback ? routes : [routes[0]];
    }
}

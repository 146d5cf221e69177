/*
 * Downloads a resource for a subscription route, choosing how the request is proxied from the
 * route value. Empty and restore routes download directly through a census handler. Discard and
 * reject routes are refused. Any other route is projected from the source configuration and
 * started on a fresh detection core, and the download goes through that core's proxy port. The
 * core is disposed once the download ends or fails.
 */
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using YamlDotNet.RepresentationModel;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    public async Task<byte[]> ReadResourceAsync(Uri url, IReadOnlyDictionary<string, string[]>? headers,
        string? route, JsonObject source, CancellationToken ct)
    {
        // Each call builds a new ProviderDownload, and null headers become an empty dictionary.
        Task<byte[]> ReadThroughAsync(ResourceReadHandler handler)
            => new ProviderDownload { owner = this, url = url, headers = headers ?? new Dictionary<string, string[]>(), ct = ct }.DownloadAsync(handler);

        if (string.IsNullOrEmpty(route) || route == SubscriptionProbe.RestoreRoute)
        {
            // An empty route uses the verified subscription proxy port; the restore route gets no
            // port and uses the native path without fallback.
            using var censusHandler = route != SubscriptionProbe.RestoreRoute
                ? new ResourceReadHandler(
                    VerifiedSubscriptionProxyPort,
                    null,
                    () => requestRoutes,
                    SubscriptionProbe.CensusRoute,
                    null)
                : new ResourceReadHandler(
                    () => null,
                    new SubscriptionDownloadOptions { Path = SubscriptionNetworking.Native, UseFallback = false },
                    () => requestRoutes,
                    SubscriptionProbe.CensusRoute,
                    null);
            return await ReadThroughAsync(censusHandler);
        }
        var discardProviderCore = route == SubscriptionProbe.DiscardRoute || route == SubscriptionProbe.RejectRoute;
        // Both routes throw with the discard route's name.
        if (discardProviderCore) throw new ProviderRouteUnavailable(SubscriptionProbe.DiscardRoute);
        // Keeps the route as requested, because the future-route branch below renames `route`
        // before the handler is built.
        var detectionRoute = route;
        var projection = ProviderBootstrap.Project(source, route);
        var arbiter = nodeDetectionCoreFactory.Create(Guid.NewGuid());
        try
        {
            if (route == SubscriptionProbe.FutureRoute && projection["proxy-groups"] is JsonArray groups)
            {
                // SingleOrDefault throws if more than one group carries the future route's name.
                var future = groups.OfType<JsonObject>()
                    .SingleOrDefault(_ => _["name"]?.ToString() == SubscriptionProbe.FutureRoute);
                if (future is null) throw new ProviderRouteUnavailable("驱动组缺失");
                // The group gets a new name, the prefix plus a hyphenated GUID, and that name is
                // what gets started.
                route = $"{SubscriptionProbe.FutureRoutePrefix}{Guid.NewGuid():D}";
                future["name"] = route;
            }
            // The core must be running first, so that the proxy port the handler reads is
            // available.
            await arbiter.StartRouteAsync(projection, route, ct);
            using var handler = new ResourceReadHandler(
                () => arbiter.ProxyPort,
                new SubscriptionDownloadOptions { Path = SubscriptionProbe.ProbePath, UseFallback = false },
                () => requestRoutes,
                SubscriptionProbe.CensusRoute,
                detectionRoute);
            return await ReadThroughAsync(handler);
        }
        finally
        {
            if (arbiter is not null) await arbiter.DisposeAsync();
        }
    }
}

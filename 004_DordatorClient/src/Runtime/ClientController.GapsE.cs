using System.Text.Json.Nodes;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

// The jobs of members of ClientController.10.cs and ClientController.Routing.cs that were written
// against a runtime that exists nowhere (those files are out of the build), done here on the
// project's own types.
public sealed partial class ClientController
{
    /// <summary>
    /// Reads the installed state of the TUN service into the snapshot, which the settings page
    /// shows. The read runs on the thread pool; the token only stops it before it starts.
    /// </summary>
    private async Task RefreshTunServiceAsync(CancellationToken ct)
    {
        if (service is not AdaptiveConnectionService adaptive) return;
        var info = await Task.Run(adaptive.ReadTunService, ct);
        Set(Snapshot with { TunService = info });
    }

    /// <summary>
    /// Prefers the ordinary route (system proxy, no TUN) while the TUN service cannot be used. The
    /// first override records the user's own toggles, so EndOrdinaryOverride restores them; the
    /// forced settings are not saved. A running connection gets the system proxy at once; TUN
    /// leaves it on the next connect (the window tells the user so).
    /// </summary>
    private async Task PreferOrdinaryProxyAsync(CancellationToken ct)
    {
        var preferred = Snapshot.Settings;
        ordinaryPreference ??= (preferred.TunEnabled, preferred.SystemProxyEnabled);
        ct.ThrowIfCancellationRequested();
        Set(Snapshot with { Settings = preferred with { TunEnabled = false, SystemProxyEnabled = true } });
        if (ownsConnection && Snapshot.Phase == ConnectionPhase.Connected && !configurationApplyUnknown
            && Snapshot.SystemProxyActive != true)
            await ApplyLiveSystemProxyAsync(true, ct);
    }

    /// <summary>
    /// Turns the system proxy on or off for the running core without restarting it: on points
    /// the user's proxy at the core's mixed port (recorded in the proxy journal, so it is put back
    /// after a crash), off puts back the user's own setting. The snapshot then shows what the
    /// proxy setting holds. A failure throws, and the caller rolls the settings back.
    /// </summary>
    private async Task ApplyLiveSystemProxyAsync(bool enabled, CancellationToken ct)
    {
        var port = Snapshot.EffectiveMixedPort;
        if (enabled) await Task.Run(() => proxy.Enable(port, ct), ct);
        else await Task.Run(proxy.Disable, ct);
        var observation = await Task.Run(() => ReadProxyObservation(port), ct);
        systemProxyFailures = 0;
        Set(WithProxyObservation(Snapshot, observation, enabled && observation != SystemProxyObservation.Active));
    }

    /// <summary>
    /// Validates a profile before it is saved: the field audit of its configuration (or of the
    /// prepared one), the default geo data it needs, then the core's own check of the effective
    /// configuration against the geo data that a save scope holds leased. The result carries the
    /// warnings; its commit checks throw once the account, the authentication, a semantic, geo or
    /// utility intent changed or the held geo files moved on; disposing it releases the lease.
    /// </summary>
    private async Task<SaveConfigurationValidation> ValidateProfileForSaveCoreAsync(
        StoredProfile profile,
        ClientSettings settings,
        CancellationToken ct,
        string? preparedConfiguration,
        string[]? auditedWarnings,
        bool prepareDefaultGeo,
        string? importGroupDefinitions = null,
        string? coreVersion = null)
    {
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
        var token = cancellation.Token;
        var scope = new SemanticValidationScope
        {
            owner = this,
            token = token,
            account = Snapshot.AutomationAccountIdentity,
            authentication = Volatile.Read(ref authenticationIntent),
            intent = Interlocked.Read(ref semanticValidationIntent),
            geoGeneration = Interlocked.Read(ref geoIntent),
            utility = Interlocked.Read(ref utilityIntent),
            checkScope = () => { },
            cancellation = cancellation
        };
        semanticValidations.TryAdd(cancellation, 0);
        try
        {
            var warnings = auditedWarnings
                ?? await PrepareFieldAuditedConfigurationAsync(profile, settings, preparedConfiguration, token);
            var configuration = (JsonObject)ConfigurationFieldAuditPlan.Create(profile, settings, preparedConfiguration)
                .Inputs.Single(i => i.IsEffective).Configuration.DeepClone();
            configuration[GeoResourceKeys.GeoResources] = GeoResourceSources.Resolve(configuration, settings.GeoUrls).ConfigurationMapping();
            if (prepareDefaultGeo)
                await EnsureRequiredDefaultGeoAsync(configuration, settings,
                    () => CheckProfileIdentity(scope.account, scope.authentication, token), token);
            scope.resources = (await AcquireGeoSaveScopeAsync(configuration, token))!;
            if (semanticValidationRunner.NeedsCleanup) await semanticValidationRunner.StopAsync(token);
            var store = scope.resources.ValidationStore ?? GeoStore;
            var findings = coreVersion is null
                ? await semanticValidationRunner.ValidateAsync(configuration, store, token)
                : await semanticValidationRunner.ValidateWithCoreAsync(configuration, store, token, coreVersion);
            scope.Check();
            return new SaveConfigurationValidation([.. warnings.Concat(findings).Distinct(StringComparer.Ordinal)],
                token, scope.Check, scope.Check, scope.Release);
        }
        catch
        {
            if (scope.resources is not null) scope.Release();
            else
            {
                semanticValidations.TryRemove(cancellation, out _);
                cancellation.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Downloads a provider whose node-source names a route of the profile (a node or a group): a
    /// detection core of its own is started with only what that route needs, and the provider is
    /// read through that core's proxy port as providers are downloaded otherwise. The core is
    /// disposed on every path.
    /// </summary>
    private async Task<byte[]> DownloadProviderOnRouteAsync(
        JsonObject source,
        string route,
        Uri url,
        IReadOnlyDictionary<string, string[]> headers,
        CancellationToken ct)
    {
        var projection = ProviderBootstrap.Project(source, route);
        var core = nodeDetectionCoreFactory.Create(Guid.NewGuid());
        try
        {
            await core.StartRouteAsync(projection, route, ct);
            using var handler = ResourceReadHandler.CreateHandler(
                new SubscriptionRoute(SubscriptionRouteKind.Local, core.ProxyPort));
            return await new ProviderDownload { owner = this, url = url, headers = headers, ct = ct }
                .DownloadAsync(handler);
        }
        finally { await core.DisposeAsync(); }
    }
}

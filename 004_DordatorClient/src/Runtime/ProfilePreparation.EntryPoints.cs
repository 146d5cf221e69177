/*
 * Entry points that turn a stored profile into a runnable configuration string, or refresh only
 * its node sources. The overloads that take a string-returning fetch wrap it so that each result
 * becomes a byte array through FreezeStringBuffer, and a failed fetch rethrows its inner
 * exception. Everything then runs through PrepareBytesAsync or RefreshProviderSourcesAsync. The
 * internal PrepareAsync sets node-sources-only mode exactly when a target set is supplied. The
 * refresh overloads pass no MRS converter, and when no running configuration is given they take it
 * from ProfileSnapshot.Configuration(profile).
 */
using System.Threading;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>Fold host rules, remote providers, inline providers, proxy providers and proxy groups into Mihomo-compatible JSON.</summary>
    public static async Task<string> PrepareAsync(StoredProfile profile, ClientSettings settings,
        CancellationToken ct = default)
    {
        // The default fetch is DownloadProviderAsync, and the caller's token is passed through
        // unchanged.
        try
        {
            // Overload resolution on DownloadProviderAsync's signature decides whether this goes
            // through the string adapter or straight to the byte-based path.
            return await PrepareAsync(profile, settings, DownloadProviderAsync, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter only matches when the caller did not cancel. A cancellation from one of
            // the internal deadlines therefore reaches the caller as a data error with the "load
            // expired" text, not as a cancellation.
            throw new InvalidDataException(L.T("profile_error.load_expired"));
        }
    }

    /// <summary>Test/diagnostic overload: every remote file goes through <paramref name="fetch"/>.</summary>
    public static async Task<string> PrepareAsync(StoredProfile profile, ClientSettings settings,
        Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<string>> fetch, CancellationToken ct = default)
        => await PrepareBytesAsync(profile, settings,
            (url, headers, token) => fetch(url, headers, token).ContinueWith(t => t.IsCompletedSuccessfully
                ? new MemoryStream(MaterializedConfiguration.FreezeStringBuffer(t.Result)).ToArray()
                : throw t.Exception!.InnerException!,
                token, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default),
            null, ct, null, null, false);

    /// <summary>Production path.</summary>
    internal static async Task<string> PrepareAsync(StoredProfile profile, ClientSettings settings,
        Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch,
        IMrsRuleConverter? converter = null, CancellationToken ct = default,
        ProviderMaterialCache.Batch? cache = null, IReadOnlySet<ProviderSourceId>? nodeRefreshTargets = null,
        ProviderRouteFetch? routedFetch = null)
        => await PrepareBytesAsync(profile, settings, fetch, converter, ct, cache, nodeRefreshTargets,
            nodeRefreshTargets != null, routedFetch).ConfigureAwait(false);

    /// <summary>Resolve host/import patches and the original proxy base without trusting node files.</summary>
    public static string PrepareSourceConfiguration(StoredProfile profile, ClientSettings settings)
        => PrepareSource(profile, settings).Configuration.ToJsonString();

    /// <summary>Download only host proxy/proxy-provider files needed by the node page.</summary>
    public static Task<string> RefreshNodeSourcesAsync(StoredProfile profile, ClientSettings settings,
        CancellationToken ct = default)
        => RefreshNodeSourcesAsync(profile, settings, DownloadProviderAsync, ct);

    /// <summary>Test/diagnostic overload.</summary>
    public static Task<string> RefreshNodeSourcesAsync(StoredProfile profile, ClientSettings settings,
        Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<string>> fetch, CancellationToken ct = default)
        => RefreshNodeSourcesAsync(profile, settings,
            (url, headers, token) => fetch(url, headers, token).ContinueWith(t => t.IsCompletedSuccessfully
                ? new MemoryStream(MaterializedConfiguration.FreezeStringBuffer(t.Result)).ToArray()
                : throw t.Exception!.InnerException!,
                token, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default), ct);

    /// <summary>Refresh node providers without running any runtime rules, relays or groups.</summary>
    public static Task<string> RefreshNodeSourcesAsync(StoredProfile profile, ClientSettings settings,
        Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch, CancellationToken ct = default)
        => RefreshNodeSourcesAsync(profile, settings, ProfileSnapshot.Configuration(profile), fetch, ct);

    /// <summary>
    /// A public overload with no cache batch. It forwards null, so nothing is read from or added to
    /// a provider cache.
    /// </summary>
    public static Task<string> RefreshNodeSourcesAsync(StoredProfile profile, ClientSettings settings,
        string runningConfiguration, Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch,
        CancellationToken ct = default) => RefreshNodeSourcesAsync(profile, settings, runningConfiguration, fetch, ct,
            null);

    /// <summary>
    /// A null converter is passed on. A targeted provider declared in MRS format therefore fails
    /// with MissingMrsConverter before any download starts.
    /// </summary>
    internal static Task<string> RefreshNodeSourcesAsync(StoredProfile profile, ClientSettings settings,
        string runningConfiguration, Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch,
        CancellationToken ct, ProviderMaterialCache.Batch? cache,
        IReadOnlySet<ProviderSourceId>? nodeRefreshTargets = null, ProviderRouteFetch? routedFetch = null)
        => RefreshProviderSourcesAsync(profile, settings, runningConfiguration, fetch, null, ct, cache, nodeRefreshTargets, routedFetch);
}

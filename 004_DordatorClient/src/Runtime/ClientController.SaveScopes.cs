/*
 * Holds nested helpers: a scope that validates and releases geo resource handles, validation
 * wrappers around caller-supplied callbacks, a list that runs all checks and disposes in reverse,
 * and an immutable record of refresh inputs. Small async members dispose owned resources, await
 * subscription work and turn fetched provider text into UTF-8 bytes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;
using YamlDotNet.RepresentationModel;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private sealed partial record NodeSourceScope
    {
    }
    private sealed partial class GeoSaveScope(
        GeoResourceStore store,
        GeoResourceStore.HeldFile metadata,
        GeoResourceLease? assets,
        Action validate) : IDisposable
    {
        internal GeoResourceStore ValidationStore => store;
        /// <summary>
        /// The supplied callback runs first, then the asset lease's identity is checked only when a
        /// lease is held; either step can throw.
        /// </summary>
        internal void Validate() { validate(); assets?.VerifyIdentity(); }
        public void Dispose()
        {
            // The asset lease is released before the metadata file, and a null lease is skipped.
            assets?.Dispose();
            metadata?.Dispose();
        }
    }
    /// <summary>
    /// Each check and the release are callbacks supplied at construction, so their behaviour is set
    /// by whoever builds the instance.
    /// </summary>
    private sealed class SaveConfigurationValidation(
        string[] warnings,
        CancellationToken token,
        Action check,
        Action checkGeo,
        Action release) : IDisposable
    {
        internal string[] Warnings => warnings;
        internal CancellationToken Token => token;
        internal void CheckCommit() => check();
        internal void CheckGeoCommit() => checkGeo();
        public void Dispose() => release();
    }
    private sealed class SaveConfigurationValidations : IDisposable
    {
        internal void Add(SaveConfigurationValidation value) => items.Add(value);
        /// <summary>
        /// Checks run in insertion order, and the first one that throws stops the rest.
        /// </summary>
        internal void CheckCommit() { foreach (var item in items) item.CheckCommit(); }
        /// <summary>
        /// Disposal walks the list backwards, so the last validation added is released first.
        /// </summary>
        public void Dispose() { foreach (var item in items.AsEnumerable().Reverse()) item.Dispose(); }
        private readonly List<SaveConfigurationValidation> items = new();
    }
    private sealed record SubscriptionRefreshScope(
        StoredProfile Profile,
        string SelectedProfileId,
        long Generation,
        Dordator.Client.UI.ClientSettings Settings,
        bool Connected,
        string AccountScope,
        bool Authenticated,
        bool Guest,
        ManagedClient Client,
        PanelSession Session,
        int? ActiveProxyPort,
        string AccountIdentity,
        long AuthenticationIntent);

    private async Task DisposeGeoResourceDownloadAsync() => await geoResourceDownload.DisposeAsync();

    /// <summary>
    /// The monitor is awaited first; the refresh run is awaited only when one exists and the
    /// monitor did not throw.
    /// </summary>
    private async Task AwaitSubscriptionWorkAsync()
    {
        await subscriptionMonitor;
        if (subscriptionRefreshRun is not null) await subscriptionRefreshRun;
    }

    private async Task DisposeRewriteAsync() => await rewrite.DisposeAsync();

    /// <summary>
    /// With throwOnInvalid set, a lone surrogate in the fetched text throws rather than being
    /// encoded as a replacement character; "é" becomes two bytes.
    /// </summary>
    private async Task<byte[]> FetchProviderContentAsync(Uri uri, IReadOnlyDictionary<string, string[]> headers,
        CancellationToken caller)
    { var utf8 = new UTF8Encoding(false, true); return utf8.GetBytes(await providerFetcher(uri, headers, caller)); }
}

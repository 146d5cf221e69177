/*
 * Carries out one geo-resource request: loading, importing, selecting a default, resetting, or
 * refreshing from the remote catalog. The work runs in two sections under the shared operation
 * lock, with cancellation of other background work and any download done between them outside the
 * lock. The first section checks intents and captures the backend, session, account scope,
 * connection generation and phase. The second section rejects the request if the connection
 * changed meanwhile, then prepares, validates and either applies or commits the store change. Once
 * the busy flag has been published, the final block clears it again.
 */
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Windows;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// intent and auth are counter values read by the caller, and automatic marks scheduled updates
    /// that give way to any user-chosen selection.
    /// </summary>
    private async Task HandleRequestAsync(ClientRequest request, Action? checkAutomaticAdmission, long intent, long auth, bool automatic, CancellationToken caller)
    {
        // Loading takes the lock directly and skips the stopping token, busy flag and status
        // reporting used below.
        if (request.Action == ClientAction.LoadGeoResources)
        {
            await operation.WaitAsync(caller);
            try { CheckGeoRequest(request); await LoadGeoResourcesAsync(caller); } finally { operation.Release(); }
            return;
        }
        // Linking the tokens lets client shutdown abort the request as well as the caller, and
        // this same source is later stored as geoChangeCancellation.
        using var changeTokens = CancellationTokenSource.CreateLinkedTokenSource(caller, stopping.Token);
        var ct = changeTokens.Token;
        void ThrowIfCanceled() => ct.ThrowIfCancellationRequested();
        var geoCatalog = request.Action == ClientAction.UpdateGeoResources;
        IReadOnlyList<GeoResourceSource> sources = Array.Empty<GeoResourceSource>();
        object? backendOwner;
        object? session;
        object? accountScope;
        long connectionSeen;
        ConnectionPhase phaseSeen;
        await operation.WaitAsync(ct);
        try
        {
            CheckGeoRequest(request);
            // This return and the later automatic returns happen before the busy flag is
            // published, so the outer finally never runs for them and nothing needs resetting.
            if (automatic && !CanStartAutomaticGeo()) return;
            checkAutomaticAdmission?.Invoke();
            // If either counter moved since the caller read it, a newer geo or authentication
            // change has superseded this request.
            if (intent != Interlocked.Read(ref geoIntent) || auth != Volatile.Read(ref authenticationIntent))
                throw new OperationCanceledException(Text.GeoChanged, ct);
            if (!Snapshot.CanManageGeoResources) throw new InvalidOperationException(Text.NoAppData);
            var settings = Snapshot.Settings;
            backendOwner = backend;
            session = accountSession;
            accountScope = CurrentAccountScope;
            // These captured values are compared again after the unlocked download to detect a
            // reconnect or phase change, and in the error path to decide whether the status still
            // belongs to the current context.
            connectionSeen = Interlocked.Read(ref connectionGeneration);
            phaseSeen = Snapshot.Phase;
            IReadOnlyCollection<string> required;
            if (geoCatalog)
            {
                var profile = profiles.FirstOrDefault(p => p.Id == request.Id);
                var prepared = profile is null ? null : ProfilePreparation.PrepareSource(profile, settings);
                var localBase = prepared?.Configuration;
                // Only an explicit true enables manual sources, so a missing key or a false value
                // leaves includeManual false.
                bool includeManual = localBase?[Text.UseManualGeo]?.GetValue<bool>() == true;
                required = localBase is null ? [] : ConfigurationSemanticValidation.RequiredGeoData(
                    automatic ? JsonNode.Parse(activeGeoPlan?.BaseConfiguration ?? activeConfiguration ?? localBase.ToJsonString())!.AsObject() : localBase);
                sources = GeoResourceSources.Resolve(localBase, settings.GeoUrls).Select(includeManual, required.Contains(GeoFileNames.Asn, StringComparer.Ordinal));
                if (sources.Count == 0) throw new InvalidOperationException(Text.NoGeoSource);
                var current = await GeoStore.ReadAsync(ct);
                // The revision check fails the request if the store changed after the request was
                // built.
                if (current.Revision != request.ExpectedGeoRevision)
                    throw new InvalidOperationException(Text.GeoChanged);
                if (automatic && current.Selections.Any(static selection => selection.Origin != GeoResourceOrigin.DefaultRemote))
                    return;
                if (automatic)
                {
                    // Automatic updates drop kinds that already have a default remote selection;
                    // for example, with sources for two kinds and one of them already selected,
                    // only the other is downloaded.
                    sources = sources.Where(source => !current.Selections.Any(selection => selection.Origin == GeoResourceOrigin.DefaultRemote && selection.Kind == source.Kind)).ToArray();
                    if (sources.Count == 0) return;
                }
                GeoResourceSources.EnsureNoLocalConflicts(current, sources);
            }
            geoChangeCancellation = changeTokens;
            PublishGeoState(Snapshot with { GeoResourcesBusy = true, GeoResourceStatus = geoCatalog ? Text.UpdatingCatalog : Text.UpdatingGeo });
        }
        finally { operation.Release(); }
        GeoResourceDownloadBatch? candidates = null;
        try
        {
            // Manual requests stop competing background work first, and incrementing the intent
            // counters before each cancellation marks results still in flight as stale.
            if (!automatic)
            {
                Interlocked.Increment(ref nodeDetectionIntent);
                await CancelNodeDetectionAsync(null);
                Interlocked.Increment(ref utilityIntent);
                await CancelLatencyAsync();
                CancelProfileRefresh();
                CancelNodeSourceRefresh();
                CancelFolderSync();
            }
            if (geoCatalog)
                candidates = await geoResourceDownload.DownloadAsync(sources, ct);
            await operation.WaitAsync(ct);
            try
            {
                ThrowIfCanceled();
                if (connectionSeen != Interlocked.Read(ref connectionGeneration) || phaseSeen != Snapshot.Phase)
                    throw new OperationCanceledException(Text.ConnectionChanged, ct);
                // The prepared change is disposed when this block ends, whether or not it was
                // committed.
                await using var change = request.Action switch
                {
                    ClientAction.ImportGeoResource => request.Text is null ? throw new InvalidDataException(Text.NothingToImport) :
                        request.GeoResourceKind is { } importKind ? await GeoStore.PrepareImportAsync(request.Text, importKind, request.ExpectedGeoRevision, ct) :
                        throw new InvalidDataException(Text.NothingToImport),
                    ClientAction.UseDefaultGeoResource => request.GeoResourceKind is { } kind ? await GeoStore.PrepareDefaultAsync(kind, request.ExpectedGeoRevision, ct) :
                        throw new InvalidDataException(Text.NothingToImport),
                    ClientAction.ResetGeoResources => await GeoStore.PrepareResetDefaultsAsync(request.ExpectedGeoRevision, ct),
                    ClientAction.UpdateGeoResources => await GeoStore.PrepareRemoteAsync(candidates, request.ExpectedGeoRevision, ct, automatic),
                    _ => throw new InvalidOperationException(Text.GeoChanged)
                };
                ThrowIfCanceled();
                bool connected = ownsConnection && Snapshot.Phase == ConnectionPhase.Connected;
                bool changed = change.ResourcesChanged;
                // While connected, a catalog update counts as changed only when there is no active
                // plan or the plan's default contents differ from the new default remote
                // selections.
                if (geoCatalog && connected)
                    changed = activeGeoPlan is null ||
                        !activeGeoPlan.MatchesDefaultContents(change.After.Selections.Where(static selection => selection.Origin == GeoResourceOrigin.DefaultRemote));
                if (!geoCatalog || changed)
                    await ValidateGeoChangeAsync(change, ThrowIfCanceled, ct);
                GeoResourceSnapshot geo;
                // A change that matters while connected goes through ApplyConnectedGeoAsync; every
                // other case commits straight to the store.
                if (connected && (!geoCatalog || changed))
                    geo = await ApplyConnectedGeoAsync(change, ThrowIfCanceled, ct);
                else
                {
                    if (!connected && !automatic) CancelConnectionRecovery(true, true);
                    geo = await GeoStore.CommitAsync(change, ThrowIfCanceled, ct);
                }
                if (!geoCatalog || changed)
                    InvalidateGeoResults();
                // A non-catalog change reports GeoUpdated; an unchanged catalog reports
                // GeoCurrent; a changed catalog reports GeoNeedsRestart when connected and
                // GeoUpdated otherwise.
                PublishGeoState(Snapshot with { GeoResources = geo, GeoResourceStatus = !geoCatalog ? Text.GeoUpdated : !changed ? Text.GeoCurrent : connected ? Text.GeoNeedsRestart : Text.GeoUpdated });
                RebuildGeoSchedule();
            }
            finally { operation.Release(); }
        }
        catch (Exception exception)
        {
            // CancellationToken.None keeps the failure report from being canceled itself.
            await operation.WaitAsync(CancellationToken.None);
            try
            {
                // The status is shown only if account, profile, settings, backend, session and
                // scope still match, so a failure from an old context cannot overwrite the status
                // of a newer one.
                if (request.ExpectedAccountIdentity == Snapshot.AutomationAccountIdentity && request.Id == Snapshot.ProfileId && request.Settings == Snapshot.Settings &&
                    ReferenceEquals(backendOwner, backend) && ReferenceEquals(session, accountSession) && Equals(accountScope, CurrentAccountScope))
                    PublishGeoState(Snapshot with { GeoResourceStatus = exception is OperationCanceledException ? Text.GeoCanceled : exception.Message });
            }
            finally { operation.Release(); }
            throw;
        }
        finally
        {
            // Downloaded candidates are released on every path once the busy flag was set,
            // including failures.
            candidates?.Dispose();
            await operation.WaitAsync(CancellationToken.None);
            try
            {
                // The field is cleared only while it still holds this request's source, since a
                // later request may have stored its own.
                if (ReferenceEquals(geoChangeCancellation, changeTokens)) geoChangeCancellation = null;
                PublishGeoState(Snapshot with { GeoResourcesBusy = false });
            }
            finally { operation.Release(); }
        }
    }
}

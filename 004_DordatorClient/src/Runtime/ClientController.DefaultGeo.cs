/*
 * Downloads, prepares and commits the geo resources that configurations require, then publishes
 * the committed set into the client snapshot. FindAndEnsureManyAsync first checks that all
 * configurations agree on each resource kind, then runs EnsureRequiredDefaultGeoAsync once per
 * configuration in order. Each run registers a completion task in geoOperations and its
 * cancellation source in geoChangeCancellation under disposalLock, and removes both in its finally
 * block. After each await, a local check reruns the caller's scope check and passes the values
 * captured at start to ThrowIfGeoOperationInterrupted.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task EnsureRequiredDefaultGeoAsync(
        JsonObject configuration,
        ClientSettings settings,
        Action checkScope,
        CancellationToken cancellationToken)
    {
        var(snapshot, sources) = await ConfigurationSources(
            configuration,
            settings,
            cancellationToken,
            true);
        // With no required sources there is nothing to fetch, so the state checks below are
        // skipped as well.
        if (sources.Count == 0)
            return;
        if (snapshot.MetadataInvalid)
            throw new InvalidDataException(SR.Fmt("Error_ManifestJsonInvalid"));
        // Refuses to start while flags show an unfinished configuration apply, a pending stop
        // retry, or pending cleanup without connection ownership.
        if (configurationApplyUnknown
            || Snapshot.NeedsStopRetry
            || (cleanupPending && !ownsConnection))
            throw new InvalidOperationException(
                SR.Fmt("Error_ClientRuntimeStateCorrupted"));

        // Linking the tokens means both the caller's token and the stopping token cancel the
        // download and the commit.
        using var geoCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            stopping.Token);
        var ct = geoCancellation.Token;
        // These values are read once before any await; checkOperation hands them with the token to
        // ThrowIfGeoOperationInterrupted on every check.
        var intent = Interlocked.Read(in geoIntent);
        var operationBackend = backend;
        var operationSession = accountSession;
        var operationScope = CurrentAccountScope;
        void checkOperation()
        {
            checkScope();
            ThrowIfGeoOperationInterrupted(
                intent,
                operationBackend,
                operationSession,
                operationScope,
                ct);
        }

        // Asynchronous continuations keep code awaiting this task from running inline inside the
        // lock when TrySetResult is called.
        var operation = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (disposalLock)
        {
            // Checked under the same lock as the registration, so no operation is added once
            // disposal has begun.
            ObjectDisposedException.ThrowIf(disposing, this);
            geoOperations.Add(operation.Task);
            geoChangeCancellation = geoCancellation;
        }
        try
        {
            checkOperation();
            using var batch = await geoResourceDownload.DownloadAsync(
                sources,
                ct);
            checkOperation();
            var prepared = await GeoStore.PrepareRemoteAsync(
                batch,
                snapshot.Revision,
                ct,
                true);
            // A commit or publish failure is held until prepared is disposed, then rethrown with
            // its original stack trace.
            Exception? publishError = null;
            try
            {
                var committed = await GeoStore.CommitAsync(
                    prepared,
                    checkOperation,
                    ct);
                PublishGeoState(
                    Snapshot with { GeoResources = committed });
            }
            catch (Exception error)
            {
                publishError = error;
            }
            if (prepared is not null)
                await prepared.DisposeAsync();
            if (publishError is not null)
                ExceptionDispatchInfo.Capture(publishError).Throw();
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, since another run may
            // have replaced it.
            if (ReferenceEquals(geoChangeCancellation, geoCancellation))
                geoChangeCancellation = null;
            lock (disposalLock)
            {
                geoOperations.Remove(operation.Task);
                operation.TrySetResult();
            }
        }
    }

    private async Task FindAndEnsureManyAsync(
        IReadOnlyList<JsonObject> configurations,
        ClientSettings settings,
        Action checkScope,
        CancellationToken ct)
    {
        // Holds the first source seen for each kind. If two configurations need the same kind with
        // the same format and URL hash, they pass. A different hash throws before any download
        // starts.
        var approved = new Dictionary<GeoResourceKind, GeoResourceSource>();
        foreach (var configuration in configurations)
        {
            var (snapshot, required) = await ConfigurationSources(
                configuration,
                settings,
                ct,
                false);
            checkScope();
            // Invalid metadata matters only when the configuration requires at least one source.
            if (required.Count > 0 && snapshot.MetadataInvalid)
                throw new InvalidDataException(SR.Fmt("Error_ManifestJsonInvalid"));
            foreach (var source in required)
            {
                if (approved.TryGetValue(source.Kind, out var existing))
                {
                    if (existing.Format != source.Format
                        || existing.UrlSha256 != source.UrlSha256)
                        throw new InvalidDataException(
                            SR.Fmt("Error_BinaryManifestMismatch"));
                }
                approved[source.Kind] = source;
            }
        }
        // The second pass runs sequentially, and each call reads its configuration's sources
        // again.
        foreach (var configuration in configurations)
        {
            checkScope();
            await EnsureRequiredDefaultGeoAsync(
                configuration,
                settings,
                checkScope,
                ct);
            checkScope();
        }
    }
}

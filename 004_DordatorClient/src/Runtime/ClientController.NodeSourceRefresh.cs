/*
 * Refreshes a profile's node sources in the background: it fetches provider content, rebuilds the
 * configuration, then either reports it unchanged, applies it through a saved-subscription
 * restart, or transfers it to the running service and refreshes nodes, publishing one outcome.
 * Fetching and rebuilding run without the shared `operation` semaphore; applying and publishing
 * run while holding it, and most publishes first check NodeSourceScopeMatches so a superseded
 * refresh stays silent. The outer finally disposes the cache handles, records a false interval
 * attempt if no success was recorded, clears IsRefreshingNodeSources and disposes the cancellation
 * source.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security;
using System.Text.Json.Nodes;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// The method owns `cancellation` and disposes it on exit; it clears the shared
    /// nodeSourceRefreshCancellation field only while that field still refers to this source.
    /// </summary>
    private async Task RunNodeSourceRefreshAsync(NodeSourceScope scope, bool all, CancellationTokenSource cancellation)
    {
        // Yielding first returns control to the caller before any fetch work starts.
        await Task.Yield();
        var cancellationToken = cancellation.Token;
        ProviderCacheOperation? providerCache = null;
        ProviderMaterialCache.Batch? managedConsumption = null;
        // Becomes true once CompleteProviderIntervalAttempt has been called with true, so the
        // finally block does not record the attempt again as false.
        var tracksProviderInterval = false;
        try
        {
            string rebuilt;
            string? subscriptionOverride = null;
            string[] updated;
            try
            {
                providerCache = await BeginProviderCacheOperationAsync(
                    scope.Profile, scope.Settings, false, cancellationToken);
                // A managed profile gets its own material batch, used wherever providerCache is
                // null or has no Materials.
                if (scope.Profile.IsManaged)
                {
                    managedConsumption = new ProviderMaterialCache.Batch(
                        ProviderMaterialCache.Default, scope.Profile.Id, false);
                }
                // A full refresh passes cache materials; a named refresh runs inside
                // WithMrsPreparationAsync with no materials and only scope.Names.
                rebuilt = scope.Names is null
                    ? await ProfilePreparation.RefreshNodeSourcesAsync(scope.Profile, scope.Settings, scope.Configuration, FetchProviderContentAsync!,
                        cancellationToken, providerCache?.Materials ?? managedConsumption,
                        routedFetch: ProviderTransport)
                    : await WithMrsPreparationAsync(
                        ct => ProfilePreparation.RefreshNodeSourcesAsync(scope.Profile,
                            scope.Settings, scope.Configuration, FetchProviderContentAsync!, ct,
                            null, scope.Names, ProviderTransport), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // A named refresh that was superseded during fetching is dropped without
                // publishing anything.
                if (scope.Names is not null && !NodeSourceScopeMatches(scope, true))
                    return;
                var fullRebuildTargets = scope.Names ?? ProfilePreparation.NodeRefreshTargets(scope.Profile, scope.Settings);
                // When the provider entry chain itself is refreshed, the override is the rebuilt
                // text only if the chain needs a restart; otherwise RebuildProviderChains decides
                // whether an override exists.
                if (ProfilePreparation.RefreshesProviderEntryChain(scope.Profile, fullRebuildTargets))
                {
                    subscriptionOverride = ProfilePreparation.ProviderChainNeedsRestart(
                        scope.Profile, scope.Configuration, rebuilt)
                        ? rebuilt : null;
                }
                else
                    subscriptionOverride = ProfilePreparation.RebuildProviderChains(
                        scope.Profile, scope.Settings, scope.Configuration, rebuilt);
                // The audit sees the override when there is one, so `updated` describes the text
                // that will actually be applied.
                updated = await AuditProfileFieldsAsync(
                    scope.Profile, scope.Settings, cancellationToken,
                    subscriptionOverride ?? rebuilt);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation ends the refresh silently; the outer finally still runs.
                return;
            }
            catch (Exception ex)
            {
                // Waiting without a token means a failure result is still published even if
                // cancellation arrives now; SourceIndex is filled only for a NodeSourceException.
                await operation.WaitAsync();
                try
                {
                    if (NodeSourceScopeMatches(scope, true))
                        PublishNodeSourceResult(scope, NodeSourceRefreshOutcome.Failed,
                            sourceIndex: (ex as ProfilePreparation.NodeSourceException)?.SourceIndex);
                }
                finally { operation.Release(); }
                return;
            }

            // Cancellation while waiting here escapes to the outer catch without publishing.
            await operation.WaitAsync(cancellationToken);
            try
            {
                if (!NodeSourceScopeMatches(scope, true))
                    return;
                cancellationToken.ThrowIfCancellationRequested();
                // The comparison is on parsed JSON, so formatting or whitespace differences alone
                // count as Unchanged.
                if (JsonNode.DeepEquals(
                    JsonNode.Parse(scope.Configuration),
                    JsonNode.Parse(rebuilt)))
                {
                    // An unchanged result still counts as a successful interval attempt and still
                    // publishes the provider cache.
                    CompleteProviderIntervalAttempt(
                        scope, providerCache?.Materials ?? managedConsumption, true);
                    tracksProviderInterval = true;
                    PublishNodeSourceResult(scope, NodeSourceRefreshOutcome.Unchanged, updated: updated);
                    await PublishProviderCacheAsync(providerCache, cancellationToken);
                    return;
                }
                // An override is applied by restoring a saved subscription whose content is the
                // override text; any outcome not mapped below becomes Failed.
                if (subscriptionOverride is not null)
                {
                    var restored = await ApplySavedSubscriptionAsync(scope.Profile,
                        _ => Task.FromResult(subscriptionOverride), cancellationToken, restorePlan: true);
                    if (!NodeSourceScopeMatches(scope, false) || cancellationToken.IsCancellationRequested)
                        return;
                    var outcome = restored switch
                    {
                        ProfileRefreshOutcome.Updated => NodeSourceRefreshOutcome.Updated,
                        ProfileRefreshOutcome.Restored => NodeSourceRefreshOutcome.Restored,
                        ProfileRefreshOutcome.RecoveryFailed => NodeSourceRefreshOutcome.RecoveryFailed,
                        _ => NodeSourceRefreshOutcome.Failed
                    };
                    if (outcome == NodeSourceRefreshOutcome.Updated)
                    {
                        // The interval attempt is recorded against the current connection
                        // generation, read atomically, rather than the generation captured in
                        // scope.
                        InvalidateLatency(scope.Profile.Id, true);
                        CompleteProviderIntervalAttempt(
                            scope with { Generation = Interlocked.Read(ref connectionGeneration) },
                            providerCache?.Materials ?? managedConsumption, true);
                        tracksProviderInterval = true;
                    }
                    PublishNodeSourceResult(scope, outcome, updated: updated);
                    // The provider cache is published only when the restore produced Updated.
                    if (tracksProviderInterval) await PublishProviderCacheAsync(providerCache, cancellationToken);
                    return;
                }

                try
                {
                    // Applying in place requires a runtime revision, and ValidateRequest checks
                    // the rebuilt text against it; any exception from either step yields Failed
                    // before anything is applied.
                    if (string.IsNullOrEmpty(scope.RuntimeRevision)) throw new InvalidDataException(
                        "A public provider runtime revision is required");
                    ConfigurationTransfer.ValidateRequest(new ServiceRequest(ServiceAction.ConfigurationTransfer, rebuilt,
                        ExpectedRuntimeRevision: scope.RuntimeRevision));
                }
                catch (Exception)
                {
                    PublishNodeSourceResult(scope, NodeSourceRefreshOutcome.Failed);
                    return;
                }

                var prepared = false;
                try
                {
                    // If this throws and configurationApplyUnknown is set, Failed is published
                    // without the scope check, with the connection-state-unknown hint added unless
                    // the snapshot is Connected.
                    prepared = await ApplyProviderConfigurationAsync(
                        scope, rebuilt, cancellationToken);
                }
                catch (Exception)
                {
                    // Some failures are diagnosed before service replacement, while socket timeout,
                    // transport loss, or append loss is not observable enough to prove a switch.
                    if (configurationApplyUnknown)
                        PublishNodeSourceResult(scope,
                            NodeSourceRefreshOutcome.Failed,
                            updated: Snapshot.Phase == ConnectionPhase.Connected ? null
                                : [NativeText.ConnectionStateUnknownAction]);
                    else if (NodeSourceScopeMatches(scope, true) && !cancellationToken.IsCancellationRequested)
                        PublishNodeSourceResult(scope, NodeSourceRefreshOutcome.Failed);
                    return;
                }
                // A false result without an exception is also reported as Failed.
                if (!prepared)
                {
                    if (NodeSourceScopeMatches(scope, true) && !cancellationToken.IsCancellationRequested)
                        PublishNodeSourceResult(scope, NodeSourceRefreshOutcome.Failed);
                    return;
                }
                // Success is recorded as soon as the configuration is applied, so a later
                // node-refresh failure still counts as a successful attempt.
                CompleteProviderIntervalAttempt(
                    scope, providerCache?.Materials ?? managedConsumption, true);
                tracksProviderInterval = true;

                try
                {
                    // Latency data is reset and re-sourced from the rebuilt configuration only for
                    // scopes that refresh nodes.
                    if (scope.RefreshesNodes)
                    {
                        InvalidateLatency(scope.Profile.Id, true);
                        SetLatencySources(rebuilt);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!NodeSourceScopeMatches(scope, false)) return;
                    await RefreshCoreAsync(cancellationToken);
                    // Selections and their ticket from the scope are copied as transient group
                    // servers after the core refresh.
                    await CopyGroupServersAsync(transient: scope.Selections, transientTicket: scope.SelectionTicket,
                        ct: cancellationToken);
                    if (!NodeSourceScopeMatches(scope, false) || cancellationToken.IsCancellationRequested)
                        return;
                    PublishNodeSourceResult(scope, NodeSourceRefreshOutcome.Updated, updated: updated);
                    await PublishProviderCacheAsync(providerCache, cancellationToken);
                }
                catch (Exception)
                {
                    // The configuration is already applied here, so the outcome stays Updated with
                    // NodeRefreshCoreFailed appended to the list.
                    if (NodeSourceScopeMatches(scope, false) && !cancellationToken.IsCancellationRequested)
                        PublishNodeSourceResult(scope, NodeSourceRefreshOutcome.Updated,
                            updated: updated.Append(NativeText.NodeRefreshCoreFailed).ToArray());
                }
            }
            finally { operation.Release(); }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Cache handles are disposed before waiting for the semaphore, so they are not held
            // while blocked.
            providerCache?.Dispose();
            managedConsumption?.Dispose();
            // No token is passed because cancellation may already be requested, and this cleanup
            // must still run.
            await operation.WaitAsync();
            try
            {
                if (!tracksProviderInterval)
                    CompleteProviderIntervalAttempt(scope, null, false);
                Set(Snapshot with { IsRefreshingNodeSources = false }, true);
                lock (nodeSourceRefreshLock)
                {
                    // A newer refresh may have replaced the field; it is cleared only for this
                    // source, while this source is disposed either way.
                    if (ReferenceEquals(nodeSourceRefreshCancellation, cancellation))
                    {
                        nodeSourceRefreshCancellation = null;
                        nodeSourceRefreshAutomatic = false;
                    }
                    cancellation.Dispose();
                }
            }
            finally { operation.Release(); }
        }
    }
}

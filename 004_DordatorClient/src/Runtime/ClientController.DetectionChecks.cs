using System.Buffers.Binary;
using System.Buffers;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading.Channels;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using IOPath = System.IO.Path;
using IONetworkInformation = System.Net.NetworkInformation;

namespace Dordator.Client.Runtime;

// Node detection: option limits, scope checks, stage publication and cancellation.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    internal static NodeDetectionOptions ValidateNodeDetectionOptions(NodeDetectionOptions options)
    {
        // Limits are 4 MiB for the script and 1 MiB for the argument, counted in UTF-8 bytes, and
        // a finite timeout from 5 to 120 seconds. For example, 4.5 seconds or NaN is rejected.
        if (options.Script is null || options.Argument is null
            || System.Text.Encoding.UTF8.GetByteCount(options.Script) > 4 * 1024 * 1024
            || System.Text.Encoding.UTF8.GetByteCount(options.Argument) > 1024 * 1024
            || !double.IsFinite(options.TimeoutSeconds) || options.TimeoutSeconds is < 5 or > 120)
        {
            throw new InvalidDataException(Strings.DetectionOptionsInvalid);
        }
        return options;
    }

    static bool InvalidatesNodeDetection(ClientAction action) =>
        action switch
        {
            ClientAction.SelectNode => false,
            _ when InvalidatesNodeSourceRefresh(action) => true,
            ClientAction.ImportProfileUrl or ClientAction.ImportProfileFile or ClientAction.ImportProfileText
                or ClientAction.TestLatency or ClientAction.RefreshNodeProviders or ClientAction.ApplyPortableImport or ClientAction.RetryPortableRecovery
                or ClientAction.SynchronizeFolder or ClientAction.LoadNodeInventory or ClientAction.TestQuickPanel => true,
            _ => false
        };

    bool MatchesNodeDetectionScope(NodeDetectionSession session, ClientSnapshot value)
        => ReferenceEquals(nodeDetectionSession, session)
            && MatchesNodeDetectionScope(session.Scope, session.Target.Id, value);

    /// <summary>
    /// A detection result is valid only while every captured input still matches: account, both
    /// intents, the same profile instance, core settings, inventory, connection generation, phase,
    /// geo revision, and a target that still exists.
    /// </summary>
    bool MatchesNodeDetectionScope(NodeDetectionScope scope, string? target, ClientSnapshot value)
        => string.Equals(scope.AccountIdentity, value.AutomationAccountIdentity, StringComparison.Ordinal)
            && scope.AuthenticationIntent == Volatile.Read(ref authenticationIntent)
            && scope.Intent == Interlocked.Read(ref nodeDetectionIntent)
            && string.Equals(scope.Profile.Id, value.ProfileId, StringComparison.Ordinal)
            && profiles.Any(profile => ReferenceEquals(profile, scope.Profile))
            && SettingsChangePolicy.SameCoreInputs(scope.Settings, value.Settings)
            && string.Equals(scope.InventoryRevision, value.NodeInventoryRevision, StringComparison.Ordinal)
            && scope.ConnectionGeneration == Interlocked.Read(ref connectionGeneration)
            && scope.Phase == value.Phase
            && string.Equals(scope.GeoRevision, value.GeoResources?.Revision ?? "", StringComparison.Ordinal)
            && value.NodeInventoryTargets.Any(candidate => string.Equals(candidate.Id, target, StringComparison.Ordinal));

    ClientSnapshot WithNodeDetection(ClientSnapshot value)
    {
        // A completed result is dropped once its scope stops matching, so an old result is not
        // shown against changed inputs.
        if (nodeDetectionSession is null && completedNodeDetectionScope is { } completedScope
            && !MatchesNodeDetectionScope(completedScope, completedNodeDetectionTarget, value))
        {
            completedNodeDetectionScope = null;
            completedNodeDetectionTarget = null;
            value = value with { NodeDetection = new NodeDetectionState() };
        }
        NodeDetectionSession? session = nodeDetectionSession;
        // An out-of-scope running session is cancelled, but its run id, running flag and cleanup
        // flag are kept until the run itself finishes and clears them.
        if (session is not null && !MatchesNodeDetectionScope(session, value))
        {
            try { session.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            value = value with
            {
                NodeDetection = new NodeDetectionState
                {
                    RunId = session.Id,
                    IsRunning = value.NodeDetection.IsRunning,
                    CleanupRequired = value.NodeDetection.CleanupRequired,
                    Stage = value.NodeDetection.IsRunning ? Strings.WaitingForAuthenticationExpiryToStop : value.NodeDetection.Stage,
                    Error = value.NodeDetection.CleanupRequired ? value.NodeDetection.Error : null
                }
            };
        }
        // Detection can start during cleanup only if this process owns a connected session. Any
        // busy refresh, recovery or sync blocks it.
        bool ready = loaded && nodeDetectionSession is null && !nodeDetectionRunner.NeedsCleanup && !disposing
            && !value.IsManaged && value.ProfileId.Length > 0 && value.NodeInventoryTargets.Count > 0
            && value.NodeInventoryError is null && !value.NeedsStopRetry && (!cleanupPending || (ownsConnection && value.Phase == ConnectionPhase.Connected))
            && !value.RecoveryWaiting && !value.FolderSyncBusy && !value.PortableRecoveryRequired&& !value.IsRefreshingNodeSources && value.RefreshingProfileIds.Count == 0
            && value.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Connected or ConnectionPhase.Faulted;
        return value with
        {
            CanStartNodeDetection = ready,
            CanTestLatency = value.CanTestLatency && nodeDetectionSession is null
        };
    }

    void CheckNodeDetectionRequest(ClientRequest request, bool requireTarget)
    {
        StoredProfile profile = CurrentProfile;
        // The request must target the current, unmanaged profile at its current revision. With
        // requireTarget, the inventory revision must match and the target must exist.
        if (profile.IsManaged || request.Id != profile.Id
            || request.ExpectedAccountIdentity != Snapshot.AutomationAccountIdentity
            || request.ExpectedProfileRevision != ConfigurationEditing.Revision(profile)
            || requireTarget && (request.ExpectedInventoryRevision != Snapshot.NodeInventoryRevision
                || !Snapshot.NodeInventoryTargets.Any(target => string.Equals(target.Id, request.ExpectedNodeTargetId, StringComparison.Ordinal))))
        {
            throw new InvalidOperationException(Strings.NoNodeInventory);
        }
    }

    void CheckNodeDetectionScope(NodeDetectionSession session)
    {
        session.Cancellation.Token.ThrowIfCancellationRequested();
        if (!MatchesNodeDetectionScope(session, Snapshot))
        {
            throw new OperationCanceledException(Strings.NodeDetectionStopped, session.Cancellation.Token);
        }
    }

    async Task SetNodeDetectionStageAsync(NodeDetectionSession session, string stage, IReadOnlyList<string>? logs = null)
    {
        // Stage writes are serialized, so the pump and the run loop never interleave publishes.
        await nodeDetectionWrite.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            CheckNodeDetectionScope(session);
            Publish(Snapshot with { NodeDetection = new NodeDetectionState { RunId = session.Id, Stage = stage, Logs = logs ?? Snapshot.NodeDetection.Logs } });
        }
        finally { _ = nodeDetectionWrite.Release(); }
    }

    static string DisplayDetectionValue(JsonElement value) =>
        value.ValueKind != JsonValueKind.String
            ? System.Text.Json.JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true })
            : value.GetString() ?? "";

    async Task CancelNodeDetectionAsync(Guid? runId)
    {
        if (nodeDetectionSession is not { } session
            || runId is not null && session.Id != runId)
        {
            return;
        }
        // A second cancel, or one after a fault was already reported, does nothing.
        if (session.Cancellation.IsCancellationRequested || session.IsFaultPublished)
        {
            return;
        }
        try { session.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { return; }
        Task? run = session.Run;
        // If the run ends within 12 seconds, it has done its own cleanup. Otherwise cleanup is
        // forced here.
        if (run is not null && await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(12))).ConfigureAwait(false) == run)
        {
            return;
        }
        try { await CleanNodeDetectionAsync(session).ConfigureAwait(false); }
        catch (Exception ex)
        {
            ClientSnapshot latest = Snapshot;
            if (latest.NodeDetection.RunId == session.Id && latest.NodeDetection.IsRunning
                && session.TakeFaultPublication())
            {
                string message = Strings.NodeDetectionCleanupRequired + ": " + ex.Message;
                Publish(latest with { NodeDetection = new NodeDetectionState { RunId = session.Id, CleanupRequired = true, Error = message } });
            }
        }
    }
}

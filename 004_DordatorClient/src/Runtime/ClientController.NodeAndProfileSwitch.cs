/*
 * Handles manual node selection, switching between stored profiles, email verification codes with
 * a cooldown, and node detection progress updates. Node selection re-checks its request scope
 * after each await. When the controller owns a live connection, it changes the route on the core
 * before saving preferences. Profile switching disconnects, selects and connects the target
 * profile. If that fails, it reverts to the previous profile and tries to reconnect with the
 * configuration and nodes captured beforehand.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task SelectNodeAsync(ClientRequest request, NodeSelectionScope scope, CancellationToken ct)
    {
        // The scope is checked before the snapshot is read. It is checked again after each await,
        // because the snapshot and selections can change while awaiting.
        CheckNodeSelectionScope(scope, request, ct);
        var groups = Snapshot.NodeGrouping?.Groups ?? Array.Empty<NodeGroupItem>();
        var group = groups.FirstOrDefault(item => string.Equals(item.Name, request.Group, StringComparison.Ordinal));
        // The global picker applies only in Enhanced mode for the group named GroupName. It also
        // requires that the request has no automation context group, or that its group is missing
        // from the current groups.
        bool globalPicker = Snapshot.Settings.Mode == ProxyRouteModes.Enhanced
            && group?.Name == ProxyRouteModes.GroupName
            && (request.ExpectedAutomationContext?.Group is not { } contextGroup || !groups.Any(item => string.Equals(item.Name, contextGroup, StringComparison.Ordinal)));
        if (group is null) throw new InvalidOperationException(T(NODE_NOT_AVAILABLE));

        IReadOnlyList<(NodeItem, GlobalNodePicker.Route)> options = globalPicker
            ? GlobalNodePicker.Options(Snapshot, group)
            : Snapshot.Nodes.Where(node => node.Group == group.Name).Select(node => (node, new GlobalNodePicker.Route(group, node.Name, null))).ToArray();
        // Taking two matches is enough to tell a unique id from an ambiguous one. Zero or two
        // matches are both rejected below.
        var matches = options.Where(option => option.Item1.Name == request.Id).Take(2).ToArray();
        if (matches.Length != 1 || !matches[0].Item1.CanSelect || !NodeGroupPresentation.IsManual(matches[0].Item1.Kind) || matches[0].Item2 is not { } route)
            throw new InvalidOperationException(T(NODE_NOT_AVAILABLE));
        var node = matches[0].Item1;

        await LoadNodeSelectionsAsync(false, ct);
        CheckNodeSelectionScope(scope, request, ct);
        var key = SelectionKey(CurrentProfile, node.Group);
        // Selections are edited on a copy. The nodeSelections field is replaced only after the
        // core switch or the save has succeeded.
        var selections = new Dictionary<string, string>(nodeSelections, StringComparer.Ordinal);
        selections[key] = node.Name;
        if (node.Group == ProxyRouteModes.GroupName)
        {
            // A pin is stored only for a choice made through the global picker. A choice made any
            // other way removes the profile's existing pin.
            if (globalPicker) selections[GlobalPinKey(CurrentProfile)] = GlobalNodeSelection.Pin.Encode(route, node.TargetId);
            else selections.Remove(GlobalPinKey(CurrentProfile));
        }

        if (ownsConnection && Snapshot.Phase == ConnectionPhase.Connected)
        {
            // With a live owned connection, the route changes on the core first and the in-memory
            // selection is committed next. A later save failure of the listed kinds only sets a
            // notice, because the route is already in effect; the return skips the switched
            // notice.
            await SelectRouteOnCoreAsync(route, token => CheckNodeSelectionScope(scope, request, token), ct);
            nodeSelections = selections;
            AcceptNodeSelection(key);
            try
            {
                await SavePreferencesAsync(ct, null, null, selections, () => CheckNodeSelectionScope(scope, request, ct));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or Win32Exception)
            {
                Set(Snapshot with { Notice = T(NODE_SELECTION_NOT_SAVED) }, false);
                return;
            }
        }
        else
        {
            // Without an owned connection, persistence comes first. Scope is re-checked before
            // memory is updated, so a stale request saves nothing into nodeSelections.
            await SavePreferencesAsync(ct, null, null, selections, () => CheckNodeSelectionScope(scope, request, ct));
            CheckNodeSelectionScope(scope, request, ct);
            nodeSelections = selections;
            AcceptNodeSelection(key);
        }
        Set(Snapshot with { Notice = ownsConnection ? T(NODE_SWITCHED) : T(NODE_SELECTED) }, false);
    }

    private async Task SwitchProfileAsync(StoredProfile target, CancellationToken ct)
    {
        if (Snapshot.ProfileId == target.Id) return;
        if (!ownsConnection)
        {
            // When the connection is not owned, a disconnect happens only if cleanup, a stop retry
            // or an uncertain configuration apply is outstanding. After that, only the profile id
            // is saved and selected.
            if (cleanupPending || Snapshot.NeedsStopRetry || configurationApplyUnknown)
                await DisconnectAsync(ct, false, false, false);
            await SavePreferencesAsync(ct, null, Snapshot with { ProfileId = target.Id }, null, null);
            SelectProfile(target.Id);
            return;
        }

        await EnsureManagedFreshAsync(target, ct);
        using var validation = await ValidateProfileForSaveAsync(target, Snapshot.Settings, ct, null, null, null);
        validation.CheckCommit();
        // From here on, the validation's token replaces the caller's token.
        ct = validation.Token;
        var previousProfile = CurrentProfile;
        var previousProfileId = Snapshot.ProfileId;
        // The geo plan's base configuration is preferred over the active configuration. These
        // values are captured before disconnecting so the rollback can reconnect with them.
        var previousConfiguration = activeGeoPlan?.BaseConfiguration ?? activeConfiguration;
        var previousNodes = Snapshot.Nodes.ToArray();
        var previousNodeVersion = Interlocked.Read(ref nodeSelectionSequence);
        await DisconnectAsync(ct, false, false, false);
        try
        {
            ct.ThrowIfCancellationRequested();
            SelectProfile(target.Id);
            await ConnectAsync(ct);
            await SavePreferencesAsync(ct, null, null, null, validation.CheckGeoCommit);
        }
        catch (Exception exception)
        {
            if (ownsConnection) await DisconnectAsync(CancellationToken.None, false, false, false);
            SelectProfile(previousProfileId);
            // Reconnection is attempted only if not cancelled and no cleanup or stop retry is
            // pending. Otherwise the original exception is rethrown with just the profile id
            // reverted.
            if (!ct.IsCancellationRequested && !cleanupPending && !Snapshot.NeedsStopRetry)
            {
                try
                {
                    RestoreRunningSubscription(previousProfile);
                    await ConnectAsync(ct, previousConfiguration, previousNodes, previousNodeVersion, Array.Empty<string>());
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception restoreException)
                {
                    // A failed restore wraps both the switch failure and the restore failure.
                    throw new InvalidOperationException(T(PROFILE_SWITCH_RESTORE_FAILED), new AggregateException(exception, restoreException));
                }
            }
            throw;
        }
    }

    private async Task SendEmailCodeAsync(ClientRequest request, ManagedClient client, CancellationToken ct)
    {
        var email = Required(request.Text, EMAIL_FIELD);
        var key = ClientSnapshot.EmailCodeKey(email, request.Flag);
        // The cooldown is keyed by email and flag. Deadlines are published even when the request
        // is refused, so the UI can show the countdown; for example, 12.3 seconds left is reported
        // as 13.
        var remaining = emailCodeCooldown.Remaining(key);
        Set(Snapshot with { EmailCodeDeadlines = emailCodeCooldown.Deadlines() }, false);
        if (remaining > TimeSpan.Zero)
            throw new InvalidOperationException(F(EMAIL_CODE_COOLDOWN, Math.Ceiling(remaining.TotalSeconds)));
        await client.SendVerificationAsync(email, request.Flag, null, ct);
        // The cooldown starts only after the send succeeds.
        emailCodeCooldown.Sent(key);
        Set(Snapshot with { EmailCodeDeadlines = emailCodeCooldown.Deadlines(), Notice = T(EMAIL_CODE_SENT) }, false);
    }

    private async Task UpdateNodeDetectionStageAsync(NodeDetectionSession session, string stage, IReadOnlyList<string>? logs)
    {
        // Waiting uses the session's token, so cancelling the detection session abandons the wait
        // for the operation lock.
        await operation.WaitAsync(session.Cancellation.Token);
        try
        {
            CheckNodeDetectionScope(session);
            Set(Snapshot with
            {
                NodeDetection = Snapshot.NodeDetection with
                {
                    Stage = stage,
                    Logs = logs is null ? Snapshot.NodeDetection.Logs : logs.Take(500).ToArray()
                }
            }, false);
        }
        finally
        {
            operation.Release();
        }
    }
}

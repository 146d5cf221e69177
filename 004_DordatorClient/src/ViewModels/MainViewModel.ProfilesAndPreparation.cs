/*
 * These MainViewModel members start account-profile, import, subscription, connection-preparation
 * and profile-refresh work, through RunAsync or the controller, and then refresh the bindings.
 * Every outcome is read back from the controller snapshot or from State. It is accepted only if it
 * still belongs to the account identity, and for refreshes the selected profile, that started the
 * work. TryPrepareConnectionAsync runs an optional preparation delegate, one at a time, tracked
 * through connectionPreparation. It rejects the result if settings-relevant state changed while
 * the delegate was awaited. UpdateSelectedProfileAsync can chain an account sync, a profile update
 * or provider refresh, and a node inventory reload, then merges their messages.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dordator.Client.UI;
using Dordator.Client.Localization;
using Dordator.Shared;
using System.Windows;

namespace Dordator.Client.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Only the fetch, cancel and confirm profile actions pass. Any other action throws before the
    /// disposal check, and execution is tied to the view model's lifetime token.
    /// </summary>
    public async Task FetchAccountProfileAsync(ClientRequest request, CancellationToken cancellationToken = default)
    {
        if (request.Action is not (ClientAction.FetchAccountProfile or ClientAction.CancelAccountProfile or ClientAction.ConfirmAccountProfile))
        {
            throw new ArgumentException(Resources.auto_009_seum, nameof(request));
        }
        ObjectDisposedException.ThrowIf(disposed, this);
        lifetime.Token.ThrowIfCancellationRequested();
        try
        {
            await controller.ExecuteAsync(request, lifetime.Token);
        }
        finally
        {
            // Bindings are refreshed even when ExecuteAsync throws, but not after disposal or
            // lifetime cancellation, so a torn-down view model is left alone.
            if (!disposed && !lifetime.IsCancellationRequested)
            {
                RefreshBindings();
            }
        }
    }

    public async Task<ProfileImportResult?> ImportProfileUrlAsync(
        ClientRequest request,
        CancellationToken ct = default)
    {
        // The id comes from ImportRequestId, then ManualImportId, then Empty; for example, a null
        // ImportRequestId with ManualImportId G gives G.
        Guid id = request.ImportRequestId ?? request.ManualImportId ?? Guid.Empty;
        // A manual id is rejected if it differs from the chosen id or is used with a URL import;
        // for example, ImportRequestId A with ManualImportId B picks A, and B != A throws.
        if (id == Guid.Empty ||
            string.IsNullOrEmpty(request.ExpectedAccountIdentity) ||
            request.Action is not (ClientAction.ImportProfileUrl or
                ClientAction.ImportProfileFile or
                ClientAction.RestoreAccountProfiles) ||
            (request.ManualImportId is { } manualId &&
             (manualId != id ||
              request.Action == ClientAction.ImportProfileUrl)))
        {
            throw new ArgumentException(Resources.auto_010_0e5v, nameof(request));
        }
        // An import that cannot run now, including while another operation is busy, returns null
        // instead of throwing.
        if (disposed || lifetime.IsCancellationRequested || ct.IsCancellationRequested || IsBusy)
        {
            return null;
        }
        await RunAsync(request, ct);
        // The result counts only if its request id and identity match this request and the
        // snapshot's current automation account is still that identity, so an account switch
        // during RunAsync yields null.
        var snapshot = controller.Snapshot;
        return snapshot.ProfileImportResult is { RequestId: var resultId } result &&
            resultId == id &&
            result.AccountIdentity == request.ExpectedAccountIdentity &&
            snapshot.AutomationAccountIdentity == result.AccountIdentity
            ? result
            : null;
    }

    public Task RefreshAccountProfileAsync()
        => RunAsync();

    public async Task<bool> TryPrepareConnectionAsync(
        ClientRequest request,
        CancellationToken caller)
    {
        // Only one preparation may be in flight, so a concurrent call gets false.
        if (connectionPreparation is not null)
        {
            return false;
        }
        // The delegate is captured once so that a replacement during the await can be detected;
        // with no delegate there is nothing to prepare.
        var prepare = PrepareConnectionAsync;
        if (prepare is null)
        {
            return true;
        }

        // The state captured here is compared with State after the await.
        var settingsScope = State;
        // The linked source cancels when either the view model's lifetime or the caller cancels.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, caller);
        try
        {
            // Publishing the source and action before RefreshBindings lets the bindings show the
            // preparing state.
            connectionPreparation = linked;
            preparingAction = request.Action;
            RefreshBindings();
            try
            {
                bool prepared = await prepare(linked.Token);
                // Fails if cancelled, disposed, if the delegate was replaced while awaiting, or if
                // it reported failure.
                if (linked.IsCancellationRequested || disposed || PrepareConnectionAsync != prepare || !prepared)
                {
                    return false;
                }
                // A modeless settings window may persist while preparation is awaiting. Reject
                // that change by the expected identity.
                if (!SettingsProfileScopeCurrent(settingsScope) ||
                    State.IsAuthenticated != settingsScope.IsAuthenticated ||
                    State.IsGuest != settingsScope.IsGuest ||
                    State.Email != settingsScope.Email ||
                    State.ConfigurationRevision != settingsScope.ConfigurationRevision ||
                    State.Phase != settingsScope.Phase ||
                    State.NeedsStopRetry != settingsScope.NeedsStopRetry ||
                    State.RecoveryWaiting != settingsScope.RecoveryWaiting)
                {
                    Error = L.T(Resources.auto_011_d4v3);
                    return false;
                }
                // An optional expected automation context must also still match the current State.
                if (request.ExpectedAutomationContext is { } context && !context.Matches(State))
                {
                    Error = L.T(Resources.auto_012_n8_3);
                    return false;
                }
                return true;
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                if (!linked.IsCancellationRequested && !disposed)
                {
                    Error = ex.Message;
                }
                return false;
            }
            finally
            {
                // The fields are cleared only while they still refer to this call's source, so
                // another preparation's registration is not wiped.
                if (ReferenceEquals(connectionPreparation, linked))
                {
                    connectionPreparation = null;
                    preparingAction = null;
                }
                RefreshBindings();
            }
        }
        finally
        {
            // Disposed in the outer finally, after the inner finally has dropped the reference.
            linked.Dispose();
        }
    }

    public async Task RefreshTunServiceStatusAsync()
    {
        try
        {
            // Cancellation is always ignored; ObjectDisposedException only while the view model is
            // disposed or shutting down.
            await controller.RefreshTunServiceStatusAsync(lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException) when (disposed || lifetime.IsCancellationRequested)
        {
        }
    }

    public async Task<bool> RefreshSubscriptionAsync()
    {
        if (!CanUpdateAccountSubscription)
        {
            return false;
        }
        if (!await RunAsync(new ClientRequest(ClientAction.RefreshSubscription)
            { ExpectedAccountIdentity = State.AutomationAccountIdentity }))
        {
            // On failure the localized sync detail is prefixed to a different error; detail "X"
            // with Error "Y" becomes "X", the separator resource, then "Y".
            if (State.AccountNodeSyncDetail is { } detail &&
                Error is not null &&
                Error != L.T(detail))
            {
                Error = $"{L.T(detail)}{Resources.auto_013_d}{Error}";
            }
            return false;
        }
        // Any refresh outcome other than none, Updated or Unchanged counts as failure.
        if (State.AccountNodeUpdateOutcome is not (null or ProfileRefreshOutcome.Updated or ProfileRefreshOutcome.Unchanged))
        {
            return false;
        }
        // A subscription change can alter the credentials, address and processing policy of the
        // currently selected source. Reload that source under the scope carried by this update.
        if (State.IsManaged && State.NodeInventoryProviders.Any(p => !p.IsResolved) &&
            (NodeInventoryRequest(true) ?? NodeInventoryRequest(false)) is { } inventoryRequest)
        {
            if (!await RunNodeInventoryAsync(inventoryRequest, lifetime.Token))
            {
                return false;
            }
            // The target-count message is set only once every provider is resolved.
            if (!State.NodeInventoryProviders.Any(p => !p.IsResolved))
            {
                Message = L.F(Resources.auto_014__s_d8_bpg, State.NodeInventoryTargets.Count);
            }
            RefreshBindings();
        }
        return true;
    }

    public async Task<bool> UpdateSelectedProfileAsync()
    {
        if (!CanRefreshSelectedNodes)
        {
            return false;
        }

        // SingleOrDefault throws if more than one selected entry has kind "profile".
        var profile = State.Profiles.SingleOrDefault(p =>
            p.IsSelected && string.Equals(p.ActivatedKind, "profile", StringComparison.Ordinal));
        // A second call while the selected profile is refreshing turns into a cancellation
        // request.
        if (profile is not null && IsSelectedProfileRefreshing)
        {
            return await RunAsync(new ClientRequest(ClientAction.CancelProfileRefresh)
            { Id = profile.Id });
        }
        // Without a matching unmanaged profile, the call falls back to an account node refresh.
        if (profile is not { IsManaged: false })
        {
            return await RefreshAccountNodesAsync();
        }

        // The scope ties this run to the account identity and profile id; manualNodeUpdate marks
        // it until the finally block.
        var scope = (State.AutomationAccountIdentity, profile.Id);
        manualNodeUpdate = scope;
        nodeUpdateFeedback = null;
        RefreshBindings();

        string? success = null, error = null;
        try
        {
            bool accountSynchronized = true;
            // Signed-in non-guest users sync the account first. Its message or error is saved
            // because later runs may overwrite Message and Error.
            if (State.IsAuthenticated && !State.IsGuest)
            {
                accountSynchronized = await RefreshAccountNodesAsync();
                if (accountSynchronized)
                {
                    success = Message;
                }
                else
                {
                    error = Error ?? Message;
                }
                if (!ProfileRefreshCurrent(scope))
                {
                    return false;
                }
                // If neither the profile nor the node sources can refresh, the account sync result
                // is final.
                if (!profile.CanRefresh && !CanRefreshNodeSources)
                {
                    return accountSynchronized;
                }
            }
            bool updated;
            if (profile.CanRefresh)
            {
                if (!await RunAsync(new ClientRequest(ClientAction.UpdateProfile)
                    { Id = profile.Id }))
                {
                    return false;
                }
                if (!ProfileRefreshCurrent(scope))
                {
                    return false;
                }
                // The latest result for this profile decides; no result, or any outcome besides
                // Updated or Unchanged, fails.
                var outcome = State.ProfileRefreshResults
                    .LastOrDefault(result => result.ProfileId == profile.Id)?.Outcome;
                if (outcome is not (ProfileRefreshOutcome.Updated or ProfileRefreshOutcome.Unchanged))
                {
                    return false;
                }
                updated = outcome == ProfileRefreshOutcome.Updated;
                // A failed inventory reload after a successful update is reported as profile
                // feedback if the scope is still current.
                if (CanLoadNodeInventory && NodeInventoryRequest(false) is { } activeInventoryRequest)
                {
                    if (!await RunNodeInventoryAsync(activeInventoryRequest, lifetime.Token))
                    {
                        if (ProfileRefreshCurrent(scope))
                        {
                            ReportProfileRefresh(scope, Resources.auto_015_c382);
                        }
                        return false;
                    }
                }
            }
            else
            {
                if (!await RunAsync(new ClientRequest(ClientAction.RefreshNodeProviders)
                    { Id = profile.Id }))
                {
                    return false;
                }
                if (!ProfileRefreshCurrent(scope))
                {
                    return false;
                }
                // For provider refreshes, only an Updated source outcome counts as updated.
                var refreshOutcome = State.NodeSourceRefresh is { Outcome: NodeSourceRefreshOutcome.Updated };
                updated = refreshOutcome;
            }
            if (!ProfileRefreshCurrent(scope))
            {
                return false;
            }
            ReportProfileRefresh(scope, updated
                ? Resources.auto_016_3xma
                : Resources.auto_017_5qe);
            // The account sync result is returned, so a profile update that succeeds after a
            // failed account sync still returns false.
            return accountSynchronized;
        }
        finally
        {
            manualNodeUpdate = null;
            // The saved account-sync text is restored only for the current scope. Saved "A" with
            // Error "B" gives "A", a newline, "B"; a blank Error gives just "A".
            if (ProfileRefreshCurrent(scope))
            {
                if (error is not null && Error != error)
                {
                    Error = string.IsNullOrWhiteSpace(Error)
                        ? error
                        : error + Environment.NewLine + Error;
                }
                else if (success is not null && Message is null)
                {
                    Message = success;
                }
            }
            RefreshBindings();
        }

        // The scope stays current only while the account identity is unchanged and that profile is
        // still selected.
        bool ProfileRefreshCurrent((string AccountIdentity, string ProfileId) scope) =>
            State.AutomationAccountIdentity == scope.AccountIdentity &&
            State.Profiles.Any(p => p.IsSelected && p.Id == scope.ProfileId);
        // Feedback carries the scope and localized text, with both trailing slots null.
        void ReportProfileRefresh((string AccountIdentity, string ProfileId) scope, string message) =>
            nodeUpdateFeedback = (scope.AccountIdentity, scope.ProfileId, L.T(message), null, null);
    }
}

/*
 * Runs single client requests through controller.ExecuteAsync: stopping the connection, latency
 * tests, inbound settings saves, node inventory loads and refreshes, node choice, profile
 * availability checks and profile refreshes. Each runner checks that its action is allowed, links
 * the view model's lifetime token to its caller's token, sets a busy flag, refreshes bindings,
 * awaits the controller and clears its flags in finally. foregroundGeneration is shared state: the
 * connection runner increments it, so results and errors from latency, inventory and availability
 * work begun earlier are treated as stale. Errors are shown only while the state a run began with
 * still holds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Dordator.Client.Localization;

namespace Dordator.Client.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private async Task<bool> RunConnectionControlAsync(UI.ClientRequest request, CancellationToken caller)
    {
        // A second stop started while one is running, or any stop after shutdown began, returns
        // false without calling the controller.
        if (stoppingConnection || lifetime.IsCancellationRequested) return false;
        var contextExpectation = request.ExpectedAutomationContext;
        // A request tied to an automation context is refused when the state has moved on since the
        // request was made.
        if (contextExpectation is not null && !contextExpectation.Matches(State))
        {
            Error = L.T(ClientTexts.ConnectionContextChanged);
            return false;
        }
        CancelConnectionPreparation();
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, caller);
        try
        {
            // The flag and the generation bump come before the cancels, so runners woken by
            // cancellation already see a changed generation and drop their results.
            stoppingConnection = true;
            foregroundGeneration++;
            // The foreground token source is detached from its field before it is cancelled, so
            // the field no longer points at a cancelled source.
            var cancellation = foregroundCancellation;
            foregroundCancellation = null;
            foregroundAction = null;
            busy = false;
            cancellation?.Cancel();
            latencyCancellation?.Cancel();
            inventoryCancellation?.Cancel();
            Error = null;
            Message = null;
            RefreshBindings();
            await controller.ExecuteAsync(request, combined.Token);
            // Cancellation during the await means failure, even if the controller returned
            // normally.
            if (combined.IsCancellationRequested) return false;
            // State.NeedsStopRetry is read after the controller has run, and its value is kept in
            // stopRetry for later use.
            stopRetry = State.NeedsStopRetry;
            if (stopRetry)
            {
                Error = L.T(ClientTexts.ConnectionStopFailed);
                return false;
            }
            return true;
        }
        catch (OperationCanceledException) when (combined.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception)
        {
            // If the state no longer fits the request's context for execution, a context-change
            // error is shown and stopRetry is left unchanged; otherwise a retry is flagged.
            var contextNow = request.ExpectedAutomationContext;
            if (contextNow is not null && !contextNow.MatchesForExecution(State))
            {
                Error = L.T(ClientTexts.ConnectionStopContextChanged);
                return false;
            }
            stopRetry = true;
            Error = L.T(ClientTexts.ConnectionStopFailed);
            return false;
        }
        finally
        {
            stoppingConnection = false;
            RefreshBindings();
        }
    }

    private async Task<bool> RunLatencyAsync(UI.ClientRequest request, bool mainPage, CancellationToken caller)
    {
        // The TestLatency action is gated by CanToggleLatency; every other action that reaches
        // here is gated by CanTestLatency.
        var actionAllowed = request.Action == UI.ClientAction.TestLatency ? CanToggleLatency : CanTestLatency;
        if (!actionAllowed) return false;
        var profile = State.Profiles.SingleOrDefault(x => x.Id == State.ProfileId);
        // A latency run needs the selected profile plus non-empty profile and inventory revisions.
        if (profile is null || profile.Revision.Length == 0
            || State.NodeInventoryRevision.Length == 0) return false;
        // Each expectation the request carries must equal the current state; expectations it
        // leaves null are accepted here and filled in below.
        if (request.Id is not null && request.Id != State.ProfileId
            || request.ExpectedAccountIdentity is not null
                && request.ExpectedAccountIdentity != State.AutomationAccountIdentity
            || request.ExpectedProfileRevision is not null
                && request.ExpectedProfileRevision != profile.Revision
            || request.ExpectedInventoryRevision is not null
                && request.ExpectedInventoryRevision != State.NodeInventoryRevision)
            return false;
        // Pinning the current id and revisions into the request gives the controller the exact
        // state this run was approved for.
        request = request with
        {
            Id = State.ProfileId,
            ExpectedAccountIdentity = State.AutomationAccountIdentity,
            ExpectedProfileRevision = profile.Revision,
            ExpectedInventoryRevision = State.NodeInventoryRevision
        };
        // On the main page, with group members collapsed and no group given, the test is limited
        // to the primary group's name, which may itself be null.
        if (mainPage && !ShowAllGroupMembers && request.Group is null)
            request = request with { LatencyUrlGroup = NodeGroupView?.Primary?.Name };
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, caller);
        // A newer test overwrites latencyCancellation; finally clears the shared fields only if
        // they still hold this run's source, so an older run ending never resets a newer one.
        latencyCancellation = combined;
        var generation = foregroundGeneration;
        if (mainPage) mainLatencyCancellation = combined;
        var scope = (State.AutomationAccountIdentity, State.ProfileId, profile.Revision);
        latencyScope = scope;
        testing = true;
        Error = null;
        RefreshBindings();
        try
        {
            await controller.ExecuteAsync(request, combined.Token);
            // Success needs four things: no cancellation, no connection-control run since the
            // start, no newer test replacing latencyScope, and a scope that LatencyScopeCurrent
            // still accepts.
            return !combined.IsCancellationRequested
                && generation == foregroundGeneration
                && latencyScope == scope
                && LatencyScopeCurrent(scope);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            // Only a run that is still current and not cancelled shows its exception message.
            if (generation == foregroundGeneration && LatencyScopeCurrent(scope)
                && !combined.IsCancellationRequested) Error = ex.Message;
            return false;
        }
        finally
        {
            if (ReferenceEquals(mainLatencyCancellation, combined)) mainLatencyCancellation = null;
            if (ReferenceEquals(latencyCancellation, combined))
            {
                latencyCancellation = null;
                latencyScope = null;
                testing = false;
            }
            RefreshBindings();
        }
    }

    private async Task RunSettingsAsync()
    {
        if (disposed || !CanSaveInboundSettings) return;
        // The draft is refreshed and CanSaveInboundSettings is checked again, because the refresh
        // can change the outcome of the first check.
        RefreshInboundDraft();
        if (!CanSaveInboundSettings) return;
        var scope = State;
        var settings = scope.Settings with
        {
            PreserveInboundPorts = PreserveInboundPortsDraft,
            Listeners = string.IsNullOrWhiteSpace(ListenersDraft) ? null : ListenersDraft
        };
        inboundSavingSettings = settings;
        // Linked only to the lifetime token, so only shutdown or inboundCancellation can cancel a
        // save.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            inboundCancellation = cancellation;
            inboundRequestScope = scope;
            var request = new UI.ClientRequest(UI.ClientAction.ApplySettings)
            { Settings = settings, ExpectedAutomationContext = UI.AutomationContext.CaptureLocalSettings(scope) };
            // The draft is reset only when RunAsync reports success; on failure the user's edits
            // stay.
            if (await RunAsync(request, cancellation.Token)) ResetInboundDraft();
        }
        finally
        {
            inboundSavingSettings = null;
            inboundRequestScope = null;
            inboundCancellation = null;
            RefreshBindings();
        }
    }

    private async Task<bool> RunInventoryControlAsync(UI.ClientRequest request, CancellationToken ownerToken)
    {
        // Accepts only RefreshNodeProviders, gated by CanRefreshNodeSources, and
        // LoadNodeInventory, gated by CanLoadNodeInventory.
        if (disposed || lifetime.IsCancellationRequested || ownerToken.IsCancellationRequested
            || request.Action is not (UI.ClientAction.RefreshNodeProviders or UI.ClientAction.LoadNodeInventory)
            || (request.Action == UI.ClientAction.RefreshNodeProviders
                ? !CanRefreshNodeSources : !CanLoadNodeInventory)) return false;
        var profile = State.Profiles.SingleOrDefault(x => x.Id == State.ProfileId);
        // Unlike the latency and availability runners, every expectation must match exactly, null
        // included, so the caller must fill them all in.
        if (profile is null || request.Id != State.ProfileId
            || request.ExpectedAccountIdentity != State.AutomationAccountIdentity
            || request.ExpectedProfileRevision != profile.Revision
            || request.ExpectedInventoryRevision != State.NodeInventoryRevision) return false;
        var scope = (State.AutomationAccountIdentity, State.ProfileId, profile.Revision);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token, ownerToken);
        // Generation, phase and settings are captured now; InventoryCurrent compares them after
        // the await.
        var generation = foregroundGeneration;
        var phase = State.Phase;
        var settings = State.Settings;
        try
        {
            inventoryCancellation = cancellation;
            inventoryScope = scope;
            inventoryPending = true;
            Error = null;
            RefreshBindings();
            await controller.ExecuteAsync(request, cancellation.Token);
            // A load succeeds whenever it is still current; a provider refresh also needs an
            // Updated or Unchanged outcome.
            return InventoryCurrent()
                && (request.Action == UI.ClientAction.LoadNodeInventory
                    || State.NodeSourceRefresh?.Outcome is UI.NodeSourceRefreshOutcome.Updated
                        or UI.NodeSourceRefreshOutcome.Unchanged);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (InventoryCurrent())
                Error = ex.Message;
            return false;
        }
        finally
        {
            // The shared inventory fields are cleared only if a newer run has not taken them over.
            if (ReferenceEquals(inventoryCancellation, cancellation))
            {
                inventoryCancellation = null;
                inventoryScope = null;
                inventoryPending = false;
            }
            RefreshBindings();
        }

        bool InventoryCurrent() => generation == foregroundGeneration
            && State.Phase == phase
            && State.Settings == settings
            && LatencyScopeCurrent(scope);
    }

    private async Task<bool> RunNodeChoiceAsync(UI.ClientRequest request, CancellationToken caller)
    {
        if (!CanChooseNode || lifetime.IsCancellationRequested || caller.IsCancellationRequested) return false;
        // The whole State is captured, but NodeScopeCurrent compares only account identity and
        // profile id.
        var scope = State;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, caller);
        try
        {
            selectingNode = true;
            Error = null;
            RefreshBindings();
            await controller.ExecuteAsync(request, cancellation.Token);
            return !cancellation.IsCancellationRequested && NodeScopeCurrent();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (NodeScopeCurrent() && !cancellation.IsCancellationRequested)
                Error = ex.Message;
            return false;
        }
        finally
        {
            selectingNode = false;
            RefreshBindings();
        }

        bool NodeScopeCurrent() => State.AutomationAccountIdentity == scope.AutomationAccountIdentity
            && State.ProfileId == scope.ProfileId;
    }

    private async Task<bool> RunProfileAvailabilityAsync(UI.ClientRequest request, CancellationToken caller)
    {
        if (!CanRefreshNodeSources) return false;
        var profile = State.Profiles.SingleOrDefault(p => p.Id == State.ProfileId);
        // Expectations left null are accepted and then filled in from the state; request.Id is
        // checked but never rewritten.
        if (profile is null || request.Id != State.ProfileId
            || request.ExpectedAccountIdentity is not null
                && request.ExpectedAccountIdentity != State.AutomationAccountIdentity
            || request.ExpectedProfileRevision is not null
                && request.ExpectedProfileRevision != profile.Revision
            || request.ExpectedInventoryRevision is not null
                && request.ExpectedInventoryRevision != State.NodeInventoryRevision)
            return false;
        request = request with
        {
            ExpectedAccountIdentity = State.AutomationAccountIdentity,
            ExpectedProfileRevision = profile.Revision,
            ExpectedInventoryRevision = State.NodeInventoryRevision
        };
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, caller);
        var generation = foregroundGeneration;
        try
        {
            refreshingNodeSources = true;
            nodeUpdateFeedback = null;
            Error = null;
            RefreshBindings();
            await controller.ExecuteAsync(request, cancellation.Token);
            // Success depends only on the refresh outcome recorded in State, not on the generation
            // or the profile staying the same.
            return State.NodeSourceRefresh?.Outcome is UI.NodeSourceRefreshOutcome.Updated
                or UI.NodeSourceRefreshOutcome.Unchanged;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            // The error text is shown only if the run was not cancelled, no connection-control run
            // happened since, and the same profile is still selected.
            if (!cancellation.IsCancellationRequested && generation == foregroundGeneration
                && request.Id == State.ProfileId)
                Error = L.T(ClientTexts.NodeSourceRefreshFailed);
            return false;
        }
        finally
        {
            refreshingNodeSources = false;
            RefreshBindings();
        }
    }

    private async Task<bool> RunProfileRefreshAsync(UI.ClientRequest request, CancellationToken caller)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, caller);
        var generation = foregroundGeneration;
        // A cancel request skips the busy check, leaves messages and feedback alone, and does not
        // touch the call counter.
        var cancelling = request.Action == UI.ClientAction.CancelProfileRefresh;
        if (!cancelling && IsBusy) return false;
        if (!cancelling)
        {
            nodeUpdateFeedback = null;
            // profileRefreshCalls counts overlapping non-cancel calls; finally decrements it, so
            // two concurrent refreshes give 2, then 1, then 0.
            profileRefreshCalls++;
            Error = null;
            Message = null;
            RefreshBindings();
        }
        try
        {
            await controller.ExecuteAsync(request, cancellation.Token);
            // Any run that completes without an exception counts as success, cancel requests
            // included.
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            if (!cancellation.IsCancellationRequested && generation == foregroundGeneration)
                Error = L.T(ClientTexts.ProfileRefreshFailed);
            return false;
        }
        finally
        {
            if (!cancelling) profileRefreshCalls--;
            RefreshBindings();
        }
    }
}

/*
 * Runs node detection for one profile and shows its progress. The constructor snapshots the
 * account, profile, profile revision and settings from the main model, and any later change to
 * these invalidates the view. Starting a run saves the options, checks the scope again, then sends
 * a start request with a new run id. Picking a target, losing the selected target and closing all
 * wait for a cancel request to succeed first. Main-model change events copy the model's detection
 * state into the local display only while its run id matches the request this view owns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.ViewModels;

internal sealed class NodeDetectionViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly MainViewModel model;
    private readonly string account;
    private readonly string profile;
    private readonly string revision;
    private readonly ClientSettings settings;
    /// <summary>
    /// Cancelled by Dispose; every model call and each run's linked token depends on it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Per-run token source, cleared in StartAsync's finally only if a later start has not replaced
    /// it.
    /// </summary>
    private CancellationTokenSource? runCancellation;
    /// <summary>
    /// Identifies the run this view owns. Cancel requests are built from it, and StartAsync
    /// compares references against it to tell whether its run is still current.
    /// </summary>
    private ClientRequest? runRequest;
    /// <summary>
    /// Pending cancel task, shared so that overlapping callers await the same request.
    /// </summary>
    private Task<bool>? cancelRun;
    private NodeDetectionState display = new();
    private IReadOnlyList<NodeInventoryTarget> targets;
    private PropertyChangedEventHandler? changed;
    private bool pending;
    private bool changingTarget;
    private bool closing;
    private bool closed;
    private bool invalid;
    private bool cancelling;
    private string? localError;
    private string script;
    private string argument;
    private string selected;
    private double timeout;

    internal NodeDetectionViewModel(MainViewModel model)
    {
        ClientSnapshot state = model.State;
        this.model = model;
        account = state.AutomationAccountIdentity;
        profile = state.ProfileId;
        // If the profile is missing, the revision is empty and ScopeCurrent fails, so the view
        // starts out invalid.
        revision = state.Profiles.FirstOrDefault(p => p.Id == profile)?.Revision ?? "";
        settings = state.Settings;
        targets = [.. state.NodeInventoryTargets];
        selected = targets.FirstOrDefault()?.Id ?? "";
        script = state.NodeDetectionOptions.Script;
        argument = state.NodeDetectionOptions.Argument;
        // Non-finite values fall back to 30 and others are clamped, so 200 becomes 120 and 2
        // becomes 5.
        timeout = double.IsFinite(state.NodeDetectionOptions.TimeoutSeconds) ? Math.Clamp(state.NodeDetectionOptions.TimeoutSeconds, 5, 120) : 30;
        // Reattaches to a run that is still running or needs cleanup, provided its target is still
        // listed, so Cancel can address that run id.
        if ((state.NodeDetection.IsRunning || state.NodeDetection.CleanupRequired) && state.NodeDetection.RunId is Guid id && targets.Any(t => t.Id == state.NodeDetection.TargetId))
        {
            selected = state.NodeDetection.TargetId;
            runRequest = Request(ClientAction.StartNodeDetection, id);
            display = state.NodeDetection;
        }
        invalid = !ScopeCurrent();
        model.PropertyChanged += Changed;
    }

    /// <summary>
    /// Handlers are stored in a private field so Notify can stop raising events once the view is
    /// closed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged
    {
        add => changed += value;
        remove => changed -= value;
    }
    public IReadOnlyList<NodeInventoryTarget> Targets => targets;
    public string SelectedTargetId => selected;

    public string Script
    {
        get => script;
        set
        {
            if (!CanEdit || script == value) return;
            script = value;
            Notify();
        }
    }

    public string Argument
    {
        get => argument;
        set
        {
            if (!CanEdit || argument == value) return;
            argument = value;
            Notify();
        }
    }

    public double TimeoutSeconds => timeout;
    public string TimeoutLabel => L.F("NodeDetectionTimeoutFmt", timeout.ToString("0", CultureInfo.InvariantCulture));
    public bool IsRunning => pending || display.IsRunning || cancelling;
    /// <summary>
    /// Edits are blocked while a run is active or pending cleanup, so the options sent with a run
    /// match what the form shows.
    /// </summary>
    public bool CanEdit => !closed && !closing && !invalid && !IsRunning && !changingTarget && !display.CleanupRequired;
    public bool CanStart => CanEdit && ScopeCurrent() && model.State.CanStartNodeDetection && targets.Any(t => t.Id == selected) && !string.IsNullOrWhiteSpace(script);
    /// <summary>
    /// A run that has stopped but still needs cleanup can still be cancelled, which clears it.
    /// </summary>
    public bool CanCancel => !closed && runRequest?.NodeDetectionRunId is not null && (IsRunning || display.CleanupRequired) && !cancelling;
    public string Stage => invalid ? L.T("NodeDetectionInvalidatedLabel") : cancelling ? L.T("HtmlScriptTestCancelling") : ClientStateDisplay.NodeDetection(display.Stage);
    public string? Error => localError ?? display.Error;
    public bool UsedCachedScript => display.UsedCachedScript;
    public string Result => display.Result ?? L.T("HtmlScriptTestIdle");
    public string Progress => display.Progress ?? L.T("NodeDetectionNoSnapshot");
    public string Logs => string.Join(Environment.NewLine, display.Logs);
    public string TargetLabel => display.NodeName.Length == 0 ? "" : display.Provider is null ? L.F("NodeDetectionTargetLabelFmt", display.NodeName) : L.F("PreferredNetworkEquipmentTargetFmt", display.NodeName, display.Provider);
    public bool IsClosing => closing;

    internal void StepTimeout(int direction)
    {
        if (!CanEdit) return;
        // Only the sign of the direction counts: a direction of -3 moves 30 to 25, and 5 stays at
        // 5.
        timeout = Math.Clamp(timeout + Math.Sign(direction) * 5, 5, 120);
        Notify();
    }

    /// <summary>
    /// Settings are compared with ==, and managed profiles or a changed revision put the view out
    /// of scope.
    /// </summary>
    private bool ScopeCurrent() => !closed && !invalid && model.State.AutomationAccountIdentity == account && model.State.ProfileId == profile && model.State.Settings == settings && model.State.Profiles.Any(p => p.Id == profile && !p.IsManaged && p.Revision == revision);

    private NodeDetectionOptions Options() => new()
    {
        Script = script,
        Argument = argument,
        TimeoutSeconds = timeout
    };

    /// <summary>
    /// The inventory revision and selected target are read at call time, so the start request keeps
    /// the revision seen before the options save.
    /// </summary>
    private ClientRequest Request(ClientAction action, Guid? id = null) => new(action)
    {
        Id = profile,
        ExpectedAccountIdentity = account,
        ExpectedProfileRevision = revision,
        ExpectedInventoryRevision = model.State.NodeInventoryRevision,
        ExpectedNodeTargetId = selected,
        NodeDetectionRunId = id,
        NodeDetectionOptions = Options()
    };

    private void Notify()
    {
        // A null property name tells bindings that every property may have changed.
        if (!closed) changed?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    internal async Task StartAsync()
    {
        if (!CanStart) return;
        // The limit is counted in UTF-8 bytes, not characters: 600,000 two-byte characters are
        // 1,200,000 bytes and are rejected.
        if (Encoding.UTF8.GetByteCount(script) > 1_000_000)
        {
            localError = L.T("NodeDetectionScriptTooLong");
            Notify();
            return;
        }
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        runCancellation = linked;
        pending = true;
        localError = null;
        ClientRequest request = runRequest = Request(ClientAction.StartNodeDetection, Guid.NewGuid());
        NodeInventoryTarget target = targets.Single(t => t.Id == selected);
        // Placeholder display shown until the model reports state for this run id.
        display = new() { RunId = request.NodeDetectionRunId, TargetId = selected, NodeName = target.Name, Provider = target.Provider, Stage = L.T("NodeDetectionPreparingToastLabel") };
        Notify();
        try
        {
            // Saves the options first, without a run id, so the saved options do not carry a run
            // id.
            await model.ExecuteNodeDetectionAsync(request with { Action = ClientAction.SaveNodeDetectionOptions, NodeDetectionRunId = null }, linked.Token).ConfigureAwait(true);
            linked.Token.ThrowIfCancellationRequested();
            // The model may have changed during the save, so scope, inventory revision and target
            // are checked again. Any mismatch is treated as a cancellation.
            if (!ScopeCurrent() || model.State.NodeInventoryRevision != request.ExpectedInventoryRevision || !model.State.NodeInventoryTargets.Any(t => t.Id == request.ExpectedNodeTargetId))
                throw new OperationCanceledException(L.T("NodeDetectionInvalidatedRequest"), linked.Token);
            await model.ExecuteNodeDetectionAsync(request, linked.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Marked cancelled only if this request is still current and the model has not asked
            // for cleanup, so a cleanup state is not hidden.
            if (!closed && !invalid && ReferenceEquals(runRequest, request) && !display.CleanupRequired) display = display with { IsRunning = false, Stage = L.T("ProvisioningCancelled") };
        }
        catch (Exception exception)
        {
            if (!closed && !invalid && ReferenceEquals(runRequest, request))
                localError = exception.Message;
        }
        finally
        {
            // Resets the pending flag only when the source is still this call's own.
            if (ReferenceEquals(runCancellation, linked))
            {
                runCancellation = null;
                pending = false;
            }
            CopyCurrentRun();
            Notify();
        }
    }

    internal Task<bool> CancelAsync()
    {
        // Overlapping callers share the cancel task that is still in flight.
        if (cancelRun is { IsCompleted: false }) return cancelRun;
        // With no run to cancel, the call reports success.
        if (closed || runRequest is null) return Task.FromResult(true);
        cancelling = true;
        // CancelCoreAsync yields first, so the local token below is cancelled before the cancel
        // request goes to the model.
        cancelRun = CancelCoreAsync(runRequest);
        runCancellation?.Cancel();
        Notify();
        return cancelRun;
    }

    private async Task<bool> CancelCoreAsync(ClientRequest request)
    {
        await Task.Yield();
        try
        {
            await model.ExecuteNodeDetectionAsync(request with { Action = ClientAction.CancelNodeDetection, NodeDetectionOptions = null }, lifetime.Token).ConfigureAwait(true);
            // Success means the view is still open and the model has either moved on to another
            // run or needs no cleanup for this one.
            return !closed && (model.State.NodeDetection.RunId != request.NodeDetectionRunId || !model.State.NodeDetection.CleanupRequired);
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception exception)
        {
            if (!closed && !invalid) localError = exception.Message;
            return false;
        }
        finally
        {
            cancelling = false;
            CopyCurrentRun();
            Notify();
        }
    }

    internal async Task SelectTargetAsync(string id)
    {
        if (closed || closing || changingTarget || selected == id || !targets.Any(t => t.Id == id)) return;
        changingTarget = true;
        Notify();
        try
        {
            // The switch is abandoned if the cancel failed or the scope changed while waiting.
            if (!await CancelAsync().ConfigureAwait(true) || !ScopeCurrent() || !targets.Any(t => t.Id == id)) return;
            selected = id;
            runRequest = null;
            display = new();
            localError = null;
        }
        finally
        {
            changingTarget = false;
            Notify();
        }
    }

    internal async Task<bool> CloseAsync()
    {
        // A second or late close returns false without doing anything.
        if (closing || closed) return false;
        closing = true;
        Notify();
        try
        {
            if (!await CancelAsync().ConfigureAwait(true)) return false;
            // Saves the options on close only while the scope and the selected target are still
            // valid.
            if (ScopeCurrent() && targets.Any(t => t.Id == selected)) await model.ExecuteNodeDetectionAsync(Request(ClientAction.SaveNodeDetectionOptions), lifetime.Token).ConfigureAwait(true);
            return true;
        }
        catch (OperationCanceledException) { return invalid; }
        catch (Exception exception)
        {
            if (!closed && !invalid) localError = L.T("NodeDetectionOptionSaveFailedPrefix") + exception.Message;
            return false;
        }
        finally
        {
            closing = false;
            Notify();
        }
    }

    private void CopyCurrentRun()
    {
        // Accepts the model state only when it describes the run this view owns.
        if (!closed && !invalid && runRequest?.NodeDetectionRunId is Guid id && model.State.NodeDetection.RunId == id) display = model.State.NodeDetection;
    }

    private void Changed(object? sender, PropertyChangedEventArgs args)
    {
        if (closed) return;
        if (!ScopeCurrent())
        {
            // Already invalid, so only the bindings are refreshed.
            if (invalid) { Notify(); return; }
            invalid = true;
            display = new();
            localError = null;
            // Stops the local run first, then asks the model to cancel it, without awaiting.
            runCancellation?.Cancel();
            _ = CancelAsync();
            Notify();
            return;
        }
        CopyCurrentRun();
        targets = [.. model.State.NodeInventoryTargets];
        // Replaces the selection in the background when the selected target has disappeared,
        // unless a target change is already in progress.
        if (!changingTarget && !targets.Any(t => t.Id == selected)) _ = RemovedTargetAsync();
        Notify();
    }

    private async Task RemovedTargetAsync()
    {
        changingTarget = true;
        try
        {
            // After a successful cancel, falls back to the first remaining target, or to an empty
            // id if none remain.
            if (await CancelAsync().ConfigureAwait(true) is false || !ScopeCurrent()) return;
            selected = targets.FirstOrDefault()?.Id ?? "";
            runRequest = null;
            display = new();
            localError = null;
        }
        finally
        {
            changingTarget = false;
            Notify();
        }
    }

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        model.PropertyChanged -= Changed;
        // The token is cancelled before it is disposed, so pending model calls see a cancellation.
        // The run source is disposed by StartAsync's using.
        lifetime.Cancel();
        runCancellation?.Cancel();
        lifetime.Dispose();
    }
}

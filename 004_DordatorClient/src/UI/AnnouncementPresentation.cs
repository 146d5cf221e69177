/*
 * Runs the announcement panel's load-and-show lifecycle for one signed-in account session.
 * AnnouncementStartupAttempt gates the one automatic popup. AnnouncementPresentation ties its
 * state to an identity key from the snapshot. AccountChanged and Show run Synchronize first, which
 * on a key change cancels the fetch in flight and clears notices. Load runs at most one fetch at a
 * time, and ReadAsync publishes a result only while its request is still current. Changed is
 * raised after each state change that should be seen.
 */
namespace Dordator.Client.UI;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal sealed class AnnouncementStartupAttempt
{
    internal static readonly AnnouncementStartupAttempt Process = new();

    private enum State
    {
        Ready,
        Pending,
        Finished
    }

    private State state = State.Ready;

    /// <summary>
    /// Returns true only while Ready, so only the first caller claims the automatic attempt.
    /// </summary>
    internal bool Begin()
    {
        if (state != State.Ready)
            return false;
        state = State.Pending;
        return true;
    }

    internal void Complete() => state = State.Finished;

    /// <summary>
    /// Only a pending attempt is re-armed; a finished one stays finished.
    /// </summary>
    internal void CancelForSessionChange()
    {
        if (state == State.Pending)
            state = State.Ready;
    }
}

internal sealed class AnnouncementPresentation : IDisposable
{
    private readonly Func<ClientSnapshot> snapshot;
    private readonly Func<CancellationToken, Task<IReadOnlyList<AnnouncementItem>>> fetch;
    private readonly AnnouncementStartupAttempt startup;
    private CancellationTokenSource? request;
    private string? sessionKey;
    /// <summary>
    /// Incremented on each load, session change and dispose; a read compares its captured id to
    /// learn whether it still owns request and IsLoading.
    /// </summary>
    private long requestId;
    /// <summary>
    /// True only for automatic loads, which open the panel on results instead of reporting errors.
    /// </summary>
    private bool presentWhenLoaded;
    private bool disposed;

    internal AnnouncementPresentation(
        Func<ClientSnapshot> snapshot,
        Func<CancellationToken, Task<IReadOnlyList<AnnouncementItem>>> fetch,
        AnnouncementStartupAttempt startup)
    {
        this.snapshot = snapshot;
        this.fetch = fetch;
        this.startup = startup;
    }

    internal event EventHandler? Changed;
    internal IReadOnlyList<AnnouncementItem> Notices { get; private set; } = [];
    internal bool IsLoading { get; private set; }
    internal string? Error { get; private set; }
    internal bool IsVisible { get; private set; }
    internal Task Pending { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Guests and signed-out states give null, which Load treats as no session; the newline keeps
    /// identities "a"+"bc" distinct from "ab"+"c".
    /// </summary>
    private static string? Key(ClientSnapshot state) => state.IsAuthenticated && !state.IsGuest
        ? state.AnnouncementServiceIdentity + "\n" + state.AutomationAccountIdentity
        : null;

    internal static bool WorkspaceReady(ClientSnapshot state) =>
        state.IsInitialized && state.IsAuthenticated && (state.IsAccountReady || state.AccountNodeSyncFailed) && !state.IsGuest;

    internal void AccountChanged(bool readyForAutomatic)
    {
        Synchronize();
        var value = snapshot();
        // Begin is checked last, so the one-shot attempt is claimed only when a load will really
        // start.
        if (!disposed && readyForAutomatic && value.QuickStartCompleted && WorkspaceReady(value) && request is null && startup.Begin())
            Load(true);
    }

    internal void Show()
    {
        Synchronize();
        if (disposed || !WorkspaceReady(snapshot()))
            return;
        // Opening by hand ends the startup attempt and clears presentWhenLoaded, so a running
        // automatic load won't change visibility; a request already in flight is reused.
        startup.Complete();
        presentWhenLoaded = false;
        IsVisible = true;
        Notify();
        if (request is null)
            Load(false);
    }

    internal void Close()
    {
        // Closing also ends the startup attempt, so the automatic popup can't reopen the panel.
        startup.Complete();
        presentWhenLoaded = false;
        IsVisible = false;
        Notify();
    }

    private void Synchronize()
    {
        var next = Key(snapshot());
        if (next == sessionKey)
            return;
        startup.CancelForSessionChange();
        // Identity transition cancels superseded work before a late response can enter the next session.
        request?.Cancel();
        request = null;
        requestId++;
        (sessionKey, presentWhenLoaded) = (next, false);
        (IsLoading, Error) = (false, null);
        Notices = [];
        IsVisible = false;
        Notify();
    }

    private void Load(bool automatic)
    {
        if (sessionKey is null || request is not null)
            return;
        var source = new CancellationTokenSource();
        request = source;
        var id = ++requestId;
        var key = sessionKey;
        presentWhenLoaded = automatic;
        IsLoading = true;
        Error = null;
        Notify();
        Pending = ReadAsync(source, id, key);
    }

    /// <summary>
    /// The key is checked against a fresh snapshot too, which catches an identity change that
    /// Synchronize hasn't yet seen.
    /// </summary>
    private bool Current(CancellationTokenSource source, long id, string key) =>
        !disposed && !source.IsCancellationRequested && id == requestId && key == sessionKey && key == Key(snapshot());

    private async Task ReadAsync(CancellationTokenSource source, long id, string key)
    {
        try
        {
            var service = await fetch(source.Token);
            if (!Current(source, id, key))
                return;
            if (presentWhenLoaded)
                startup.Complete();
            // The current client alert is merged in at publish time; an automatic load opens the
            // panel only if something is there.
            Notices = AnnouncementFeed.Merge(snapshot().ClientAnnouncement, service);
            if (presentWhenLoaded && Notices.Count > 0)
                IsVisible = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation intentionally supersedes this state without publishing transport details.
        }
        catch (Exception)
        {
            // A failed automatic load stays silent and shows only the client alert, if any; a
            // manual load keeps earlier notices and sets a localized error.
            if (!Current(source, id, key))
                return;
            if (presentWhenLoaded)
                startup.Complete();
            if (Notices.Count == 0)
                Notices = AnnouncementFeed.Merge(snapshot().ClientAnnouncement, []);
            if (presentWhenLoaded)
            {
                if (Notices.Count > 0)
                    IsVisible = true;
            }
            else
            {
                Error = Localization.L.T("client.announcements_failed");
            }
        }
        finally
        {
            // Only the newest request clears request and IsLoading; a superseded one just disposes
            // its token source.
            if (requestId == id)
            {
                request = null;
                IsLoading = false;
                Notify();
            }
            source.Dispose();
        }
    }

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Doesn't notify; it drops Changed handlers, and the requestId bump makes a finishing read
    /// skip its final updates.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        request?.Cancel();
        request = null;
        requestId++;
        IsVisible = false;
        Changed = null;
    }
}

/*
 * Runs a four-step guided tour over the main window for a signed-in, non-guest account that has
 * not completed it yet. Model property changes, window activation, visibility changes and key
 * presses each re-check whether the overlay should be shown or removed. While the tour is shown,
 * the sidebar is widened and the workspace is disabled. The overlay is added to the host grid and
 * re-placed on every layout pass around the current step's target element. Initialize must be
 * called before anything appears, and Dispose detaches every handler it added.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

sealed class QuickStartGuide : IDisposable
{
    readonly Window owner;
    readonly MainViewModel model;
    readonly Grid host, workspace;
    readonly ColumnDefinition sidebar;
    /// <summary>
    /// Indexed directly by step (0 to 3), so it must hold at least four elements, one spotlighted
    /// per step.
    /// </summary>
    readonly FrameworkElement[] targets;
    internal QuickStartOverlay? Overlay { get; private set; }
    /// <summary>
    /// Once Finish sets endedThisSession, this instance never presents again, even if the state
    /// still asks for it. The finishing flag blocks re-entry while the completion action is
    /// awaited.
    /// </summary>
    bool initialized, endedThisSession, disposed, finishing;
    int previousPage, step;
    GridLength previousSidebar;
    internal bool IsPending => !endedThisSession && ShouldPresent(model.State);
    internal int Step => step;
    /// <summary>
    /// Cache of the last placement, so UpdateLayout skips Place when nothing moved; it runs on
    /// every LayoutUpdated.
    /// </summary>
    Rect lastTarget = Rect.Empty;
    Size lastSize;
    public QuickStartGuide(
        Window owner,
        MainViewModel model,
        Grid host,
        Grid workspace,
        ColumnDefinition sidebar,
        params FrameworkElement[] targets)
    {
        this.owner = owner;
        this.model = model;
        this.host = host;
        this.workspace = workspace;
        this.sidebar = sidebar;
        this.targets = targets;
        model.PropertyChanged += ModelChanged;
        owner.Activated += Activated;
        owner.IsVisibleChanged += VisibilityChanged;
        owner.PreviewKeyDown += KeyDown;
    }
    public void Initialize() { initialized = true; TryPresent(); }
    /// <summary>
    /// A failed account node sync counts like a ready account, so the tour is not held back by it.
    /// </summary>
    internal static bool ShouldPresent(ClientSnapshot state) => state.IsAuthenticated &&
        (state.IsAccountReady || state.AccountNodeSyncFailed) &&
        !state.IsGuest && !state.QuickStartCompleted;
    void Activated(object? sender, EventArgs e) => TryPresent();
    void VisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (!owner.IsVisible) Stop(restore: true);
        else TryPresent();
    }
    void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // While Finish awaits, model changes are ignored, so only its finally block decides how
        // the overlay is torn down.
        if (finishing) return;
        // The previous page is restored only for a still signed-in non-guest; after a sign-out it
        // is left alone.
        if (!ShouldPresent(model.State)) Stop(restore: model.State.IsAuthenticated && !model.State.IsGuest);
        else TryPresent();
    }
    internal void TryPresent()
    {
        // The overlay appears only on the visible, active, enabled window with an idle model and
        // no visible owned window such as a dialog.
        if (disposed || !initialized || finishing || endedThisSession || Overlay is not null || !owner.IsVisible || !owner.IsActive ||
            !owner.IsEnabled || model.IsBusy || !ShouldPresent(model.State) ||
            owner.OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) return;
        previousPage = model.SelectedPage;
        previousSidebar = sidebar.Width;
        // Fixed width while the tour runs; Stop puts back the width captured on the line above.
        sidebar.Width = new(206);
        Overlay = new();
        Overlay.Previous += Previous; Overlay.Next += Next; Overlay.Finish += Finish;
        host.Children.Add(Overlay);
        workspace.IsEnabled = false;
        // Re-places the highlight whenever the host's layout changes, for example on resize or
        // scroll.
        host.LayoutUpdated += LayoutUpdated;
        step = 0;
        ShowStep();
    }
    void Previous(object? sender, EventArgs e) { if (step > 0) { step--; ShowStep(); } }
    void Next(object? sender, EventArgs e)
    {
        // Step 3 is the last one, so Next there acts as Finish.
        if (step == 3) { Finish(sender, e); return; }
        step++; ShowStep();
    }
    async void Finish(object? sender, EventArgs e)
    {
        if (finishing || Overlay is null) return;
        finishing = true;
        // This is set before the await, so activations during the call cannot reopen the tour.
        endedThisSession = true;
        Overlay.IsEnabled = false;
        // Captured to detect an account switch during the await; the page is restored only if the
        // email is unchanged.
        string account = model.State.Email;
        try
        {
            // Guests and signed-out users skip the action. An early return on failure still runs
            // the finally block, so the overlay is removed either way.
            if (model.State.IsAuthenticated && !model.State.IsGuest &&
                !await model.RunAsync(new(ClientAction.CompleteQuickStart)))
                return;
        }
        finally { Stop(restore: model.State.IsAuthenticated && !model.State.IsGuest && model.State.Email == account); finishing = false; }
    }
    void KeyDown(object? sender, KeyEventArgs e)
    {
        if (Overlay is null) return;
        // Escape behaves like Skip. F5 is marked handled while the overlay is up, so it never
        // reaches the window.
        if (e.Key == Key.Escape) { e.Handled = true; Finish(this, EventArgs.Empty); }
        else if (e.Key == Key.F5) e.Handled = true;
    }
    void ShowStep()
    {
        if (Overlay is null) return;
        model.SelectedPage = 0;
        Overlay.ShowStep(step);
        // Clearing the cache forces the next UpdateLayout to call Place, even if the new rect
        // equals the old one.
        lastTarget = Rect.Empty;
        // Deferred to Loaded priority so the page switch and new text are laid out before the
        // target is scrolled into view and measured.
        owner.Dispatcher.BeginInvoke(() =>
        {
            if (Overlay is null || disposed) return;
            targets[step].BringIntoView();
            host.UpdateLayout(); UpdateLayout(); Overlay.FocusNext();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    void LayoutUpdated(object? sender, EventArgs e) => UpdateLayout();
    void UpdateLayout()
    {
        if (Overlay is null || !owner.IsVisible || !targets[step].IsVisible) return;
        // Host coordinates grown by 5 on each side. For example, a 100x40 target at (50,60)
        // becomes (45,55,110,50). If it lies wholly outside the host, Intersect leaves it Empty
        // and Place shows no hole.
        Rect rect = targets[step].TransformToAncestor(host).TransformBounds(
            new(targets[step].RenderSize));
        rect.Inflate(5, 5);
        rect.Intersect(new(host.RenderSize));
        if (rect == lastTarget && host.RenderSize == lastSize) return;
        lastTarget = rect; lastSize = host.RenderSize;
        Overlay.Place(rect, host.RenderSize);
    }
    void Stop(bool restore)
    {
        // Safe to call repeatedly; handlers are detached before the overlay leaves the tree.
        if (Overlay is null) return;
        host.LayoutUpdated -= LayoutUpdated;
        Overlay.Previous -= Previous; Overlay.Next -= Next; Overlay.Finish -= Finish;
        host.Children.Remove(Overlay);
        Overlay = null; workspace.IsEnabled = true; sidebar.Width = previousSidebar;
        if (restore) model.SelectedPage = previousPage;
    }
    public void Dispose()
    {
        // Set first so an already queued dispatcher callback from ShowStep does nothing.
        disposed = true; Stop(restore: false);
        model.PropertyChanged -= ModelChanged;
        owner.Activated -= Activated;
        owner.IsVisibleChanged -= VisibilityChanged;
        owner.PreviewKeyDown -= KeyDown;
    }
}

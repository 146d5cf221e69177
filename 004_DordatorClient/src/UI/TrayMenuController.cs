/*
 * Builds and maintains the tray icon's context menu, keeping its items in step with the view
 * model, the current language and the application's runtime state. RefreshMenu runs on every
 * opening and gives each actionable item an Intent in its Tag. Each Intent carries an
 * AutomationContext captured from the state at that moment. RefreshAvailability compares those
 * contexts with the live state to set text, checks and enabled flags, and InvokeAsync repeats the
 * same gates at click time before turning an intent into a request. Every entry point runs on the
 * dispatcher thread, and events raised elsewhere are queued onto it.
 */
using System.Windows.Forms;
using System.Windows.Threading;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal sealed class TrayMenuController : IDisposable
{
    /// <summary>
    /// Selects which branch InvokeAsync takes for a clicked item.
    /// </summary>
    private enum ActionKind
    {
        Connection,
        Mode,
        Profile,
        Startup,
        Open,
        Update,
        Quit
    }

    /// <summary>
    /// Stored in each clickable item's Tag. Value holds a mode wire value or a profile id. Stop
    /// records whether the connection item offered a stop when it was captured. Enabled is the
    /// start-at-login value that a click would set.
    /// </summary>
    private sealed record Intent(
        ActionKind Kind,
        AutomationContext? Context = null,
        string? Value = null,
        bool Stop = false,
        bool Enabled = false);

    private readonly MainViewModel model;
    private readonly Dispatcher dispatcher;
    private readonly Func<TrayApplicationState> applicationState;
    private readonly Action showWindow;
    private readonly Func<Task> checkUpdates;
    private readonly Func<Task> quit;
    private readonly Action<string> tooltip;
    private readonly Action<string> presentFailure;
    /// <summary>
    /// Display-only rows; RefreshAvailability keeps both disabled.
    /// </summary>
    private readonly ToolStripMenuItem status = new() { Name = "tray-status" };
    private readonly ToolStripMenuItem profileName = new() { Name = "tray-profile-name" };
    private readonly ToolStripMenuItem connection = new() { Name = "tray-connection" };
    private readonly ToolStripMenuItem modes = new(L.Key.ModeMenu) { Name = "tray-modes" };
    private readonly ToolStripMenuItem profiles = new(L.Key.AllProfiles) { Name = "tray-profiles" };
    private readonly ToolStripMenuItem open = new(L.Key.MainWindow) { Name = "tray-open" };
    private readonly ToolStripMenuItem startup = new(L.Key.StartAtLogin) { Name = "tray-startup" };
    private readonly ToolStripMenuItem update = new(L.Key.CheckUpdates) { Name = "tray-update" };
    private readonly ToolStripMenuItem exit = new(L.Key.Exit) { Name = "tray-exit" };
    private readonly TrayMenuRenderer menuRenderer = new();
    /// <summary>
    /// Local-settings snapshot from the last RefreshMenu; if it stops matching the model while the
    /// menu is shown, RefreshAvailability closes the menu.
    /// </summary>
    private AutomationContext? openingContext;
    private bool disposed;

    internal ContextMenuStrip Menu { get; } = new() { ShowItemToolTips = true };

    internal TrayMenuController(
        MainViewModel model,
        Dispatcher dispatcher,
        Func<TrayApplicationState> applicationState,
        Action showWindow,
        Func<Task> checkUpdates,
        Func<Task> quit,
        Action<string> tooltip,
        Action<string> presentFailure)
    {
        // Throws when called off the dispatcher thread, because every menu item is created and
        // changed on that thread.
        dispatcher.VerifyAccess();
        this.model = model;
        this.dispatcher = dispatcher;
        this.applicationState = applicationState;
        this.showWindow = showWindow;
        this.checkUpdates = checkUpdates;
        this.quit = quit;
        this.tooltip = tooltip;
        this.presentFailure = presentFailure;
        Menu.Items.AddRange([
            status,
            profileName,
            new ToolStripSeparator(),
            connection,
            modes,
            profiles,
            new ToolStripSeparator(),
            open,
            startup,
            update,
            new ToolStripSeparator(),
            exit
        ]);
        (string Value, string Text)[] options =
        [
            (NetworkMode.Global.Wire(), L.T(L.Key.ModeGlobal)),
            (NetworkMode.Gfw.Wire(), L.T(L.Key.ModeGfw)),
            (NetworkMode.Direct.Wire(), L.T(L.Key.ModeDirect))
        ];
        // Each mode item gets a partial Intent holding only its Value; RefreshMenu reads that
        // Value back to rebuild the intent with a context, so it must exist before the first
        // refresh.
        foreach (var (value, text) in options)
        {
            ToolStripMenuItem item = Item(text, "tray-mode-" + value);
            item.Tag = new Intent(ActionKind.Mode, Value: value);
            modes.DropDownItems.Add(item);
        }
        // The modes and profiles parents get no handler; only their children, created through
        // Item, react to clicks.
        foreach (ToolStripMenuItem item in new[] { connection, open, startup, update, exit })
        {
            item.Click += Click;
        }
        open.Tag = new Intent(ActionKind.Open);
        update.Tag = new Intent(ActionKind.Update);
        exit.Tag = new Intent(ActionKind.Quit);
        Menu.Opening += Opening;
        model.PropertyChanged += ModelChanged;
        L.LanguageChanged += LanguageChanged;
        // Gives every item its intent, localized text and enabled state before the menu is first
        // shown.
        RefreshMenu();
    }

    private ToolStripMenuItem Item(string text, string name)
    {
        ToolStripMenuItem item = new(text) { Name = name };
        item.Click += Click;
        return item;
    }

    /// <summary>
    /// Rebuilds the whole menu on each opening so the captured contexts match what the user sees,
    /// then cancels the opening during quit or system shutdown.
    /// </summary>
    private void Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (disposed)
        {
            e.Cancel = true;
            return;
        }
        RefreshMenu();
        TrayApplicationState state = applicationState();
        e.Cancel = state.Quitting || state.SystemEnding;
    }

    // Captures the exact state this menu revision will expose.
    internal void RefreshMenu()
    {
        dispatcher.VerifyAccess();
        if (disposed)
        {
            return;
        }
        ClientSnapshot state = model.State;
        openingContext = AutomationContext.CaptureLocalSettings(state);
        bool stop = model.CanStopConnection;
        // Whether the item means stop or start is fixed here; a later model change only disables a
        // stale intent, it never retargets it.
        connection.Tag = Capture(
            new Intent(ActionKind.Connection, Stop: stop),
            new(stop ? AutomationCommandKind.Stop : AutomationCommandKind.Start));
        foreach (ToolStripMenuItem item in modes.DropDownItems)
        {
            string value = ((Intent)item.Tag!).Value!;
            item.Tag = Capture(
                new Intent(ActionKind.Mode, Value: value),
                new(AutomationCommandKind.Mode, value));
        }
        // The children are copied to an array first, so the loop does not enumerate the collection
        // it is disposing; Clear then empties it before the rebuild.
        foreach (ToolStripItem child in profiles.DropDownItems.Cast<ToolStripItem>().ToArray())
        {
            child.Dispose();
        }
        profiles.DropDownItems.Clear();
        foreach (ProfileItem profile in model.OrderedProfiles)
        {
            ToolStripMenuItem item = Item(MenuText(profile.Name), "tray-profile-" + profile.Id);
            item.ToolTipText = profile.IsManaged ? L.T(L.Key.ManagedProfileReadOnly) : L.T(L.Key.EditableProfile);
            item.Tag = Capture(
                new Intent(ActionKind.Profile, Value: profile.Id),
                new(AutomationCommandKind.Profile, null, profile.Id));
            profiles.DropDownItems.Add(item);
        }
        // Enabled is the inverse of the current setting, so a click toggles it; this and the
        // update intent use the local-settings context, not a per-command capture.
        startup.Tag = new Intent(ActionKind.Startup, openingContext, Enabled: !state.Settings.StartAtLogin);
        update.Tag = new Intent(ActionKind.Update, openingContext);
        menuRenderer.Apply(Menu);
        RefreshAvailability();
    }

    /// <summary>
    /// The incoming intents have no Context, so if capture throws one of the three listed
    /// exceptions the item keeps a null Context. RefreshAvailability then disables it, and a click
    /// reports the out-of-sync message.
    /// </summary>
    private Intent Capture(Intent intent, AutomationCommand command)
    {
        try
        {
            return intent with
            {
                Context = AutomationContext.Capture(
                model.State,
                command,
                model.IsPreparingConnection)
            };
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            return intent;
        }
    }

    /// <summary>
    /// Only availability is refreshed here, not intents. An item whose captured context no longer
    /// matches becomes disabled until the next opening recaptures it.
    /// </summary>
    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (disposed || dispatcher.HasShutdownStarted)
        {
            return;
        }
        if (dispatcher.CheckAccess())
        {
            RefreshAvailability();
        }
        else
        {
            // Queued asynchronously, so the refresh runs later on the dispatcher thread rather
            // than on the thread raising the event.
            dispatcher.BeginInvoke(RefreshAvailability);
        }
    }

    /// <summary>
    /// Follows the same path as model changes; RefreshAvailability reapplies every localized text.
    /// </summary>
    private void LanguageChanged(object? sender, EventArgs e)
    {
        if (disposed || dispatcher.HasShutdownStarted)
        {
            return;
        }
        if (dispatcher.CheckAccess())
        {
            RefreshAvailability();
        }
        else
        {
            dispatcher.BeginInvoke(RefreshAvailability);
        }
    }

    internal void RefreshAvailability()
    {
        dispatcher.VerifyAccess();
        if (disposed)
        {
            return;
        }
        modes.Text = L.T(L.Key.ModeMenu);
        profiles.Text = L.T(L.Key.AllProfiles);
        open.Text = L.T(L.Key.MainWindow);
        startup.Text = L.T(L.Key.StartAtLogin);
        update.Text = L.T(L.Key.CheckUpdates);
        ClientSnapshot state = model.State;
        TrayApplicationState runtime = applicationState();
        // Gates narrow step by step: teardown, then ready, then interactive, then mutable. For
        // example, a busy model makes interactive false, which disables modes, profiles, update
        // and startup while open and exit stay enabled.
        bool teardown = runtime.Quitting || runtime.SystemEnding || runtime.ExitFailed;
        bool ready = !teardown && runtime.Ready;
        bool interactive = ready && !runtime.HasBlockingModal && !model.IsBusy && !state.PortableRecoveryRequired;
        bool mutable = interactive && !model.IsConnectionChanging && !model.NeedsStopRetry && !state.RecoveryWaiting;
        // A null openingContext makes the comparison null rather than false, so only a real
        // mismatch or teardown closes the menu.
        if (Menu.Visible && (teardown || openingContext?.Matches(state) == false))
        {
            Menu.Close();
        }
        Menu.Enabled = !runtime.Quitting && !runtime.SystemEnding;
        // Labels are checked in priority order, so an exit failure outranks closing, which
        // outranks stop verification, recovery waiting and preparation.
        string runtimeLabel = runtime.ExitFailed
            ? L.T(L.Key.ExitFailed)
            : runtime.Quitting || runtime.SystemEnding
                ? L.T(L.Key.Closing)
                : model.NeedsStopRetry
                    ? L.T(L.Key.StopVerification)
                    : state.RecoveryWaiting
                        ? L.T(L.Key.RecoveryWaiting)
                        : model.IsPreparingConnection
                            ? L.T(L.Key.ConnectionPreparing)
                            : model.ConnectionLabel;
        status.Text = "Dordator  " + runtimeLabel;
        status.Enabled = false;
        tooltip(status.Text);
        // Falls back to the default-profile text when the selected id is absent from the profile
        // list.
        profileName.Text = MenuText(state.Profiles.FirstOrDefault(profile => profile.Id == state.ProfileId)?.Name ?? L.T(L.Key.DefaultProfile));
        profileName.Enabled = false;
        connection.Text = model.HomeConnectLabel;
        Intent? connectionIntent = connection.Tag as Intent;
        // A stop intent needs only CanStopConnection, so stopping stays possible while busy or
        // behind a modal. A start intent needs readiness, no modal, and CanConnect without a
        // stoppable connection. Both need a matching context.
        connection.Enabled = !teardown && connectionIntent?.Context?.Matches(state) == true &&
                             (connectionIntent.Stop
                                 ? model.CanStopConnection
                                 : ready && !runtime.HasBlockingModal && model.CanConnect && !model.CanStopConnection);
        modes.Enabled = mutable;
        foreach (ToolStripMenuItem item in modes.DropDownItems)
        {
            Intent intent = (Intent)item.Tag!;
            item.Checked = state.Settings.Mode == intent.Value;
            // Relabels known modes for the current language; an unknown value keeps its existing
            // text.
            item.Text = intent.Value switch
            {
                var value when value == NetworkMode.Global.Wire() => L.T(L.Key.ModeGlobal),
                var value when value == NetworkMode.Gfw.Wire() => L.T(L.Key.ModeGfw),
                var value when value == NetworkMode.Direct.Wire() => L.T(L.Key.ModeDirect),
                _ => item.Text
            };
            item.Enabled = mutable && intent.Context?.Matches(state) == true;
        }
        // The profiles submenu is disabled when it has no entries.
        profiles.Enabled = mutable && profiles.DropDownItems.Count > 0;
        foreach (ToolStripMenuItem item in profiles.DropDownItems)
        {
            Intent intent = (Intent)item.Tag!;
            item.Checked = state.ProfileId == intent.Value;
            item.ToolTipText = state.Profiles.FirstOrDefault(profile => profile.Id == intent.Value)?.IsManaged == true
                ? L.T(L.Key.ManagedProfileReadOnly)
                : L.T(L.Key.EditableProfile);
            item.Enabled = mutable && intent.Context?.Matches(state) == true;
        }
        // Open and exit stay enabled after a failed exit, matching the two kinds InvokeAsync still
        // lets through then.
        open.Enabled = !runtime.Quitting && !runtime.SystemEnding;
        startup.Checked = state.Settings.StartAtLogin;
        startup.Enabled = interactive && (startup.Tag as Intent)?.Context?.Matches(state) == true;
        update.Enabled = mutable;
        exit.Text = runtime.ExitFailed ? L.T(L.Key.ExitRetry) : L.T(L.Key.Exit);
        exit.Enabled = !runtime.Quitting && !runtime.SystemEnding;
    }

    /// <summary>
    /// Event handlers must return void; InvokeAsync handles failures of the action itself.
    /// </summary>
    private async void Click(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem row)
        {
            await InvokeAsync(row);
        }
    }

    internal async Task InvokeAsync(ToolStripMenuItem row)
    {
        dispatcher.VerifyAccess();
        if (disposed || row.IsDisposed || row.Tag is not Intent intent)
        {
            return;
        }
        TrayApplicationState runtime = applicationState();
        // && binds tighter than ||, so during quit or shutdown nothing runs, and after a failed
        // exit only Open and Quit proceed.
        if (runtime.Quitting || runtime.SystemEnding ||
            runtime.ExitFailed && intent.Kind != ActionKind.Open && intent.Kind != ActionKind.Quit)
        {
            return;
        }
        try
        {
            if (intent.Kind == ActionKind.Quit)
            {
                await quit();
                return;
            }
            if (intent.Kind == ActionKind.Open)
            {
                showWindow();
                return;
            }
            // A stop bypasses the readiness, modal and busy gate so a running connection can
            // always be asked to stop.
            bool stop = intent.Kind == ActionKind.Connection && intent.Stop;
            if (!stop && (!runtime.Ready || runtime.HasBlockingModal || model.IsBusy ||
                          model.State.PortableRecoveryRequired))
            {
                return;
            }
            // Startup is exempt from the connection-change checks, matching its use of interactive
            // rather than mutable in RefreshAvailability.
            if (stop
                ? !model.CanStopConnection
                : intent.Kind != ActionKind.Startup &&
                  (model.IsConnectionChanging || model.NeedsStopRetry ||
                   model.State.RecoveryWaiting))
            {
                return;
            }
            AutomationContext? context = intent.Context;
            // State may have changed since the menu opened; a null or stale context is reported
            // instead of acting on outdated settings.
            if (context is null || !context.Matches(model.State))
            {
                Fail(L.T(L.Key.UiSynchronized));
                return;
            }
            if (intent.Kind == ActionKind.Update)
            {
                showWindow();
                await checkUpdates();
                return;
            }
            // Choosing the current mode or profile again sends nothing.
            if (intent.Kind == ActionKind.Mode && intent.Value == model.State.Settings.Mode ||
                intent.Kind == ActionKind.Profile && intent.Value == model.State.ProfileId)
            {
                return;
            }
            if (intent.Kind == ActionKind.Connection && !stop && (!model.CanConnect || model.CanStopConnection))
            {
                return;
            }
            // Startup requests carry the intended toggle value; every other kind derives its
            // request from the captured command.
            ClientRequest request = intent.Kind == ActionKind.Startup
                ? context.CreateStartAtLoginRequest(model.State, intent.Enabled)
                : context.CreateRequest(model.State);
            // A false result is shown only when the model exposes a non-empty error.
            if (!await model.RunAsync(request))
            {
                string? error = model.Error;
                if (error is { Length: > 0 })
                {
                    Fail(error);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Cancellation is ignored silently above; any other failure shows a generic message.
            Fail(L.T(L.Key.TrayActionFailure));
        }
        finally
        {
            // Runs after success, early return or failure so enabled states reflect the model
            // after the action.
            if (!disposed && !dispatcher.HasShutdownStarted)
            {
                RefreshAvailability();
            }
        }
    }

    /// <summary>
    /// Failures are not shown while quitting, during shutdown or after a failed exit.
    /// </summary>
    private void Fail(string message)
    {
        if (disposed)
        {
            return;
        }
        TrayApplicationState runtime = applicationState();
        if (!runtime.Quitting && !runtime.SystemEnding && !runtime.ExitFailed)
        {
            presentFailure(message);
        }
    }

    // Menu text is presentation only.
    private static string MenuText(string? value)
    {
        // Length counts UTF-16 units and is checked before each append. A 100-character ASCII name
        // keeps 80 characters plus an ellipsis, while exactly 80 gets no ellipsis. A surrogate
        // pair at position 79 gives 81 units.
        System.Text.StringBuilder builder = new();
        foreach (System.Text.Rune rune in (value ?? string.Empty).EnumerateRunes())
        {
            if (builder.Length >= 80)
            {
                builder.Append('…');
                break;
            }
            // Control characters become a middle dot so they cannot distort the menu row.
            builder.Append(System.Text.Rune.IsControl(rune)
                ? "·"
                : rune.ToString());
        }
        // Doubling ampersands stops WinForms treating them as mnemonic markers; this happens after
        // truncation, so the result can exceed the limit.
        return builder.ToString().Replace("&", "&&", StringComparison.Ordinal);
    }

    /// <summary>
    /// Repeated calls return early. The flag is set before anything else, so queued refreshes and
    /// pending clicks that check it return at once.
    /// </summary>
    public void Dispose()
    {
        dispatcher.VerifyAccess();
        if (disposed)
        {
            return;
        }
        disposed = true;
        model.PropertyChanged -= ModelChanged;
        L.LanguageChanged -= LanguageChanged;
        Menu.Opening -= Opening;
        Menu.Close();
        Menu.Dispose();
        menuRenderer.Dispose();
    }
}

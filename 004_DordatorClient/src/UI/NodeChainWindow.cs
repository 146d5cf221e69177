/*
 * Edits a profile's chain rules, each an entry endpoint routed to an exit, on a private draft
 * list. The draft is saved only when the user presses Save. The constructor snapshots the profile
 * id, account identity and configuration revision, then listens to the model's PropertyChanged. If
 * the profile or identity changes, or the revision changes while no save is running, the window
 * wipes the draft and locks itself. When the node inventory revision moves, a refresh is queued
 * through the dispatcher, which reloads exit choices and reconciles each draft rule with the saved
 * rules. Every change rebuilds the cards from the draft, and card handlers look up their rule by
 * entry at event time. Saving sends the serialized draft with the snapshotted revision and
 * identity.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Emoji.Wpf;
using TextBlock = Emoji.Wpf.TextBlock;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal sealed partial class NodeChainWindow : System.Windows.Window
{
    /// <summary>
    /// Shared view model; its State is read throughout and its RunAsync performs the load and save
    /// requests.
    /// </summary>
    private readonly MainViewModel model;
    /// <summary>
    /// Profile id, account identity and configuration revision captured at open; Current() and
    /// Changed compare live state against them, and SaveAsync sends them as expectations.
    /// </summary>
    private readonly string profile;
    private readonly string identity;
    private readonly string revision;
    /// <summary>
    /// Working copy of the rules; every card and handler reads and writes this list, never the
    /// model's list, until SaveAsync serializes it.
    /// </summary>
    private readonly List<ProfileChainItem> draft;
    /// <summary>
    /// Exit choices known to this window; replaced after each inventory refresh, and emptied when
    /// that load fails.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<ChainExitChoice> exitChoices;
    /// <summary>
    /// Last node inventory revision this window has loaded; a mismatch with the model triggers
    /// QueueInventoryRefresh.
    /// </summary>
    private string inventoryRevision;

    private readonly System.Windows.Controls.StackPanel body = new();
    private readonly System.Windows.Controls.StackPanel cards = new();
    private readonly System.Windows.Controls.TextBlock message = new() { TextWrapping = System.Windows.TextWrapping.Wrap };
    private readonly System.Windows.Controls.Button add = ButtonLabel(RulesSelector.newProxy);
    private readonly System.Windows.Controls.Button save = ButtonLabel(RulesSelector.save);
    private readonly System.Windows.Controls.Button cancel = ButtonLabel(RulesSelector.cancel);
    private readonly System.Windows.Controls.Border connectionNotice = new();
    private readonly System.Windows.Controls.TextBlock empty = Label(RulesSelector.chainsEmpty, RulesSelector.msg);
    /// <summary>
    /// Flags shared by the handlers: saving blocks closing and editing, refreshing blocks editing,
    /// closed and invalid stop all further work, and dirty enables Save after the first edit.
    /// </summary>
    private bool saving;
    private bool refreshing;
    private bool closed;
    private bool invalid;
    private bool dirty;

    /// <summary>
    /// Factory that builds the window; the caller is responsible for showing it.
    /// </summary>
    internal static NodeChainWindow Create(System.Windows.Window owner, MainViewModel model) => new(owner, model);

    private NodeChainWindow(System.Windows.Window owner, MainViewModel model)
    {
        this.model = model;
        profile = model.State.ProfileId;
        identity = model.State.AutomationAccountIdentity;
        revision = model.State.ConfigurationRevision;
        // The spread copies into a new list, so adding, removing or replacing rules here leaves
        // model.State.ProfileChains untouched.
        draft = [.. model.State.ProfileChains];
        inventoryRevision = model.State.NodeInventoryRevision;
        exitChoices = model.State.ChainExitChoices;
        Owner = owner;
        Title = Localization.L.T(RulesSelector.atHH);
        Width = 720;
        Height = 465;
        MinWidth = 395;
        MinHeight = 320;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        DialogFrame.StyleToolWindow(this);
        WindowWorkArea.SetConstrain(this, true);

        var root = new System.Windows.Controls.DockPanel();
        var footer = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom
        };
        // IsCancel and IsDefault let Escape close the dialog and Enter trigger Save; the Closing
        // handler below vetoes closing while a save is running.
        cancel.IsCancel = true;
        cancel.Margin = new System.Windows.Thickness(0, 0, 8, 0);
        save.IsDefault = true;
        save.SetResourceReference(StyleProperty, RulesSelector.ah);
        System.Windows.Automation.AutomationProperties.SetName(save, Localization.L.T(RulesSelector.acW));
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Right);
        footer.Children.Add(buttons);
        var status = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 10, 0)
        };
        var notice = Label(RulesSelector.chainsNeedsDisconnect, RulesSelector.msg);
        notice.TextWrapping = System.Windows.TextWrapping.Wrap;
        connectionNotice.Child = notice;
        System.Windows.Automation.AutomationProperties.SetName(connectionNotice, Localization.L.T(RulesSelector.atHI));
        status.Children.Add(connectionNotice);
        message.SetResourceReference(StyleProperty, RulesSelector.msg);
        // Polite live setting lets screen readers announce status and error text placed in message
        // without moving focus.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(message, System.Windows.Automation.AutomationLiveSetting.Polite);
        status.Children.Add(message);
        footer.Children.Add(status);
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(footer);

        var toolbar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
        add.Margin = new System.Windows.Thickness(10, 0, 0, 0);
        add.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        System.Windows.Controls.DockPanel.SetDock(add, System.Windows.Controls.Dock.Right);
        toolbar.Children.Add(add);
        var guide = Label(RulesSelector.atHJ, RulesSelector.msg);
        guide.TextWrapping = System.Windows.TextWrapping.Wrap;
        guide.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        toolbar.Children.Add(guide);
        System.Windows.Controls.DockPanel.SetDock(toolbar, System.Windows.Controls.Dock.Top);
        root.Children.Add(toolbar);

        empty.Margin = new System.Windows.Thickness(0, 6, 0, 0);
        body.Children.Add(empty);
        body.Children.Add(cards);
        root.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
        });
        var border = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(18), Child = root };
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, RulesSelector.bg);
        Content = border;

        add.Click += (_, _) => AddRoute();
        save.Click += async (_, _) => await SaveAsync();
        // A close request during a save is refused, so the awaited request never resumes on a
        // closed window; SaveAsync clears saving before calling Close itself.
        Closing += (_, args) => { if (saving) args.Cancel = true; };
        // After closing, the draft is dropped and the handler is detached, so model changes stop
        // reaching this window.
        Closed += (_, _) =>
        {
            closed = true;
            draft.Clear();
            model.PropertyChanged -= Changed;
        };
        model.PropertyChanged += Changed;
        // Initial build of the cards from the snapshot; it also computes button availability.
        Rebuild();
    }

    /// <summary>
    /// The window is usable only while it is open, not invalidated, and the model still shows the
    /// profile and account identity it opened with.
    /// </summary>
    private bool Current() => !closed && !invalid &&
        model.State.ProfileId == profile && model.State.AutomationAccountIdentity == identity;

    /// <summary>
    /// Runs on every model property change. It invalidates the window when its snapshot no longer
    /// matches, then recomputes the buttons and possibly queues an inventory refresh.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs args)
    {
        if (closed || invalid) return;
        // && binds tighter than ||. A revision change therefore invalidates only when no save is
        // running, because this window's own save is expected to bump the revision.
        if (!Current() || !saving && model.State.ConfigurationRevision != revision)
        {
            invalid = true;
            draft.Clear();
            cards.Children.Clear();
            empty.Visibility = System.Windows.Visibility.Collapsed;
            message.Text = Localization.L.T(RulesSelector.atHK);
        }
        UpdateAvailability();
        QueueInventoryRefresh();
    }

    /// <summary>
    /// A refresh is queued only when it would run undisturbed and the inventory revision has
    /// actually moved. Setting refreshing first stops PropertyChanged bursts from queueing it
    /// twice.
    /// </summary>
    private void QueueInventoryRefresh()
    {
        if (!Current() || refreshing || saving || model.IsBusy ||
            inventoryRevision == model.State.NodeInventoryRevision) return;
        refreshing = true;
        UpdateAvailability();
        // Deferring through the dispatcher keeps the reload out of the PropertyChanged call stack
        // that triggered it.
        _ = Dispatcher.InvokeAsync(RefreshInventoryAsync);
    }

    /// <summary>
    /// Reloads the profile's chains, then reconciles each draft rule against the reloaded saved
    /// rules. The finally block re-queues, so an inventory change that arrives during the load
    /// leads to another pass.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshInventoryAsync()
    {
        try
        {
            if (!Current() || model.IsBusy) return;
            // The revision is recorded before the await. A newer revision published during the
            // load will differ and cause one more refresh.
            inventoryRevision = model.State.NodeInventoryRevision;
            var ok = await model.RunAsync(
                new ClientRequest(ClientAction.LoadProfileChains) { Id = profile, ExpectedAccountIdentity = identity }
            ).ConfigureAwait(true);
            if (!Current()) return;
            // On a failed load no exit is offered, so new cards show no exit options until a later
            // refresh succeeds.
            exitChoices = ok ? model.State.ChainExitChoices : [];
            var saved = model.State.ProfileChains.ToLookup(r => r.Entry);
            for (var i = 0; i < draft.Count; i++)
            {
                var rule = draft[i];
                var loaded = saved[rule.Entry].FirstOrDefault();
                // The case where a named direct exit has disappeared from the fresh choices. It is
                // kept only if the saved rule for the same entry is identical, meaning the user
                // had not chosen it in this session.
                if (ok && rule.ExitNodeJson.Length == 0 && rule.ExitName.Length > 0 &&
                    !exitChoices.Contains(new ChainExitChoice(rule.ExitName, rule.ExitProvider)))
                {
                    if (loaded is null || loaded.ExitNodeJson.Length > 0 ||
                        loaded.ExitName != rule.ExitName || loaded.ExitProvider != rule.ExitProvider)
                    {
                        // Example: the user picked exit "B" for entry "A" and "B" vanished from
                        // inventory. The draft exit is cleared, which keeps Save disabled until a
                        // new exit is picked.
                        draft[i] = rule with { ExitName = "", ExitProvider = null, Status = "" };
                        message.Text = Localization.L.T(RulesSelector.atHL);
                        continue;
                    }
                }
                // A status is adopted from the saved rule only when the load succeeded and the
                // draft rule equals it in every field but Status. Any edited rule gets an empty
                // status.
                draft[i] = rule with
                {
                    Status = ok && loaded is not null &&
                        loaded with { Status = "" } == rule with { Status = "" }
                        ? loaded.Status : ""
                };
            }
            if (!ok) message.Text = model.Error ?? Localization.L.T(RulesSelector.atHM);
            Rebuild();
        }
        finally
        {
            refreshing = false;
            UpdateAvailability();
            QueueInventoryRefresh();
        }
    }

    /// <summary>
    /// Recomputes every enabled state from the shared flags. It is called after any flag, draft or
    /// message change.
    /// </summary>
    private void UpdateAvailability()
    {
        var editable = Current() && !saving && !refreshing && !model.IsBusy;
        var connected = model.State.Phase != ConnectionPhase.Disconnected;
        body.IsEnabled = editable;
        cancel.IsEnabled = !saving;
        // Add is possible only while at least one entry choice is not yet used as the Entry of a
        // draft rule.
        add.IsEnabled = editable && EntryChoices().Any(n => draft.All(r => r.Entry != n));
        // Save requires the connection phase to be Disconnected, at least one edit, and a
        // non-empty exit name on every rule.
        save.IsEnabled = editable && !connected && dirty && draft.All(r => r.ExitName.Length > 0);
        connectionNotice.Visibility = Current() && connected
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The message line collapses whenever it holds no text, so clearing message.Text also
        // hides it.
        message.Visibility = message.Text.Length == 0
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Called after every draft mutation. It clears any old status or error text so the user sees
    /// the fresh state.
    /// </summary>
    private void MarkEdited()
    {
        dirty = true;
        message.Text = "";
        UpdateAvailability();
    }

    /// <summary>
    /// Appends a rule for the first unused entry and focuses its card. It does nothing when the
    /// window is stale or every entry is already used.
    /// </summary>
    private void AddRoute()
    {
        if (!Current()) return;
        var entry = EntryChoices().Where(n => draft.All(r => r.Entry != n)).ToArray();
        if (entry.Length == 0) return;
        var current = CurrentExit(exitChoices);
        // Avoids the current exit as the new entry when another unused entry exists. Example:
        // unused [X, Y] with current exit X gives entry Y. If only X is unused, X is still taken.
        var first = entry.FirstOrDefault(n => n != current) ?? entry[0];
        // The current-node exit is often also selectable as its own entry. Choosing two virtual roles
        // of the same stable identity is circular, so the new route gets a distinct fallback entry.
        var preferred = CurrentExit(ExitOptions(first));
        draft.Add(new ProfileChainItem(first.Name, preferred?.Name ?? "", true, "")
        {
            EntryProvider = first.Provider,
            ExitProvider = preferred?.Provider
        });
        MarkEdited();
        Rebuild(first);
    }

    /// <summary>
    /// Entry candidates come straight from live model state, not from a snapshot.
    /// </summary>
    private IEnumerable<ChainExitChoice> EntryChoices() => model.State.ChainEntryChoices;

    /// <summary>
    /// An endpoint is never offered as its own exit.
    /// </summary>
    private ChainExitChoice[] ExitOptions(ChainExitChoice entry) =>
        exitChoices.Where(n => n != entry).ToArray();

    /// <summary>
    /// Selection key for entry combo boxes: the choice record when it has a provider, otherwise the
    /// bare name string. EntryChoice accepts both forms.
    /// </summary>
    private static object EntryKey(ChainExitChoice entry) =>
        entry.Provider is not null ? entry : entry.Name;

    /// <summary>
    /// Recreates every card from the draft and optionally focuses one card's exit box. Handlers
    /// call it after structural edits instead of patching controls in place.
    /// </summary>
    private void Rebuild(ChainExitChoice? focusEntry = null)
    {
        cards.Children.Clear();
        empty.Visibility = draft.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // With no rules, the empty hint switches text depending on whether any entry choice exists
        // at all.
        if (draft.Count == 0)
            L.Bind(empty, System.Windows.Controls.TextBlock.TextProperty,
                EntryChoices().Any() ? RulesSelector.chainsEmpty : RulesSelector.atHN);
        // The loop iterates over a copy, so the draft can change without disturbing the loop.
        foreach (var initial in draft.ToArray()) AddCard(initial, initial.Entry == focusEntry);
        UpdateAvailability();
    }

    /// <summary>
    /// Builds one card for one rule. The entry is captured once as entryId, and every handler
    /// re-finds the rule by it when it fires, so cards stay valid as other rules are added or
    /// removed.
    /// </summary>
    private void AddCard(ProfileChainItem initial, bool focus)
    {
        var entryId = initial.Entry;
        // Exact rule identity.
        var entry = new System.Windows.Controls.ComboBox
        {
            ItemTemplate = NameTemplate(),
            SelectedValuePath = RulesSelector.h
        };
        System.Windows.Controls.TextSearch.SetTextPath(entry, RulesSelector.g);
        // This call comes before the SelectionChanged handlers are attached, so setting the
        // initial selection does not count as an edit.
        ConfigureEntryChoices(initial);
        System.Windows.Automation.AutomationProperties.SetName(entry, Localization.L.T(RulesSelector.atHG) + DisplayExit(entryId.Name, entryId.Provider));
        var exit = new System.Windows.Controls.ComboBox
        {
            ItemTemplate = NameTemplate(),
            SelectedValuePath = RulesSelector.h
        };
        System.Windows.Controls.TextSearch.SetTextPath(exit, RulesSelector.g);
        System.Windows.Automation.AutomationProperties.SetName(exit, Localization.L.T(RulesSelector.atHP));
        var options = ExitOptions(entryId);
        // The current exit inside this card's options gets a suffix added to its label.
        var current = CurrentExit(options);
        var exitOptions = options.Select(c => new System.Collections.Generic.KeyValuePair<object, string>(
                c, DisplayExit(c.Name, c.Provider) + (c == current ? Localization.L.T(RulesSelector.atHO) : ""))
        ).ToList();
        object? missing;
        // The top item shows the rule's existing exit when the options list cannot. A node JSON
        // exit shows the ExitReplaced item labelled with its name; a named exit missing from
        // options shows that name; an empty exit shows the DefaultExit item.
        if (initial.ExitNodeJson.Length > 0)
        {
            missing = ExitReplaced;
            exitOptions.Insert(0, new(missing, Localization.L.F(RulesSelector.atHQ, initial.ExitName)));
        }
        else if (initial.ExitName.Length > 0)
        {
            missing = new ChainExitChoice(initial.ExitName, initial.ExitProvider);
            if (!options.Contains((ChainExitChoice)missing))
                exitOptions.Insert(0, new(missing, DisplayExit(initial.ExitName, initial.ExitProvider)));
        }
        else
        {
            // Advanced/default selection is represented explicitly and saved as an empty exit name.
            missing = DefaultExit;
            exitOptions.Insert(0, new(missing, Localization.L.T(RulesSelector.atHR)));
        }
        exit.ItemsSource = exitOptions;
        // Initial selection is set while no SelectionChanged handler is attached yet, so it leaves
        // dirty unset.
        exit.SelectedValue = missing;
        var entryField = Endpoint(RulesSelector.atHS, entry);
        var exitField = Endpoint(RulesSelector.atHP, exit);
        var arrow = new System.Windows.Controls.TextBlock
        {
            Text = RulesSelector.atHT,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            FontSize = 17,
            Margin = new System.Windows.Thickness(10, 0, 10, 7)
        };
        arrow.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, RulesSelector.Accent);

        var route = new System.Windows.Controls.Grid();
        route.ColumnDefinitions.Add(new());
        route.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        route.ColumnDefinitions.Add(new());
        route.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        route.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        System.Windows.Controls.Grid.SetColumn(arrow, 1);
        System.Windows.Controls.Grid.SetColumn(exitField, 2);
        route.Children.Add(entryField);
        route.Children.Add(arrow);
        route.Children.Add(exitField);
        // Below 440 pixels of width, both endpoints span all three columns on separate rows and
        // the arrow hides. At 440 or wider they sit side by side with the arrow in column 1.
        route.SizeChanged += (_, e) =>
        {
            // Narrow dialog keeps full-width endpoint boxes; arrow appears between wide boxes.
            var narrow = e.NewSize.Width < 440;
            arrow.Visibility = narrow ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            System.Windows.Controls.Grid.SetRow(exitField, narrow ? 1 : 0);
            System.Windows.Controls.Grid.SetColumn(exitField, narrow ? 0 : 2);
            System.Windows.Controls.Grid.SetColumnSpan(entryField, narrow ? 3 : 1);
            System.Windows.Controls.Grid.SetColumnSpan(exitField, narrow ? 3 : 1);
            exitField.Margin = narrow ? new System.Windows.Thickness(0, 8, 0, 0) : default;
        };
        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(route);

        // Finds this card's rule by entry at the moment of use. It returns -1 once the window is
        // stale or the rule was removed, and every handler bails out on -1.
        int Index() => Current() ? draft.FindIndex(r => r.Entry == entryId) : -1;

        // Lists this card's own entry plus each candidate that no other rule uses and that is not
        // this rule's direct exit. Distinct stops the appended own entry from appearing twice.
        void ConfigureEntryChoices(ProfileChainItem rule)
        {
            entry.ItemsSource = EntryChoices().Append(entryId).Distinct()
                .Where(name => name == entryId || (draft.All(r => r.Entry != name) && !SameEndpoint(name, rule)))
                .Select(n => new System.Collections.Generic.KeyValuePair<object, string>(EntryKey(n), DisplayExit(n.Name, n.Provider)))
                .ToArray();
            entry.SelectedValue = EntryKey(entryId);
        }

        var actions = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        var remove = SmallAction(RulesSelector.atHU);
        System.Windows.Controls.DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
        actions.Children.Add(remove);
        // The edit button's label depends on whether the rule already carries node JSON.
        var editNode = SmallAction(initial.ExitNodeJson.Length == 0
            ? RulesSelector.atHV
            : RulesSelector.atHW);
        editNode.Margin = new System.Windows.Thickness(0, 0, 8, 0);
        System.Windows.Controls.DockPanel.SetDock(editNode, System.Windows.Controls.Dock.Right);
        actions.Children.Add(editNode);
        var enabled = Localization.L.WithText(
            new System.Windows.Controls.CheckBox { IsChecked = initial.IsEnabled, VerticalAlignment = System.Windows.VerticalAlignment.Center },
            System.Windows.Controls.ContentControl.ContentProperty, RulesSelector.atHX);
        actions.Children.Add(enabled);
        content.Children.Add(actions);

        var status = new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 5, 0, 0)
        };
        status.SetResourceReference(StyleProperty, RulesSelector.msg);
        // When a rule has no exit and no options exist, a fixed hint replaces the status. The two
        // sentinel status values in the condition below are never displayed.
        var offline = initial.ExitName.Length == 0 && options.Length == 0 ? Localization.L.T(RulesSelector.atHY) : initial.Status;
        if (offline.Length > 0 && offline != RulesSelector.patched &&
            offline != RulesSelector.default_)
        {
            status.Text = offline;
            content.Children.Add(status);
        }

        var card = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(12),
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
            CornerRadius = new System.Windows.CornerRadius(10),
            BorderThickness = new System.Windows.Thickness(1),
            Child = content
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, RulesSelector.bg_4);
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, RulesSelector.dividerAlt_12);
        cards.Children.Add(card);

        // Opens the node editor on the rule's JSON, or on nothing for a new node. The callback
        // stores the edited JSON and takes the displayed exit name from its displayName.
        void ExitCommand(object? s, System.Windows.RoutedEventArgs e)
        {
            if (Index() < 0) return;
            var url = draft[Index()].ExitNodeJson;
            NodeEditorWindow.CreateDialog(this, url.Length == 0 ? null : url, edited =>
            {
                // The card may have disappeared while the editor was open. Returning false then
                // reports that the edit was not applied.
                var index = Index();
                if (index < 0) return System.Threading.Tasks.Task.FromResult(false);
                var root = NodeEditorWindow.Parse(edited);
                // A JSON exit has no provider, so ExitProvider is cleared. SameEndpoint then
                // ignores this rule because ExitNodeJson is non-empty.
                draft[index] = draft[index] with
                {
                    ExitName = root["displayName"]!.ToString(), ExitProvider = null,
                    ExitNodeJson = edited, Status = ""
                };
                MarkEdited();
                Rebuild(entryId);
                return System.Threading.Tasks.Task.FromResult(true);
            }, () => Current(), model, true).ShowDialog();
        }

        void EntryChoice(object? s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reads the selected key back in either form produced by EntryKey. A bare string
            // becomes a choice with a null provider.
            ChainExitChoice? next = ((System.Windows.Controls.ComboBox)s!).SelectedValue is ChainExitChoice c ? c
                : ((System.Windows.Controls.ComboBox)s).SelectedValue is string manual ? new ChainExitChoice(manual, null)
                : null;
            if (next is null || next == entryId) return;
            var index = Index();
            if (index < 0) return;
            // An entry that equals this rule's direct exit, or that another rule already uses, is
            // refused and the combo box reverts to the old entry.
            if (SameEndpoint(next, draft[index]) || draft.Any(r => r.Entry == next))
            {
                entry.SelectedValue = EntryKey(entryId);
                return;
            }
            // MoveEntry also rewrites the entry reference inside node JSON. The provider is set
            // separately because MoveEntry changes only the name.
            var rule = MoveEntry(draft[index], next.Name) with
            {
                EntryProvider = next.Provider, Status = ""
            };
            // A rule without an exit picks up the current exit for the new entry, if one exists,
            // so it can become savable.
            if (rule.ExitName.Length == 0)
            {
                var fallback = CurrentExit(ExitOptions(next));
                if (fallback is not null) rule = rule with { ExitName = fallback.Name, ExitProvider = fallback.Provider };
            }
            draft[index] = rule;
            MarkEdited();
            Rebuild(next);
        }
        // Applies an exit only when it is a real choice present both in this card's options and in
        // the latest exitChoices. Selecting a top placeholder item changes nothing.
        void ExitChoice(object? s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var index = Index();
            if (index < 0) return;
            if (exit.SelectedValue is not ChainExitChoice next) return;
            if (options.Contains(next) && exitChoices.Contains(next))
            {
                var current = draft[index];
                draft[index] = current with { ExitName = next.Name, ExitProvider = next.Provider, ExitNodeJson = "", Status = "" };
                MarkEdited();
                status.Visibility = System.Windows.Visibility.Collapsed;
                // A full rebuild is needed when the old exit was shown as an extra top item, which
                // must disappear. Otherwise only the entry list is refreshed, because its
                // SameEndpoint filter depends on the exit.
                if (current.ExitNodeJson.Length > 0 || current.ExitName.Length == 0 ||
                    !options.Contains(new ChainExitChoice(current.ExitName, current.ExitProvider)))
                    Rebuild(entryId);
                else
                    ConfigureEntryChoices(draft[index]);
            }
        }

        // State lives in the draft; each handler resolves its card by exact origin at command time.
        enabled.Click += (_, _) =>
        {
            var index = Index();
            if (index < 0) return;
            // Status is cleared because the saved status no longer describes the edited rule.
            draft[index] = draft[index] with { IsEnabled = enabled.IsChecked == true, Status = "" };
            status.Visibility = System.Windows.Visibility.Collapsed;
            MarkEdited();
        };
        remove.Click += (_, _) =>
        {
            var index = Index();
            if (index < 0) return;
            draft.RemoveAt(index);
            MarkEdited();
            Rebuild();
            // The removed card's controls are gone after Rebuild, so focus moves to the Add
            // button.
            add.Focus();
        };
        editNode.Click += ExitCommand;
        entry.SelectionChanged += EntryChoice;
        exit.SelectionChanged += ExitChoice;
        // Focus waits until Loaded, since the new box is not in the visual tree yet when AddCard
        // returns.
        if (focus)
            exit.Loaded += (_, _) =>
            {
                exit.BringIntoView();
                exit.Focus();
            };
    }

    private static System.Windows.Controls.Button ButtonLabel(string text) => Localization.L.WithText(
        new System.Windows.Controls.Button(), System.Windows.Controls.ContentControl.ContentProperty, text);

    /// <summary>
    /// Builds a compact action button with a fixed padding and minimum height.
    /// </summary>
    private static System.Windows.Controls.Button SmallAction(string text)
    {
        var button = ButtonLabel(text);
        button.SetResourceReference(StyleProperty, RulesSelector.af);
        button.Padding = new System.Windows.Thickness(6, 2, 6, 2);
        button.MinHeight = 26;
        return button;
    }

    private static System.Windows.Controls.TextBlock Label(string text, string style)
    {
        var label = Localization.L.WithText(
            new System.Windows.Controls.TextBlock(), System.Windows.Controls.TextBlock.TextProperty, text);
        label.SetResourceReference(StyleProperty, style);
        return label;
    }

    private static System.Windows.FrameworkElement Endpoint(string text, System.Windows.Controls.ComboBox box)
    {
        var panel = new System.Windows.Controls.StackPanel();
        var caption = Label(text, RulesSelector.msg);
        caption.Margin = new System.Windows.Thickness(0, 0, 0, 4);
        panel.Children.Add(caption);
        panel.Children.Add(box);
        return panel;
    }

    /// <summary>
    /// Template that shows each combo box item's label text with emoji support, a tooltip of the
    /// same text, and ellipsis trimming.
    /// </summary>
    private static System.Windows.DataTemplate NameTemplate()
    {
        var emoji = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        emoji.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding(RulesSelector.g));
        emoji.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
            new System.Windows.Data.Binding(RulesSelector.g));
        emoji.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty,
            System.Windows.TextTrimming.CharacterEllipsis);
        return new System.Windows.DataTemplate { VisualTree = emoji };
    }

    private static string DisplayExit(string name, string? provider) =>
        provider is null ? name : name + " (" + provider;

    /// <summary>
    /// Resolves the active node of the primary group to one of the given choices. It returns null
    /// in mode Strings.f, with no grouping, with no selected leaf, or when the leaf is unpinned and
    /// the connection is not Connected.
    /// </summary>
    private ChainExitChoice? CurrentExit(System.Collections.Generic.IReadOnlyList<ChainExitChoice> choices)
    {
        var s = model.State;
        if (s.Settings.Mode == Strings.f || s.NodeGrouping is not { } health) return null;
        var active = NodeGroupPresentation.Create(health, s.Settings.Mode, "").Primary;
        if (active is null ||
            NodeGroupPresentation.SelectedLeaf(active, health.Groups) is not (var leaf, var group, var pinned) ||
            (!pinned && s.Phase != ConnectionPhase.Connected)) return null;
        // Leaf names are looked up inside their group to get a target id. Both the id and the name
        // must then match an inventory target before a choice is matched by name and provider.
        var id = s.Nodes.FirstOrDefault(row => row.Group == group && row.Name == leaf)?.TargetId;
        var target = s.NodeInventoryTargets.FirstOrDefault(n => n.Id == id && n.Name == leaf);
        return target is null ? null : choices.FirstOrDefault(x => x.Name == target.Name && x.Provider == target.Provider);
    }

    /// <summary>
    /// True only when the rule's exit is a direct, non-JSON exit with the same name and provider as
    /// the endpoint; such an endpoint cannot also be that rule's entry.
    /// </summary>
    private static bool SameEndpoint(ChainExitChoice entry, ProfileChainItem rule) =>
        // Configured direct exits are exact endpoint identities, independent of a later displayName.
        rule.ExitNodeJson.Length == 0 && rule.ExitProvider == entry.Provider && rule.ExitName == entry.Name;

    /// <summary>
    /// Renames a rule's entry. For a node JSON exit, it also replaces the property at
    /// RulesSelector.k, but only when that property held the old entry name. Example: entry "A"
    /// moved to "C" with that property equal to "A" makes it "C". Any other value is left
    /// unchanged.
    /// </summary>
    internal static ProfileChainItem MoveEntry(ProfileChainItem item, string entry)
    {
        if (item.ExitNodeJson.Length == 0) return item with { EntryName = entry };
        var root = NodeEditorWindow.Parse(item.ExitNodeJson);
        if (root[RulesSelector.k]?.ToString() == item.EntryName) root[RulesSelector.k] = entry;
        return item with { EntryName = entry, ExitNodeJson = root.ToJsonString() };
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Guarding on save.IsEnabled covers Enter on the default button, which can fire this
        // handler outside the normal button state checks.
        if (!save.IsEnabled || !Current()) return;
        saving = true;
        message.Text = Localization.L.T(RulesSelector.acX);
        UpdateAvailability();
        try
        {
            // The expected revision and identity go to the request along with the draft. If the
            // model then reports a different revision, Changed ignores it because saving is still
            // true.
            var ok = await model.RunAsync(new ClientRequest(ClientAction.SaveProfileChains)
            {
                Id = profile,
                Text = JsonSerializer.Serialize(draft),
                ExpectedProfileRevision = revision,
                ExpectedAccountIdentity = identity
            }).ConfigureAwait(true);
            // A stale window returns here; finally still clears saving and recomputes the buttons.
            if (!Current()) return;
            // saving is cleared before Close, otherwise the Closing handler would cancel the
            // close.
            if (ok) { saving = false; Close(); }
            else message.Text = model.Error ?? Localization.L.T(RulesSelector.atHZ);
        }
        finally { saving = false; UpdateAvailability(); }
    }
}

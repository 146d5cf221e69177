/*
 * Builds a DNS settings panel with a basic card (on/off switch, mode choice, server list) and an
 * advanced free-text card, and saves edits after a pause. Each edit marks its section dirty and
 * restarts a 650 ms timer. When the timer fires, SaveDraftAsync sends each dirty section to the
 * model as an ApplySettings request. Refresh copies model state into every section that has no
 * unsaved edits, and it drops all unsaved edits when the account, profile or profile revision
 * changes. FlushAsync lets a caller force a pending save and learn whether anything is still
 * unsaved.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dordator.Client.ViewModels;
using Dordator.Client.Localization;
using T = Dordator.Client.Localization.L;

namespace Dordator.Client.UI;

/// <summary>Friendly DNS editor with debounced save.</summary>
internal sealed class DnsSettingsEditor : StackPanel
{
    private readonly MainViewModel model;
    internal readonly CheckBox EnabledField;
    internal readonly ComboBox ModeField;
    internal readonly TextBox ServersField;
    internal readonly TextBox AdvancedField;
    private readonly TextBlock placeholder;
    private readonly TextBlock basicError;
    private readonly TextBlock advancedError;
    /// <summary>
    /// Debounce: Dirty stops and restarts this timer on every edit, so a save starts 650 ms after
    /// the last keystroke, not after the first.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// Set while Refresh writes to the controls, so the change events those writes raise are not
    /// taken as user edits.
    /// </summary>
    private bool synchronizing;
    /// <summary>
    /// The three basic controls share this flag; the advanced text has its own. A dirty section is
    /// not overwritten by Refresh and is the only kind sent on save.
    /// </summary>
    private bool basicDirty;
    private bool advancedDirty;
    private bool saving;
    private bool flushing;
    /// <summary>
    /// An in-flight save counts as pending, so a caller does not treat changes as stored while the
    /// request is still running.
    /// </summary>
    internal bool HasPendingChanges => basicDirty || advancedDirty || saving;
    /// <summary>
    /// The last save started; SaveDraftAsync joins it while it runs instead of starting a second
    /// request.
    /// </summary>
    private Task? saveOperation;
    /// <summary>
    /// Cached on Loaded as a fallback for when Window.GetWindow finds no window at save time.
    /// </summary>
    private Window? owner;
    /// <summary>
    /// The account/profile/revision key last seen by Refresh; when it differs, drafts belong to
    /// another context and are discarded.
    /// </summary>
    private string scope = Constants.Strings.x;

    internal DnsSettingsEditor(MainViewModel model)
    {
        this.model = model;
        EnabledField = T.WithText(new CheckBox { Content = Constants.Strings.jv }, ContentControl.ContentProperty, Constants.Strings.jv);
        ModeField = new()
        {
            ItemsSource = new[]
            {
                T.WithText(new ComboBoxItem(), ContentControl.ContentProperty, Constants.Strings.jW),
                T.WithText(new ComboBoxItem(), ContentControl.ContentProperty, Constants.Strings.jw)
            },
            MinWidth = 200,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        ServersField = new()
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            MaxHeight = 100,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AdvancedField = new()
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 140,
            MaxHeight = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        placeholder = new()
        {
            Text = Constants.Strings.jX,
            Margin = new Thickness(11, 9, 11, 9),
            IsHitTestVisible = false,
            Opacity = .55
        };
        basicError = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
        advancedError = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
        EnabledField.SetResourceReference(StyleProperty, Constants.Strings.jx);
        Children.Add(Heading(Constants.Strings.jY, Constants.Strings.jy));
        var basic = new StackPanel();
        basic.Children.Add(EnabledField);
        basic.Children.Add(Row(Constants.Strings.jZ, ModeField));
        var servers = new Grid();
        servers.Children.Add(ServersField);
        servers.Children.Add(placeholder);
        basic.Children.Add(Row(Constants.Strings.jz, servers));
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, Constants.Strings.aC);
        basic.Children.Add(basicError);
        basic.Children.Add(Heading(Constants.Strings.jA, Constants.Strings.fG));
        var basicCard = new Border { Child = basic };
        basicCard.SetResourceReference(StyleProperty, Constants.Strings.ja);
        Children.Add(basicCard);
        var note = Heading(Constants.Strings.jB, Constants.Strings.fG);
        note.Margin = new Thickness(12, 0, 12, 8);
        Children.Add(note);
        Children.Add(Heading(Constants.Strings.jb, Constants.Strings.jy));
        var advanced = new StackPanel();
        advanced.Children.Add(Heading(Constants.Strings.jC, Constants.Strings.fG));
        advanced.Children.Add(AdvancedField);
        advanced.Children.Add(advancedError);
        advanced.Children.Add(Heading(Constants.Strings.jc, Constants.Strings.fG));
        var expander = T.WithText(new Expander { Header = Constants.Strings.jD, Content = advanced },
            HeaderedContentControl.HeaderProperty, Constants.Strings.jD);
        var advancedCard = new Border { Child = expander };
        advancedCard.SetResourceReference(StyleProperty, Constants.Strings.ja);
        Children.Add(advancedCard);
        AutomationProperties.SetName(EnabledField, T.T(Constants.Strings.jv));
        AutomationProperties.SetName(ModeField, T.T(Constants.Strings.jZ));
        AutomationProperties.SetName(ServersField, T.T(Constants.Strings.jz));
        AutomationProperties.SetName(AdvancedField, T.T(Constants.Strings.jb));
        AutomationProperties.SetHelpText(ServersField, T.T(Constants.Strings.jd));
        EnabledField.Click += (sender, e) => Dirty(false);
        ModeField.SelectionChanged += (sender, e) => Dirty(false);
        ServersField.TextChanged += (sender, e) => Dirty(false);
        AdvancedField.TextChanged += (sender, e) => Dirty(true);
        // Pressing plain Enter in an empty server box fills it with the placeholder's text and
        // moves the caret to the end. With modifiers or existing text, Enter goes through as a
        // normal newline.
        ServersField.PreviewKeyDown += (sender, e) =>
        {
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None || !string.IsNullOrWhiteSpace(ServersField.Text))
                return;
            ServersField.Text = Constants.Strings.jX;
            ServersField.CaretIndex = ServersField.Text.Length;
            e.Handled = true;
        };
        // Stopping first makes each debounce fire once; the save itself restarts the timer if work
        // remains.
        saveTimer.Tick += async (sender, e) =>
        {
            saveTimer.Stop();
            await SaveDraftAsync();
        };
        // Unloaded unsubscribes and stops the timer, so a reload must resubscribe, resync, and
        // resume any save that was cut off.
        Loaded += (sender, e) =>
        {
            owner = Window.GetWindow(this);
            model.PropertyChanged += Changed;
            Refresh();
            if (basicDirty || advancedDirty)
                saveTimer.Start();
        };
        Unloaded += (sender, e) =>
        {
            model.PropertyChanged -= Changed;
            saveTimer.Stop();
        };
        Refresh();
    }

    /// <summary>
    /// A null property name means every property changed, so it also triggers a resync.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null || e.PropertyName == Constants.Strings.au) Refresh();
    }

    private void Refresh()
    {
        // For example, account A, profile 3 at revision 7 gives A + separator + 3 + separator + 7.
        // If the profile is not in the list, the revision part is empty. A revision bump made
        // elsewhere changes the key and discards local drafts.
        var identity = model.State.AutomationAccountIdentity + Constants.Strings.bB +
            model.State.ProfileId + Constants.Strings.bB +
            model.State.Profiles.FirstOrDefault(x => x.Id == model.State.ProfileId)?.Revision;
        if (scope != identity)
        {
            scope = identity;
            basicDirty = advancedDirty = false;
            basicError.Text = advancedError.Text = Constants.Strings.x;
        }
        synchronizing = true;
        try
        {
            var settings = model.State.Settings;
            if (!basicDirty)
            {
                EnabledField.IsChecked = settings.DnsEnabled;
                // Only the jE mode maps to index 1. Saving maps index 1 back to jE and index 0 to
                // jH, so any other stored mode is written back as jH.
                ModeField.SelectedIndex = settings.DnsMode == Constants.Strings.jE ? 1 : 0;
                ServersField.Text = settings.DnsNameservers;
            }
            if (!advancedDirty) AdvancedField.Text = settings.Dns;
            UpdateAvailability();
        }
        finally { synchronizing = false; }
    }

    private void UpdateAvailability()
    {
        ServersField.IsEnabled = EnabledField.IsChecked == true;
        // Choosing a mode only makes sense with DNS on and at least one server line.
        ModeField.IsEnabled = EnabledField.IsChecked == true && DnsAddressValidation.Lines(ServersField.Text).Length > 0;
        placeholder.Visibility = string.IsNullOrWhiteSpace(ServersField.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Dirty(bool advanced)
    {
        // Ignores control events raised by Refresh's own writes.
        if (synchronizing) return;
        // Advanced text has no local check; its error line only shows save failures, so clear it
        // on edit.
        if (advanced) { advancedDirty = true; advancedError.Text = Constants.Strings.x; }
        else
        {
            basicDirty = true;
            // Servers are only checked while DNS is on, so turning DNS off never blocks a save.
            // BasicIssue yields a message or null.
            basicError.Text = EnabledField.IsChecked != true ? Constants.Strings.x
                : DnsAddressValidation.BasicIssue(ServersField.Text) ?? Constants.Strings.x;
        }
        UpdateAvailability();
        saveTimer.Stop();
        // When not loaded, the Loaded handler restarts the timer if anything is dirty.
        if (IsLoaded) saveTimer.Start();
    }

    internal async Task SaveDraftAsync()
    {
        // Callers arriving during a save wait for it rather than queueing another. Edits made
        // meanwhile are picked up by the timer restart in SaveCoreAsync's finally.
        if (saveOperation?.IsCompleted == false)
        {
            await saveOperation;
            return;
        }
        saveOperation = SaveCoreAsync();
        await saveOperation;
    }

    internal async Task<bool> FlushAsync()
    {
        // Stops the debounce, waits out any running save, and resyncs, which may discard drafts
        // from an old scope. It then saves with the visibility checks relaxed. It returns false if
        // anything stays unsaved, such as basic input with a validation error or a failed request.
        saveTimer.Stop();
        if (saveOperation?.IsCompleted == false)
            await saveOperation;
        Refresh();
        if (!HasPendingChanges) return true;

        flushing = true;
        try
        {
            await SaveDraftAsync();
            return !HasPendingChanges;
        }
        finally
        {
            flushing = false;
            saveTimer.Stop();
        }
    }

    private async Task SaveCoreAsync()
    {
        // Flushing bypasses only the loaded/visible checks; the host window must still be enabled
        // and visible.
        if (saving || !flushing && (!IsLoaded || !IsVisible)) return;
        var hostWindow = Window.GetWindow(this) ?? owner;
        if (hostWindow is not { IsEnabled: true, IsVisible: true }) return;
        // While the model is busy, the save is retried by the timer. During a flush, FlushAsync's
        // finally stops that timer and the flush reports pending changes.
        if (model.IsBusy)
        {
            saveTimer.Start();
            return;
        }
        if (!IsEnabled) return;
        // Resync first, so scope is current before it is captured and stale drafts are already
        // dropped.
        Refresh();
        saving = true;
        var saveScope = scope;

        try
        {
            // Invalid server input stays dirty and unsent until an edit clears the error.
            if (basicDirty && basicError.Text.Length == 0)
            {
                var enabled = EnabledField.IsChecked == true;
                var mode = ModeField.SelectedIndex == 1 ? Constants.Strings.jE : Constants.Strings.jH;
                var nameservers = ServersField.Text;
                // One state snapshot supplies both the untouched settings and the expected
                // context, so the request is consistent with a single moment.
                var snapshot = model.State;
                var succeeded = await model.RunAsync(new ClientRequest(ClientAction.ApplySettings)
                {
                    Settings = snapshot.Settings with { DnsEnabled = enabled, DnsMode = mode, DnsNameservers = nameservers },
                    ExpectedAutomationContext = AutomationContext.CaptureLocalSettings(snapshot)
                });
                Refresh();
                // If the context changed while waiting, Refresh has already discarded the drafts,
                // so the advanced section is skipped too.
                if (scope != saveScope) return;
                // The dirty flag is cleared only if the controls still hold what was sent. Edits
                // made during the await stay dirty for the next save.
                if (enabled == (EnabledField.IsChecked == true) &&
                    mode == (ModeField.SelectedIndex == 1 ? Constants.Strings.jE : Constants.Strings.jH) &&
                    nameservers == ServersField.Text)
                {
                    if (succeeded) basicDirty = false;
                    else basicError.Text = model.Error ?? T.T(Constants.Strings.aTX);
                }
            }
            if (advancedDirty)
            {
                var advanced = AdvancedField.Text;
                var snapshot = model.State;
                var succeeded = await model.RunAsync(new ClientRequest(ClientAction.ApplySettings)
                {
                    Settings = snapshot.Settings with { Dns = advanced },
                    ExpectedAutomationContext = AutomationContext.CaptureLocalSettings(snapshot)
                });
                Refresh();
                // Same rule as the basic section: a stale scope or newer text keeps the draft
                // dirty.
                if (scope == saveScope && advanced == AdvancedField.Text)
                {
                    if (succeeded) advancedDirty = false;
                    else advancedError.Text = model.Error ?? T.T(Constants.Strings.aTx);
                }
            }
        }
        finally
        {
            saving = false;
            Refresh();
            // Reschedules only for dirty sections without an error, so a failed save does not
            // retry in a loop; the next edit clears the error and retries.
            if (!flushing && IsLoaded && IsVisible && (basicDirty && basicError.Text.Length == 0 || advancedDirty && advancedError.Text.Length == 0))
                saveTimer.Start();
        }
    }

    /// <summary>
    /// Wraps text in a TextBlock whose style is looked up by resource key, so theme changes apply
    /// live.
    /// </summary>
    internal static TextBlock Heading(string value, string style = "MutedText")
    {
        var text = T.WithText(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, value);
        text.SetResourceReference(FrameworkElement.StyleProperty, style);
        return text;
    }

    /// <summary>
    /// Lays out a label in the stretching left column and the control in a fixed 250-unit right
    /// column.
    /// </summary>
    internal static Grid Row(string label, UIElement value)
    {
        var grid = new Grid { Margin = new Thickness(0, 7, 0, 7) };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(250) });
        var text = Heading(label, Constants.Strings.eR);
        text.Margin = new Thickness(0, 5, 12, 0);
        text.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(text);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }
}

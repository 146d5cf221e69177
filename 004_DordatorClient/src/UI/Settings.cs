/*
 * Backs the automation, diagnostics and subscription download parts of a settings page. The
 * automation panel listens to the main view model only while loaded in a MainWindow whose
 * DataContext is a MainViewModel. It mirrors the local-automation setting into a checkbox and
 * status text, and sends an ApplySettings request when the user clicks. The diagnostics host
 * builds its view once, when the window and model are both available. The download fields show
 * stored options and turn the edited values back into options.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

public sealed class SettingsAutomationView : UserControl
{
    private readonly CheckBox enabled = new()
    {
        Name = "SettingsAutomationToggle",
        Content = A.AutomationCompleted
    };

    private readonly TextBlock status = new()
    {
        Name = "SettingsAutomationStatus",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };

    private MainWindow? owner;
    private MainViewModel? model;
    /// <summary>
    /// True while a toggle request is in flight, which keeps the checkbox disabled and the status
    /// text frozen.
    /// </summary>
    private bool changing;
    /// <summary>
    /// Set only while Render writes IsChecked, so Toggle ignores any event raised by that write.
    /// </summary>
    private bool updating;
    private bool attached;
    /// <summary>
    /// Message shown instead of the normal status after a failed save; each new toggle clears it.
    /// </summary>
    private string? failure;

    public SettingsAutomationView()
    {
        L.WithText(enabled, ContentControl.ContentProperty, A.AutomationCompleted);
        var panel = new StackPanel();
        var desktopRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        desktopRow.Children.Add(enabled);
        desktopRow.Children.Add(ContextHelp.Create(A.AutomationCompleted, A.AutomationCompletedHelp));
        panel.Children.Add(desktopRow);
        var manifest = new TextBox
        {
            IsReadOnly = true,
            Text = @"Shortcut: " + Path.Combine(AppContext.BaseDirectory, @"Client\Dordator.Wpf.lnk").Replace(@"\Client", @"\Client", StringComparison.Ordinal) + @"
Start command: Dordator.Wpf.exe --requester talo verify",
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0)
        };
        AutomationProperties.SetName(manifest, L.T(A.AutomationManifest));
        panel.Children.Add(manifest);
        panel.Children.Add(ContextHelp.Label(A.AutomationManifest, A.AutomationManifestHelp));
        panel.Children.Add(status);
        Content = panel;

        enabled.Click += Toggle;
        // Attach and Detach follow Loaded and Unloaded, so the PropertyChanged subscription lasts
        // only while the view is in the tree.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Visibility feeds the checkbox's enabled state, so a change must rerender.
        IsVisibleChanged += (_, _) => Render();
    }

    private void Attach()
    {
        if (attached)
        {
            return;
        }
        owner = Window.GetWindow(this) as MainWindow;
        model = DataContext as MainViewModel;
        // Without a MainWindow or MainViewModel, attached stays false, Toggle ignores clicks, and
        // the next Loaded tries again.
        if (owner is null || model is null)
        {
            return;
        }
        attached = true;
        model.PropertyChanged += Changed;
        Render();
    }

    private void Detach()
    {
        if (model is not null)
        {
            model.PropertyChanged -= Changed;
        }
        // The model reference is kept, so Render can still resync the checkbox after unloading.
        attached = false;
    }

    private void Changed(object? sender, PropertyChangedEventArgs e) => Render();

    private void Render()
    {
        if (model is null)
        {
            return;
        }
        updating = true;
        enabled.IsChecked = model.State.Settings.LocalAutomationEnabled;
        updating = false;
        // Clicks are allowed only when attached, visible, idle and the model reports it can
        // interact.
        enabled.IsEnabled = attached && IsVisible && !changing && model.CanInteract;
        if (!changing)
        {
            // The status comes from the stored failure first, then the window's status callback,
            // then fallback text chosen by the current setting.
            status.Text = failure
                ?? owner?.AutomationStatus?.Invoke()
                ?? (model.State.Settings.LocalAutomationEnabled
                    ? L.T(A.AutomationRepairing)
                    : L.T(A.AutomationDisabled));
        }
    }

    private async void Toggle(object sender, RoutedEventArgs e)
    {
        // A click during a programmatic update, an active request, or while the view or window is
        // hidden or disabled is ignored.
        if (updating || changing || !attached || !IsVisible || owner is not { IsVisible: true, IsEnabled: true } || model is null)
        {
            return;
        }
        // While the model is busy, Render puts the checkbox back to the model's value, which
        // undoes the user's click.
        if (model.IsBusy)
        {
            Render();
            return;
        }
        // WPF has already flipped IsChecked when Click fires, so this holds the value the user
        // asked for.
        var desired = enabled.IsChecked == true;
        changing = true;
        failure = null;
        enabled.IsEnabled = false;
        // When disabling, the window is told at once to treat automation as off instead of waiting
        // for the request to finish.
        if (!desired)
        {
            owner.OverrideAutomationEnabled?.Invoke(false);
        }
        try
        {
            // One snapshot feeds both the new settings and the expected context, so they describe
            // the same state even if State changes during the await.
            var snapshot = model.State;
            var success = await model.RunAsync(new ClientRequest(ClientAction.ApplySettings)
            {
                Settings = snapshot.Settings with { LocalAutomationEnabled = desired },
                ExpectedAutomationContext = AutomationContext.CaptureLocalSettings(snapshot)
            });
            // A failure is recorded only if the view is still shown, so a late result does not
            // leave a message on an unloaded view.
            if (attached && IsVisible && !success)
            {
                failure = L.T(A.AutomationSettingsNotSaved);
            }
        }
        finally
        {
            // Runs even if RunAsync throws: it clears the override with null, ends the in-flight
            // state, and resyncs the checkbox from the model.
            owner.OverrideAutomationEnabled?.Invoke(null);
            changing = false;
            Render();
        }
    }
}

public sealed class SettingsDiagnosticsView : ContentControl
{
    public SettingsDiagnosticsView()
    {
        Loaded += (_, _) => EnsureContent();
        DataContextChanged += (_, _) => EnsureContent();
    }

    private void EnsureContent()
    {
        // Both events can arrive in either order, so each checks all conditions. Once Content is
        // set, later DataContext changes do not rebuild the view.
        if (!IsLoaded || Content is not null || DataContext is not MainViewModel model || Window.GetWindow(this) is not { } owner)
        {
            return;
        }
        Content = new DiagnosticsView(owner, model);
    }
}

internal sealed class SubscriptionDownloadFields : StackPanel
{
    /// <summary>
    /// Kept so Read can return this same reference when nothing was edited.
    /// </summary>
    private readonly SubscriptionDownloadOptions? original;
    internal TextBox Timeout { get; }
    internal CheckBox Fallback { get; }
    internal ComboBox RequestPath { get; }

    internal SubscriptionDownloadFields(string prefix, SubscriptionDownloadOptions? original)
    {
        this.original = original;
        var stored = original ?? new SubscriptionDownloadOptions();
        Margin = new Thickness(0, 10, 0, 10);
        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var controls = new WrapPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        controls.Children.Add(L.WithText(new TextBlock { Text = A.DownloadTimeout, Margin = new Thickness(0), VerticalAlignment = System.Windows.VerticalAlignment.Center }, TextBlock.TextProperty, A.DownloadTimeout));
        // Up to three decimals in the current culture; for example, 2.5 shows as "2.5" or "2,5",
        // and Read parses it with the same culture.
        Timeout = new TextBox { Name = prefix + "Timeout", Text = stored.TimeoutSeconds.ToString("0.###", CultureInfo.CurrentCulture), Width = 110, Margin = new Thickness(12, 0, 18, 0) };
        AutomationProperties.SetName(Timeout, L.T(A.DownloadTimeout));
        controls.Children.Add(Timeout);
        Fallback = L.WithText(new CheckBox { Name = prefix + "Fallback", Content = A.UseFallbackPath, IsChecked = stored.UseFallback, Margin = new Thickness(0), VerticalAlignment = System.Windows.VerticalAlignment.Center }, ContentControl.ContentProperty, A.UseFallbackPath);
        controls.Children.Add(Fallback);
        controls.Children.Add(ContextHelp.Create(A.UseFallbackPath, A.DownloadFallbackHelp));

        var path = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
        path.Children.Add(L.WithText(new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center }, TextBlock.TextProperty, A.DownloadPath));
        RequestPath = new ComboBox
        {
            Name = prefix + "RequestPath",
            MinWidth = 115,
            Margin = new Thickness(12, 0, 0, 0),
            SelectedValuePath = "Tag"
        };
        // Each item's Tag holds the stored path value, which SelectedValuePath exposes as
        // SelectedValue.
        foreach ((string value, string label) in new (string Value, string Label)[]
        {
            ("auto", A.DownloadPathAutomaticChoice),
            ("instruction", A.DownloadPathInstruction),
            ("angular", A.DownloadPathAngular),
            ("aingo", A.DownloadPathAingo)
        })
        {
            RequestPath.Items.Add(L.WithText(new ComboBoxItem { Tag = value }, ContentControl.ContentProperty, label));
        }
        // Selection is by effective path. A value that matches no Tag leaves nothing selected.
        RequestPath.SelectedValue = stored.EffectivePath;
        AutomationProperties.SetName(RequestPath, L.T(A.DownloadPath));
        path.Children.Add(RequestPath);
        body.Children.Add(controls);
        body.Children.Add(path);
        Children.Add(L.WithText(new Expander
        {
            Header = A.SubscriptionDownloadSettings,
            IsExpanded = false,
            Content = body
        }, HeaderedContentControl.HeaderProperty, A.SubscriptionDownloadSettings));
    }

    internal SubscriptionDownloadOptions Read()
    {
        // Non-numeric timeout text stops the read with a localized message; Validate may reject
        // the values afterwards.
        if (!double.TryParse(Timeout.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double seconds))
        {
            throw new InvalidDataException(L.T(A.DownloadInvalid));
        }
        var options = new SubscriptionDownloadOptions
        {
            TimeoutSeconds = seconds,
            UseFallback = Fallback.IsChecked == true
        };
        var path = (string?)RequestPath.SelectedValue;
        // Path is set only if the original had one or the choice differs from the default
        // effective path, so leaving the default keeps Path null.
        if (original?.Path is not null || path != options.EffectivePath)
        {
            options = options with { Path = path };
        }
        options.Validate();
        // Uses record equality: if the values match the original (or the defaults when there was
        // none), the original reference is returned, which may be null.
        return options == (original ?? new SubscriptionDownloadOptions()) ? original! : options;
    }
}

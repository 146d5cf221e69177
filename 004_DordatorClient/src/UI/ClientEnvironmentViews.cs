/*
 * Two settings panels that rebuild all their children on every render. LocalProxyAddressesView
 * reads an address inventory through a delegate, re-reads it on load, on window activation and on
 * system address changes, and lists one row per endpoint for its MixedPort value.
 * ClientVersionView builds its version rows once at construction and binds each row's text so it
 * is recomputed through the localizer. Both default to the delegates in
 * ClientEnvironmentViewSources.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

internal sealed class LocalProxyAddressesView : StackPanel
{
    /// <summary>
    /// A new port re-renders with the inventory already held; adapters are not re-read.
    /// </summary>
    public static readonly DependencyProperty MixedPortProperty = DependencyProperty.Register(
        "MixedPort", typeof(int), typeof(LocalProxyAddressesView),
        new PropertyMetadata(0, (owner, _) => ((LocalProxyAddressesView)owner).Render()));

    private readonly Func<LocalAddressInventory> read;
    private Window? owner;
    /// <summary>
    /// Starts empty and complete; a real read happens only in Refresh.
    /// </summary>
    private LocalAddressInventory inventory = new([], false);

    public int MixedPort { get => (int)GetValue(MixedPortProperty); set => SetValue(MixedPortProperty, value); }

    public LocalProxyAddressesView() : this(ClientEnvironmentViewSources.Addresses)
    {
    }

    /// <summary>
    /// Subscriptions are made on Loaded and removed on Unloaded. NetworkAddressChanged is a static
    /// event, so a handler left attached would keep this panel alive. The window is stored in owner
    /// so the same instance gets unsubscribed.
    /// </summary>
    internal LocalProxyAddressesView(Func<LocalAddressInventory> read)
    {
        this.read = read;
        Loaded += (_, _) =>
        {
            owner = Window.GetWindow(this);
            if (owner != null) owner.Activated += WindowActivated;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
            if (owner != null) owner.Activated -= WindowActivated;
            owner = null;
        };
        // Renders at once with the default port 0, which shows the invalid-port message until
        // MixedPort is set.
        Render();
    }

    /// <summary>
    /// The network event arrives off the UI thread, so the work is posted to the dispatcher and the
    /// loaded and visible checks are made there, since the panel may have been unloaded in between.
    /// </summary>
    private void NetworkAddressChanged(object? sender, EventArgs e)
        => Dispatcher.InvokeAsync(() => { if (IsLoaded && IsVisible) Refresh(); });
    private void WindowActivated(object? sender, EventArgs e) { if (IsVisible) Refresh(); }

    /// <summary>
    /// Reads synchronously; each handler above calls this on the UI thread.
    /// </summary>
    internal void Refresh()
    {
        inventory = read();
        Render();
    }

    /// <summary>
    /// Order: port row, then a divider and endpoint row per address, then at most one muted note
    /// (an incomplete read wins over no addresses), then the help text, which always ends the
    /// panel.
    /// </summary>
    private void Render()
    {
        Children.Clear();
        if (MixedPort is < 1 or > 65535) Add(Dordator.Client.Diagnostics.LogText.Embedded("NhEmVBUsPnccRygyEQ1ITQVHCg=="), "Muted");
        else
        {
            AddRow(Dordator.Client.Diagnostics.LogText.Embedded("MzcSNHksGxkOMT8WExRIEEc="), MixedPort.ToString());
            var addresses = ClientEnvironmentPresentation.Addresses(inventory, MixedPort);
            foreach (var address in addresses)
            {
                AddDivider();
                // Passing the interface name makes AddRow use a read-only TextBox, so the endpoint
                // can be selected and copied.
                var endpoint = AddRow(Dordator.Client.Diagnostics.LogText.Embedded("KTE-EiEsGwkQHT8WExRIEEc="), address.Endpoint,
                    address.InterfaceName);
                // Screen readers get the localized prefix, the endpoint and the interface name in
                // one string.
                AutomationProperties.SetName(endpoint,
                    Dordator.Client.Localization.L.T(Dordator.Client.Diagnostics.LogText.Embedded("I0wlTzgqGQFGVyocEApJEA==")) + address.Endpoint + Dordator.Client.Diagnostics.LogText.Embedded("UkVYV1Fj")
                    + address.InterfaceName);
            }
            if (inventory.Incomplete) Add(Dordator.Client.Diagnostics.LogText.Embedded("P0UyMHMPBRIKFg=="), "Muted");
            else if (addresses.Length == 0) Add(Dordator.Client.Diagnostics.LogText.Embedded("NhEmVBUsPnccRygyEQ1ITQVHChYE"), "Muted");
        }
        AddDivider();
        Add(Dordator.Client.Diagnostics.LogText.Embedded("P0UyMHMPBRIKVgoLH1cUAEc="), "Muted").Margin = new Thickness(0, 4, 0, 0);
    }

    /// <summary>
    /// Lays out a 110-pixel label column and a star-width value column. A non-null detail, even an
    /// empty one, switches the value to a borderless read-only TextBox; the note below is added
    /// only when detail has visible text. Returns the value element for the caller's automation
    /// name.
    /// </summary>
    private FrameworkElement AddRow(string label, string value, string? detail = null)
    {
        var row = new Grid { MinHeight = 30, Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var title = Dordator.Client.Localization.L.WithText(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 12, 0) }, TextBlock.TextProperty, label);
        title.SetResourceReference(TextBlock.ForegroundProperty, Dordator.Client.Diagnostics.LogText.Embedded("NQUNQS0baAlOP3o="));
        row.Children.Add(title);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        // Style is cleared so the TextBox loses its themed chrome; its foreground is set from a
        // resource on the next line.
        FrameworkElement value_ = detail != null ? new TextBox
        { Text = value, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right,
          Padding = new Thickness(0), BorderThickness = new Thickness(0), MinHeight = 0,
          Style = null, Background = Brushes.Transparent } : new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right };
        if (value_ is TextBox valueBox) valueBox.SetResourceReference(Control.ForegroundProperty, Dordator.Client.Diagnostics.LogText.Embedded("SEAFTEpnPxkdORASVx8DPR8="));
        text.Children.Add(value_);
        if (!string.IsNullOrWhiteSpace(detail))
        {
            var note = new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 0) };
            note.SetResourceReference(FrameworkElement.StyleProperty, Dordator.Client.Diagnostics.LogText.Embedded("MEgcQRUtan8aVhkFEFME"));
            text.Children.Add(note);
        }
        row.Children.Add(text);
        Children.Add(row);
        return value_;
    }

    private void AddDivider()
    {
        var divider = new Border { Height = 1, Margin = new Thickness(0, 4, 0, 4) };
        divider.SetResourceReference(Border.BackgroundProperty, Dordator.Client.Diagnostics.LogText.Embedded("CCcYNUgOHAUGSh8tGBVfBA=="));
        Children.Add(divider);
    }

    /// <summary>
    /// A null resource leaves the TextBlock's default style.
    /// </summary>
    private TextBlock Add(string text, string? resource)
    {
        var t = Dordator.Client.Localization.L.WithText(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) }, TextBlock.TextProperty, text);
        if (resource != null) t.SetResourceReference(FrameworkElement.StyleProperty, resource);
        Children.Add(t);
        return t;
    }
}

/// <summary>
/// Version text is read once, in the constructor, and is not refreshed afterwards.
/// </summary>
internal sealed class ClientVersionView : StackPanel
{
    private readonly Assembly assembly;

    public ClientVersionView() : this(ClientEnvironmentViewSources.VersionAssembly())
    {
    }

    internal ClientVersionView(Assembly assembly)
    {
        this.assembly = assembly;
        Render();
    }

    private void Render()
    {
        var info = ClientEnvironmentPresentation.Versions(assembly);
        Children.Clear();
        Add(Dordator.Client.Diagnostics.LogText.Embedded("IwEuQz4qEgA="), info.Version);
        Add(Dordator.Client.Diagnostics.LogText.Embedded("LxA+RSwPEgAeCD8qAA=="), info.Build);
        Add(Dordator.Client.Diagnostics.LogText.Embedded("KQIkQRAdEQ0NJww="), Dordator.Client.Diagnostics.LogText.Embedded("UAs="));
    }

    private void Add(string label, string value)
    {
        var row = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        // The converter ignores the bound value, so each binding update rebuilds label plus value
        // through L.T.
        System.Windows.Data.BindingOperations.SetBinding(row, TextBlock.TextProperty, new System.Windows.Data.Binding(
            Dordator.Client.Diagnostics.LogText.Embedded("HQcJEQ=="))
        {
            Source = Dordator.Client.Localization.L.BindingSource,
            Converter = new VersionRowConverter(label, value)
        });
        // The automation name uses the row itself as the binding source, so it follows a property
        // of the same TextBlock.
        System.Windows.Data.BindingOperations.SetBinding(row, AutomationProperties.NameProperty, new System.Windows.Data.Binding(
            Dordator.Client.Diagnostics.LogText.Embedded("OAAyQTQq"))
        {
            Source = row
        });
        Children.Add(row);
    }

    private sealed class VersionRowConverter(string label, string value)
        : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Only the label is localized; the value is appended unchanged.
        /// </summary>
        public object Convert(object input, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Dordator.Client.Localization.L.T(label) + Dordator.Client.Diagnostics.LogText.Embedded("UkUyTFRn") + value;
        /// <summary>
        /// One-way only; nothing is written back.
        /// </summary>
        public object ConvertBack(object input, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}

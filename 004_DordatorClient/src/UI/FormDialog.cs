/*
 * Builds a dialog whose body is a vertical form put together by chained Add calls. Each call
 * stores its control under a caller key, and the Value, Set and Observe methods later find that
 * control by the same key. Every added element is inserted just above a message TextBlock, which
 * stays last in the form and collapses while it is empty. Submit and the extra action buttons run
 * async callbacks under a shared processing flag that disables the form, the footer and the submit
 * button until the callback ends, and any exception message is shown in the message TextBlock. A
 * closed flag, set when the window closes, stops late callbacks from touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

public sealed class FormDialog : Window
{
    private readonly StackPanel form;
    private readonly TextBlock error;
    private readonly TextBlock heading;
    private readonly Button submit;
    private readonly Button cancel;
    private readonly Button closeWindow;
    private readonly DockPanel header;
    private readonly StackPanel footer;
    private readonly ContentControl actionFooter;
    private string closeLabel = "取消";
    private string submitLabelSource;
    /// <summary>
    /// Adding a second control with an existing key replaces only the dictionary entry; the earlier
    /// control stays in the form but can no longer be reached by key.
    /// </summary>
    private readonly Dictionary<string, Control> fields = new();
    private readonly Dictionary<string, TextBlock> labels = new();
    /// <summary>
    /// Kept apart from submit.IsEnabled because the button is also disabled while processing and
    /// must go back to this caller-chosen value afterwards.
    /// </summary>
    private bool canSubmit = true;
    /// <summary>
    /// Set while a submit or action callback is awaited; it blocks re-entry and the Escape
    /// shortcut.
    /// </summary>
    private bool processing;
    /// <summary>
    /// Lets code that resumes after an await skip UI updates once the window has closed.
    /// </summary>
    private bool closed;

    public FormDialog(Window owner, string title, string description, string submitLabel = "确定")
    {
        // The Owner must stay set, visible and enabled, because the submit and action button
        // handlers return early otherwise.
        Owner = owner;
        Localization.L.Bind(this, TitleProperty, title);
        // The width is fixed and the height follows the content, kept within the 230 to 760 limits
        // set below.
        Width = 510; SizeToContent = SizeToContent.Height;
        submitLabelSource = submitLabel;
        MinHeight = 230; MaxHeight = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        SetResourceReference(StyleProperty, typeof(Window));

        var root = new DockPanel();
        footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        cancel = Localization.L.WithText(new Button
        {
            Content = "取消",
            MinWidth = 88,
            IsCancel = true,
            Margin = new Thickness(0, 0, 10, 0)
        }, ContentControl.ContentProperty, "取消");
		submit = Localization.L.WithText(new Button { MinWidth = 88, IsDefault = true, Style = (Style)FindResource("PrimaryButton") }, ContentControl.ContentProperty, submitLabel);
        submit.Click += Submit_Click;
        footer.Children.Add(cancel);
        footer.Children.Add(submit);
        // submitLabelSource is already assigned, so a dialog built with the special submit label
        // hides the cancel button from the start.
        UpdateCloseButton();
        // Wrapping the footer lets SetActionFooter swap the whole row, and disabling this wrapper
        // also disables the cancel button.
        actionFooter = new ContentControl
        {
            Content = footer,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        var border = new Border
        {
            Child = actionFooter,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 14, 0, 0),
            Margin = new Thickness(0, 18, 0, 0)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Panel.Border");
        // The footer and header are added and docked first, so the ScrollViewer, added last, fills
        // the space left over.
        DockPanel.SetDock(border, Dock.Bottom);
        root.Children.Add(border);

        form = new StackPanel();
        header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        closeWindow = DialogFrame.CloseButton(Close);
        DockPanel.SetDock(closeWindow, Dock.Right);
        header.Children.Add(closeWindow);
        heading = Localization.L.WithText(new TextBlock
        {
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        }, TextBlock.TextProperty, title);
        DialogFrame.DragBy(this, heading);
        header.Children.Add(heading);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        // When present, the description becomes the first child of the form, ahead of every field.
        if (!string.IsNullOrWhiteSpace(description))
        {
            form.Children.Add(Localization.L.WithText(new TextBlock
            {
                Style = (Style)FindResource("DialogText"),
                TextWrapping = TextWrapping.Wrap
            }, TextBlock.TextProperty, description));
        }
		error = new TextBlock
		{
			Foreground = ClientTheme.Brush("DangerText", Brushes.Firebrick),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 10, 0, 0)
		};
        // Based on the default TextBlock style, so the only change is the trigger.
        Style errorStyle = new Style(typeof(TextBlock), (Style)TryFindResource(typeof(TextBlock)));
        // Clearing error.Text to "" collapses the row, so no empty gap is left between the fields
        // and the footer.
        Trigger hideEmpty = new Trigger { Property = TextBlock.TextProperty, Value = "" };
        hideEmpty.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        errorStyle.Triggers.Add(hideEmpty);
        error.Style = errorStyle;
        // From here on, every Add method inserts at Count - 1 so that this message row stays last.
        form.Children.Add(error);
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        DialogFrame.SetContent(this, root, new Thickness(22, 18, 22, 18));
        WindowWorkArea.SetConstrain(this, true);
        // Password contents are cleared when the window closes, whatever way it is closed.
        Closed += (_, _) =>
        {
            closed = true;
            foreach (PasswordBox password in fields.Values.OfType<PasswordBox>()) password.Clear();
        };
        // A message set before the window was shown is scrolled into view once loading is done.
        Loaded += (_, _) => RevealMessage();
        PreviewKeyDown += (_, input) =>
        {
            // Escape closes the window only when the submit label is the same literal that
            // UpdateCloseButton checks and no callback is running; in that mode the cancel button
            // is hidden.
            if (input.Key != System.Windows.Input.Key.Escape || processing || submitLabelSource != "我知道了") return;
            input.Handled = true;
            Close();
        };
    }

    internal static System.Windows.Point FitPosition(Rect bounds, Rect workArea) => WindowWorkArea.FitPosition(bounds, workArea);

    /// <summary>
    /// A result of true closes the dialog with DialogResult true, while false keeps it open; with
    /// no handler, submit closes at once.
    /// </summary>
    public Func<FormDialog, Task<bool>>? OnSubmit { get; set; }

    /// <summary>A follow-up that a submit handler leaves for its caller to run once the dialog has closed.</summary>
    public Func<Task>? AfterClosed { get; set; }

    /// <summary>
    /// Rebinds both the window title and the visible heading, so the two stay the same.
    /// </summary>
    public void SetHeading(string text)
    {
        Localization.L.Bind(this, TitleProperty, text);
        Localization.L.Bind(heading, TextBlock.TextProperty, text);
    }

    /// <summary>
    /// Moves the submit button into the header (inserted first and docked right, so it ends up at
    /// the far right) and hides the header close button. The given content then takes the place of
    /// the whole footer row, including the cancel button.
    /// </summary>
    internal void SetActionFooter(FrameworkElement content)
    {
        footer.Children.Remove(submit);
        closeWindow.Visibility = Visibility.Collapsed;
        submit.ClearValue(StyleProperty);
        submit.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(submit, Dock.Right);
        header.Children.Insert(0, submit);
        actionFooter.Content = content;
    }

    /// <summary>
    /// A height makes the box multi-line with that minimum height. A required field, or one that
    /// does not allow an empty value, is marked as required for assistive technology; an emoji
    /// field falls back to the emoji font. The form lays every label above its field, so
    /// preferNameColumn changes nothing.
    /// </summary>
    public FormDialog AddText(string key, string label, string value = "", bool multiline = false, bool readOnly = false, double minHeight = 130,
        bool required = false, bool preferNameColumn = true, double? height = null, bool emoji = false, double? width = null, bool allowEmpty = true)
    {
        // A fixed height forces a multi-line box. For example, a height of 400 gives MinHeight 400
        // and MaxHeight Math.Max(400, 260) = 400.
        if (height is { } fixedHeight) { multiline = true; minHeight = fixedHeight; }
        labels[key] = AddLabel(label);
        var box = new TextBox { Text = value, IsReadOnly = readOnly, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (width is { } fixedWidth) { box.Width = fixedWidth; box.HorizontalAlignment = HorizontalAlignment.Left; }
        if (emoji) box.FontFamily = new FontFamily("Segoe UI, Segoe UI Emoji");
        AutomationProperties.SetIsRequiredForForm(box, required || !allowEmpty);
        // With the default minHeight of 130, the box grows from 130 up to 260 and scrolls after
        // that.
        if (multiline) { box.MinHeight = minHeight; box.MaxHeight = Math.Max(minHeight, 260); box.VerticalContentAlignment = VerticalAlignment.Top; box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
        Localization.L.Bind(box, AutomationProperties.NameProperty, label);
        fields[key] = box;
        // For example, with a description the form holds [description, error]; the label goes in
        // at index 1 and the box at index 2, which gives [description, label, box, error].
        form.Children.Insert(form.Children.Count - 1, box);
        return this;
    }

    /// <summary>
    /// The label is optional here, so SetFieldVisible can only hide a label that was actually
    /// added.
    /// </summary>
    public FormDialog AddValue(string key, string label, string value = "")
    {
        if (!string.IsNullOrWhiteSpace(label))
        {
            labels[key] = AddLabel(label);
        }
        AccountValueView view = new()
        {
            Value = value
        };
        fields[key] = view;
        form.Children.Insert(form.Children.Count - 1, view);
        return this;
    }

    public FormDialog AddPassword(string key, string label)
    {
        labels[key] = AddLabel(label);
        var box = new PasswordBox();
        Localization.L.Bind(box, AutomationProperties.NameProperty, label);
        fields[key] = box;
        form.Children.Insert(form.Children.Count - 1, box);
        return this;
    }

    /// <summary>
    /// The first choice starts selected; Value and SetChoice use each pair's Key, and the list
    /// shows its Value.
    /// </summary>
    public FormDialog AddChoice(string key, string label, params IEnumerable<KeyValuePair<string, string>> choices)
    {
        labels[key] = AddLabel(label);
        var box = new ComboBox { ItemsSource = choices.ToArray(), DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedIndex = 0, MinWidth = 240 };
        Localization.L.Bind(box, AutomationProperties.NameProperty, label);
        fields[key] = box;
        form.Children.Insert(form.Children.Count - 1, box);
        return this;
    }

    public void SetSubmitEnabled(bool enabled)
    {
        canSubmit = enabled;
        // Calling this while a callback runs only records the wish; the finally blocks apply it
        // when the callback ends.
        submit.IsEnabled = enabled && !processing;
    }

    public void SetSubmitLabel(string label)
    {
        submitLabelSource = label;
        Localization.L.Bind(submit, ContentControl.ContentProperty, label);
        UpdateCloseButton();
    }

    /// <summary>
    /// Has no effect unless the key belongs to a ComboBox.
    /// </summary>
    public void SetChoice(string key, string value)
    {
        if (fields.TryGetValue(key, out Control? field) && field is ComboBox box) box.SelectedValue = value;
    }

    public void SetCloseLabel(string label)
    {
        closeLabel = label;
        UpdateCloseButton();
    }

    /// <summary>
    /// With the special submit label, the cancel button is collapsed and its text is emptied;
    /// otherwise it shows closeLabel.
    /// </summary>
    private void UpdateCloseButton()
    {
        bool blocks = submitLabelSource == "我知道了";
        Localization.L.Bind(cancel, ContentControl.ContentProperty, blocks ? "" : closeLabel);
        cancel.Visibility = blocks ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void SetCloseEnabled(bool enabled)
    {
        // Ignored after close, so a late callback cannot change buttons that are no longer shown.
        if (closed) return;
        cancel.IsEnabled = enabled;
        closeWindow.IsEnabled = enabled;
    }

    /// <summary>
    /// Keeps the current selection if its key is still in the new list. For example, if the
    /// selected key "b" is dropped, SelectedValue matches nothing, the index drops below zero and
    /// the first new item is selected instead.
    /// </summary>
    public void SetChoices(string key, IEnumerable<KeyValuePair<string, string>> choices)
    {
        if (!fields.TryGetValue(key, out Control? field) || field is not ComboBox box) return;
        object? selected = box.SelectedValue;
        box.ItemsSource = choices.ToArray();
        box.SelectedValue = selected;
        if (box.SelectedIndex < 0) box.SelectedIndex = 0;
    }

    /// <summary>
    /// The checkbox carries its own label text, so no entry is made in labels.
    /// </summary>
    public FormDialog AddToggle(string key, string label, bool value)
    {
        var check = Localization.L.WithText(new CheckBox { IsChecked = value }, ContentControl.ContentProperty, label);
        fields[key] = check;
        form.Children.Insert(form.Children.Count - 1, check);
        return this;
    }

    /// <summary>
    /// False for a missing key, for a key that is not a checkbox, or for an indeterminate (null)
    /// state.
    /// </summary>
    public bool Checked(string key) => fields.TryGetValue(key, out Control? control) && control is CheckBox box && box.IsChecked == true;

    public void SetToggle(string key, bool value)
    {
        if (fields.TryGetValue(key, out Control? control) && control is CheckBox box) box.IsChecked = value;
    }

    public FormDialog AddButton(string label, Func<FormDialog, Task> action, string? key = null)
    {
        form.Children.Insert(form.Children.Count - 1, CreateActionButton(label, action, key));
        return this;
    }

    /// <summary>
    /// The button goes into a panel the caller supplies, not into the form, but it uses the same
    /// processing guard.
    /// </summary>
    internal FormDialog AddFooterButton(Panel container, string label, Func<FormDialog, Task> action, string? key = null)
    {
        Button button = CreateActionButton(label, action, key);
        button.Margin = new Thickness(0, 4, 10, 4);
        container.Children.Add(button);
        return this;
    }

    private Button CreateActionButton(string label, Func<FormDialog, Task> action, string? key)
    {
        Button button = Localization.L.WithText(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0)
        }, ContentControl.ContentProperty, label);
        // A key makes the button reachable from SetButton, SetFieldVisible and SetFieldEnabled.
        if (key != null) fields[key] = button;
        button.Click += async (_, _) =>
        {
            // Same entry guards as submit, except canSubmit, so an action button works even while
            // submit is turned off.
            if (closed || processing || Owner is null || !Owner.IsVisible || !Owner.IsEnabled) return;
            processing = true;
            form.IsEnabled = false;
            actionFooter.IsEnabled = false;
            submit.IsEnabled = false;
            error.Text = "";
            try
            {
                // Unlike submit, a finished action never closes the dialog; only an exception
                // changes the message row.
                await action(this);
            }
            catch (Exception exception)
            {
                if (!closed) SetError(exception.Message);
            }
            finally
            {
                // processing is always reset, but the controls are re-enabled only while the
                // window is still open.
                processing = false;
                if (!closed)
                {
                    form.IsEnabled = true;
                    actionFooter.IsEnabled = true;
                    submit.IsEnabled = canSubmit;
                }
            }
        };
        return button;
    }

    public FormDialog AddContent(FrameworkElement content)
    {
        form.Children.Insert(form.Children.Count - 1, content);
        return this;
    }

    public void SetButton(string key, string label, bool enabled)
    {
        if (fields.TryGetValue(key, out Control? control) && control is Button button)
        {
            Localization.L.Bind(button, ContentControl.ContentProperty, label);
            button.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Each call adds another handler; the handler receives the whole current text after every
    /// change.
    /// </summary>
    public void ObserveText(string key, Action<string> changed)
    {
        if (fields.TryGetValue(key, out Control? control) && control is TextBox text)
            text.TextChanged += (_, _) => changed(text.Text);
    }

    /// <summary>
    /// A selection whose value is not a string is reported as "".
    /// </summary>
    public void ObserveChoice(string key, Action<string> changed)
    {
        if (fields.TryGetValue(key, out Control? control) && control is ComboBox box)
            box.SelectionChanged += (_, _) => changed(box.SelectedValue as string ?? "");
    }

    /// <summary>
    /// Hides or shows the control together with the label stored under the same key.
    /// </summary>
    public void SetFieldVisible(string key, bool visible)
    {
        Visibility value = visible ? Visibility.Visible : Visibility.Collapsed;
        if (fields.TryGetValue(key, out Control? field)) field.Visibility = value;
        if (labels.TryGetValue(key, out TextBlock? label)) label.Visibility = value;
    }

    public void SetFieldEnabled(string key, bool enabled)
    {
        if (fields.TryGetValue(key, out Control? field)) field.IsEnabled = enabled;
    }

    /// <summary>
    /// Lets a handler wipe entered passwords, for example after a failed attempt, without closing
    /// the window.
    /// </summary>
    public void ClearPasswords()
    {
        foreach (PasswordBox password in fields.Values.OfType<PasswordBox>()) password.Clear();
    }

    /// <summary>
    /// Gives "" for unknown keys and for checkboxes and buttons; read toggles with Checked instead.
    /// </summary>
    public string Value(string key) => fields.TryGetValue(key, out Control? control) ? control switch
    {
        AccountValueView view => view.Value,
        TextBox box => box.Text,
        PasswordBox box => box.Password,
        ComboBox box => box.SelectedValue as string ?? "",
        _ => ""
    } : "";

    /// <summary>
    /// Only text boxes and value views can be written here; choices and toggles have their own
    /// setters.
    /// </summary>
    public void SetValue(string key, string value)
    {
        if (!fields.TryGetValue(key, out Control? control)) return;
        if (control is TextBox box) box.Text = value;
        else if (control is AccountValueView view) view.Value = value;
    }

    public void SetError(string message)
    {
        if (closed) return;
		// SetError and SetStatus share one TextBlock and differ only in colour, so each replaces
		// the other's message.
		error.Foreground = ClientTheme.Brush("DangerText", Brushes.Firebrick); error.Text = message; RevealMessage();
    }

    public void SetStatus(string message)
    {
        if (closed) return;
        error.Foreground = (Brush)FindResource("SecondaryText");
        error.Text = message;
        RevealMessage();
    }

    /// <summary>
    /// Posted at Loaded priority so that BringIntoView runs after layout; IsVisible is checked
    /// again because the window may close in between.
    /// </summary>
    private void RevealMessage()
    {
        if (IsVisible && error.Text.Length > 0)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (IsVisible) error.BringIntoView();
            });
        }
    }

    /// <summary>
    /// Labels are inserted above the message row in the same way as fields, so each one sits
    /// directly above the control added after it.
    /// </summary>
    private TextBlock AddLabel(string label)
    {
        var text = Localization.L.WithText(new TextBlock { Style = (Style)FindResource("Label"), TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, label);
        form.Children.Insert(form.Children.Count - 1, text);
        return text;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (closed || processing || !canSubmit || Owner is null || !Owner.IsVisible || !Owner.IsEnabled) return;
        // Without a handler, setting DialogResult closes the dialog at once.
        if (OnSubmit == null) { DialogResult = true; return; }
        processing = true;
        error.Text = "";
        submit.IsEnabled = false;
        form.IsEnabled = false;
        actionFooter.IsEnabled = false;
        try
        {
            // DialogResult is set only while the window is still shown, because the handler may
            // have closed it during the await.
            if (await OnSubmit(this) && IsVisible) DialogResult = true;
        }
        catch (Exception exception)
        {
            if (!closed) SetError(exception.Message);
        }
        finally
        {
            processing = false;
            if (!closed)
            {
                submit.IsEnabled = canSubmit;
                form.IsEnabled = true;
                actionFooter.IsEnabled = true;
            }
        }
    }
}

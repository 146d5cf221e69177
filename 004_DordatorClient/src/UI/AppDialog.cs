/*
 * Builds modal, borderless windows that stand in for the standard message box, plus a text form
 * that takes image attachments. Show picks the main window as owner when none is given, builds a
 * MessageWindow, blocks in ShowDialog and returns the Result the window stored. MessageWindow
 * turns the button set into ordered label and result pairs and derives a dismiss result for the
 * close button, Escape and closes not made through a button. ShowImageResult wires a FormDialog
 * with a multiline field and an attach button, and records whether any upload returned addresses.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dordator.Client.Localization;
using Dordator.Shared;

namespace Dordator.Client.UI;

/// <summary>
/// MessageBox replacement that matches the app's custom title bar and button styling.
/// </summary>
internal static class AppDialog
{
    public static MessageBoxResult Show(
        string text,
        string caption = "dordator",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        string? confirmLabel = null)
    {
        // With no running application, or no main window, the owner is null and the window centers
        // on the screen instead.
        return Show(Application.Current?.MainWindow, text, caption, buttons, image, defaultResult,
            confirmLabel);
    }

    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption = "dordator",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        string? confirmLabel = null)
    {
        var window = new MessageWindow(owner, text, caption, buttons, image, defaultResult,
            confirmLabel);
        // ShowDialog blocks until the window closes; Result then holds the clicked button's
        // result, or dismissResult for any other way of closing.
        window.ShowDialog();
        return window.Result;
    }

    /// <summary>The key of the text field of ShowImageResult's form.</summary>
    internal const string ImageResultText = "text";

    /// <summary>
    /// HasAttachments stays true once any upload returned addresses, even if those lines are later
    /// deleted from the text.
    /// </summary>
    internal sealed record ImageResult(string Text, bool HasAttachments);

    /// <summary>
    /// Asks for a text with images attached: the addresses onImageUpload returns for the picked
    /// files are added to the text on their own lines. onSubmit runs on submit and closes the form
    /// when it returns true. Null when the form is closed without a submit.
    /// </summary>
    public static ImageResult? ShowImageResult(
        Window owner,
        string title,
        string description,
        string label,
        string submitLabel,
        Func<FormDialog, Task<bool>> onSubmit,
        Func<IReadOnlyList<string>, Task<IReadOnlyList<string>>> onImageUpload)
    {
        // Captured by the button handler below and set there, so the final result can report
        // uploads made during the dialog.
        bool attached = false;
        var dialog = new FormDialog(owner, title, description, submitLabel)
            .AddText(ImageResultText, label, multiline: true)
            .AddButton("TicketAttachImage", async form =>
            {
                var picker = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = L.T("TicketImageFilter") };
                // A cancelled picker leaves the text and the attached flag unchanged.
                if (picker.ShowDialog(form) != true) return;
                var addresses = await onImageUpload(picker.FileNames);
                // An empty upload result also changes nothing, so attached only flips when at
                // least one address came back.
                if (addresses.Count == 0) return;
                attached = true;
                string text = form.Value(ImageResultText);
                // With text "notes" and addresses a1, a2 the field becomes "notes\na1\na2\n"; with
                // empty text it becomes "a1\na2\n". The trailing newline lets a later upload
                // append without adding a separator.
                form.SetValue(ImageResultText, text + (text.Length == 0 || text.EndsWith('\n') ? "" : "\n") +
                    string.Join("\n", addresses) + "\n");
            });
        // The form closes only when onSubmit returns true, so a failed submit keeps the entered
        // text.
        dialog.OnSubmit = onSubmit;
        // The field is read after the dialog closes; any close without a submit yields null.
        return dialog.ShowDialog() == true ? new ImageResult(dialog.Value(ImageResultText), attached) : null;
    }

    private sealed class MessageWindow : Window
    {
        /// <summary>
        /// The result for closing without a button: OK for OK, Cancel for OKCancel and YesNoCancel,
        /// and None for YesNo, which disables every such path.
        /// </summary>
        private readonly MessageBoxResult dismissResult;
        /// <summary>
        /// Set only by Choose; the Closing handler uses it to refuse closes that bypass the
        /// buttons.
        /// </summary>
        private bool chosen;

        public MessageBoxResult Result { get; private set; }

        public MessageWindow(
            Window? owner,
            string text,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage image,
            MessageBoxResult defaultResult,
            string? confirmLabel)
        {
            Title = caption;
            Width = 472;
            MinWidth = 280;
            MaxHeight = 720;
            SizeToContent = SizeToContent.Height;
            // With no system frame, the title row and close button are built in the content below.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = Brushes.Transparent;
            SetResourceReference(StyleProperty, typeof(Window));
            // A hidden owner cannot center the dialog, so it is treated like no owner.
            if (owner is not null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Keep the modal on-screen within the work area.
            WindowWorkArea.SetConstrain(this, true);
            // Pairs run left to right with the affirmative choice last; the footer is
            // right-aligned, so that choice sits at the right edge. Values outside the four button
            // sets throw.
            var options = buttons switch
            {
                MessageBoxButton.OK =>
                    new[] { (confirmLabel ?? L.Eg(), MessageBoxResult.OK) },
                MessageBoxButton.OKCancel =>
                    new[] { (L.T(L.jU()), MessageBoxResult.Cancel), (confirmLabel ?? L.asw(), MessageBoxResult.OK) },
                MessageBoxButton.YesNo =>
                    new[] { (L.T(L.asX()), MessageBoxResult.No), (L.T(L.asx()), MessageBoxResult.Yes) },
                MessageBoxButton.YesNoCancel =>
                    new[]
                    {
                        (L.T(L.jU()), MessageBoxResult.Cancel),
                        (L.T(L.asX()), MessageBoxResult.No),
                        (L.T(L.asx()), MessageBoxResult.Yes)
                    },
                _ => throw new ArgumentOutOfRangeException(L.asY())
            };

            dismissResult = buttons == MessageBoxButton.OK ? MessageBoxResult.OK :
                buttons == MessageBoxButton.YesNo ? MessageBoxResult.None : MessageBoxResult.Cancel;
            // Preset so that a close not made through Choose still returns the dismiss result.
            Result = dismissResult;
            // A default that matches no shown button is replaced: OKCancel with defaultResult Yes
            // becomes OK, and YesNoCancel with None becomes Yes.
            if (defaultResult == MessageBoxResult.None || !options.Any(option => option.Item2 == defaultResult))
            {
                defaultResult = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
                    ? MessageBoxResult.Yes : MessageBoxResult.OK;
            }
            var content = new DockPanel { LastChildFill = true };

            // Header row: tonal icon circle | title | close button.
            var header = new Grid
            {
                Margin = new Thickness(0, 0, 0, 18)
            };
            // Columns hold the badge, the title taking the remaining width, and the close button.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Warning shares the error glyph and colors.
            bool isError = image is MessageBoxImage.Error or MessageBoxImage.Warning;
            var accent = Resource(ThemeKeys.Teal700, Brushes.Teal);

            // Glyph in a tonal circle: error or warning / question / information.
            var icon = new TextBlock
            {
                Text = isError ? "✕" :
                    image == MessageBoxImage.Question ? "?" : "i",
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = isError ? ClientTheme.Brush(ThemeKeys.DestructiveText, Brushes.DarkGoldenrod) : accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var badge = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(12),
                // In High Contrast mode, the background uses the solid system color.
                Background = SystemParameters.HighContrast
                    ? SystemColors.WindowBrush
                    : isError ? ClientTheme.Brush(ThemeKeys.DestructiveBackground, Brushes.PaleGoldenrod) : Resource(ThemeKeys.TintBackground, Brushes.WhiteSmoke),
                Child = icon,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Overrides the foreground set above so the glyph contrasts with the system window
            // background.
            if (SystemParameters.HighContrast)
            {
                icon.Foreground = SystemColors.WindowTextBrush;
            }
            if (image == MessageBoxImage.None)
            {
                // Collapsed rather than hidden, so the title moves to the left edge.
                badge.Visibility = Visibility.Collapsed;
            }

            header.Children.Add(badge);
            var title = new TextBlock
            {
                Text = caption,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // Allow dragging the message box by its title.
            title.MouseLeftButtonDown += (_, args) =>
            {
                // DragMove needs the left button to be down; marking the event handled keeps it
                // from being handled further.
                if (args.ButtonState == MouseButtonState.Pressed)
                {
                    args.Handled = true;
                    DragMove();
                }
            };
            Grid.SetColumn(title, 1);
            header.Children.Add(title);

            // YesNo has no dismiss result, so it gets no close button and the user must pick Yes
            // or No.
            if (dismissResult != MessageBoxResult.None)
            {
                var close = DialogFrame.CloseButton(() => Choose(dismissResult));
                Grid.SetColumn(close, 2);
                header.Children.Add(close);
            }

            DockPanel.SetDock(header, Dock.Top);
            content.Children.Add(header);

            var footer = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 24, 0, 0)
            };
            // The button for defaultResult, focused once the window has loaded.
            Button? initial = null;
            foreach (var (label, result) in options)
            {
                var button = new Button
                {
                    MinWidth = 88,
                    MinHeight = 36,
                    Padding = new Thickness(18, 8, 18, 8),
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = result == defaultResult
                }.WithText(ContentControl.ContentProperty, label);
                // Yes and OK buttons take the primary style; Cancel and No keep the default button
                // style.
                if (result is MessageBoxResult.Yes or MessageBoxResult.OK)
                {
                    button.SetResourceReference(StyleProperty, ThemeKeys.PrimaryButtonStyle);
                }

                // Each closure captures its own iteration's result, since a foreach variable is
                // fresh on every pass.
                button.Click += (_, _) => Choose(result);
                if (result == defaultResult)
                {
                    initial = button;
                }

                footer.Children.Add(button);
            }

            DockPanel.SetDock(footer, Dock.Bottom);
            content.Children.Add(footer);

            // Long messages scroll instead of growing past this cap and off-screen,
            // so the action buttons stay reachable.
            var body = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                Foreground = Resource(ThemeKeys.TextBody, Brushes.Black)
            };
            // Added last so LastChildFill gives it the space left between header and footer; its
            // MaxHeight caps the window's height.
            content.Children.Add(new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 480
            });
            DialogFrame.SetContent(this, content, new Thickness(22, 18, 22, 18));

            // Tab cycles inside the dialog instead of leaving it.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
            PreviewKeyDown += (_, args) =>
            {
                // Escape does nothing for YesNo, matching the missing close button.
                if (args.Key != Key.Escape || dismissResult == MessageBoxResult.None)
                {
                    return;
                }

                args.Handled = true;
                Choose(dismissResult);
            };
            Closing += (_, args) =>
            {
                // For YesNo, a close that is not made through a button, such as a system close
                // command, is cancelled.
                if (!chosen && dismissResult == MessageBoxResult.None)
                {
                    args.Cancel = true;
                }
            };
            Loaded += (_, _) => initial?.Focus();
        }

        private void Choose(MessageBoxResult result)
        {
            // Set before Close so the Closing handler lets this close through.
            chosen = true;
            Result = result;
            Close();
        }

        /// <summary>
        /// Falls back when the key is not found or the resource is not a Brush.
        /// </summary>
        private Brush Resource(string name, Brush fallback)
            => TryFindResource(name) as Brush ?? fallback;
    }
}

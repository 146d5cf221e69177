/*
 * Shared helpers that give dialogs a common chrome: a theme style with working caption commands, a
 * rounded, shadowed borderless frame, a localized close button drawn as an X, and dragging by a
 * title element. Each method works on a window or element the caller passes in and keeps no state
 * of its own.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Dordator.Client.Localization;
using Brushes = System.Windows.Media.Brushes;

namespace Dordator.Client.UI;

static class DialogFrame {
	/// <summary>
	/// The style is set by resource reference so it follows theme resource changes; the bindings
	/// make caption buttons that issue the system window commands act on this window.
	/// </summary>
	internal static void StyleToolWindow(Window window) {
		window.SetResourceReference(FrameworkElement.StyleProperty, "DialogWindow");
		window.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
			(_, _) => SystemCommands.CloseWindow(window)));
		window.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
			(_, _) => SystemCommands.MinimizeWindow(window)));
		window.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand,
			(_, _) => SystemCommands.MaximizeWindow(window)));
		window.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand,
			(_, _) => SystemCommands.RestoreWindow(window)));
	}

	/// <summary>
	/// Must run before the window is shown, since WPF rejects changing AllowsTransparency
	/// afterwards.
	/// </summary>
	internal static void SetContent(Window window, FrameworkElement content, Thickness padding) {
		window.WindowStyle = WindowStyle.None;
		window.AllowsTransparency = true;
		window.Background = Brushes.Transparent;
		var panel = new Border {CornerRadius = new(14), BorderThickness = new(1), Padding = padding, Child = content};
		// The margin leaves transparent room around the panel for the shadow to show.
		var root = new Grid {Margin = new(12, 9, 12, 14)};
		// In high contrast the panel uses system colours and no shadow is added.
		if (SystemParameters.HighContrast) {
			panel.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
			panel.SetResourceReference(Border.BorderBrushProperty, SystemColors.WindowTextBrushKey);
		} else {
			panel.SetResourceReference(Border.BackgroundProperty, "DialogPanel");
			panel.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
			// Added before the panel so it sits underneath; it ignores hit testing so clicks reach
			// the panel.
			root.Children.Add(new Border {CornerRadius = panel.CornerRadius, Background = Brushes.Black,
				IsHitTestVisible = false,
				Effect = new System.Windows.Media.Effects.DropShadowEffect {BlurRadius = 14, ShadowDepth = 3,
					Opacity = 0.23, Color = System.Windows.Media.Colors.Black}});
		}
		root.Children.Add(panel);
		window.Content = root;
	}

	internal static Button CloseButton(Action close) {
		// Two diagonal strokes inside a 10×10 box form the X.
		var path = new System.Windows.Shapes.Path {
			Data = System.Windows.Media.Geometry.Parse("M 0.5,0.5 L 9.5,9.5 M 9.5,0.5 L 0.5,9.5"),
			StrokeThickness = 1.5,
			StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center};
		var button = new Button {Content = path, Margin = new(10, 0, 0, 0), MinWidth = 30};
		button.SetResourceReference(FrameworkElement.StyleProperty, "CaptionButton");
		// The stroke follows the button's Foreground, so colour changes from the caption style
		// also repaint the X.
		path.SetBinding(System.Windows.Shapes.Path.StrokeProperty,
			new System.Windows.Data.Binding("Foreground") {Source = button});
		L.Bind(button, FrameworkElement.ToolTipProperty, "WPF_Common_Close");
		// The icon has no text, so the localized name is supplied for screen readers as well as
		// the tooltip.
		L.Bind(button, AutomationProperties.NameProperty, "WPF_Common_Close");
		button.Click += (_, _) => close();
		return button;
	}

	internal static void DragBy(Window window, FrameworkElement title) {
		title.MouseLeftButtonDown += (_, e) => {
			// DragMove throws unless the left button is down, so the handler returns early
			// otherwise.
			if (e.LeftButton != MouseButtonState.Pressed) {
				return;
			}
			// Marking the event handled stops it from reaching other handlers once the drag has
			// begun.
			e.Handled = true;
			window.DragMove();
		};
	}
}

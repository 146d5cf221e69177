/*
 * Shows a modal-style tool window that lists diagnostic events and turns each raw event into a
 * localized, human-readable row. DiagnosticsWindow only sizes and frames the window, then hands
 * the model and the optional confirm, file-choice and copy callbacks to a DiagnosticsView, which
 * does the loading, clearing and exporting. DiagnosticRow.From maps an event's kind, category,
 * failure code, timestamp and native code to display strings, and Detail joins them into one line.
 */
using System.Globalization;
using System.Runtime;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;
using Dordator.Shared;

namespace Dordator.Client.UI;

/// <summary>
/// Outer shell around DiagnosticsView; the three async members forward to the view so callers can
/// drive it without reaching into the window's content.
/// </summary>
sealed class DiagnosticsWindow : Window {
	/// <summary>
	/// Created once in the constructor and also placed as the scrolled content, so the forwarding
	/// methods act on the visible view.
	/// </summary>
	private readonly DiagnosticsView view;

	internal DiagnosticsWindow(Window? owner, MainViewModel model,
		Func<Window, bool>? confirmClear = null, Func<Window, string?>? chooseFile = null,
		Action<string>? copyText = null) {
		DialogFrame.StyleToolWindow(this);
		Owner = owner;
		Title = L.T("WPF_Diagnostics");
		// Clamps the start size to the work area minus a margin; on a 1280×720 work area this
		// gives 860 wide and min(700, 670) = 670 high.
		Width = Math.Min(860, SystemParameters.WorkArea.Width - 40);
		Height = Math.Min(700, SystemParameters.WorkArea.Height - 50);
		// The minimum is capped by the start size, so on a 500-wide work area Width is 460 and
		// MinWidth becomes 460 rather than 560, keeping MinWidth never above Width.
		MinWidth = Math.Min(560, Width);
		MinHeight = Math.Min(490, Height);
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		// Passes this window so the view has a window to hand to the confirm and file-choice
		// callbacks, alongside the owner.
		view = new DiagnosticsView(owner, model, confirmClear, chooseFile, copyText, this);
		var outer = new DockPanel();
		// IsCancel lets Escape raise Click, so Escape closes the window through the same handler
		// as the button.
		var close = new Button {Content = "WPF_Common_Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 12, 0, 0)};
		L.WithText(close, ContentControl.ContentProperty, "WPF_Common_Close");
		close.Click += (_, _) => Close();
		// The button is docked and added first so the ScrollViewer, added last, fills the
		// remaining space under DockPanel's last-child fill.
		DockPanel.SetDock(close, Dock.Bottom);
		outer.Children.Add(close);
		outer.Children.Add(new ScrollViewer {Content = view, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled});
		Content = new Border {Padding = new Thickness(24), Child = outer};
	}

	internal Task ReloadAsync() => view.ReloadAsync();
	internal Task ClearAsync() => view.ClearAsync();
	internal Task ExportAsync() => view.ExportAsync();
}

/// <summary>
/// Flat display strings for one event; every field is non-null and empty Advice or NativeCode means
/// "absent".
/// </summary>
internal sealed record DiagnosticRow(string Time, string Kind, string Category, string Summary, string Advice,
	string NativeCode) {
	/// <summary>
	/// Builds "Time · Kind · Category: Summary", then adds " Advice" only when advice is non-empty
	/// and the formatted native-code text only when a code exists.
	/// </summary>
	public string Detail => $"{Time} · {Kind} · {Category}: {Summary}" +
		(Advice.Length > 0 ? $" {Advice}" : "") +
		(NativeCode.Length > 0 ? L.F("WPF_Diagnostics_NativeCode", NativeCode) : "");

	/// <summary>
	/// Every enum switch ends in a fallback arm, so an unrecognised kind, category or failure still
	/// yields a row rather than throwing.
	/// </summary>
	internal static DiagnosticRow From(DiagnosticEvent item) {
		var kind = item.Kind switch {
			DiagnosticEventKind.EngineStart => L.T("WPF_Diagnostics_EngineStart"),
			DiagnosticEventKind.EngineReady => L.T("WPF_Diagnostics_EngineReady"),
			DiagnosticEventKind.EngineStop => L.T("WPF_Diagnostics_EngineStop"),
			DiagnosticEventKind.EngineCrash => L.T("WPF_Diagnostics_EngineCrash"),
			DiagnosticEventKind.GenerationFailure => L.T("WPF_Diagnostics_GenerationFailure"),
			DiagnosticEventKind.ConfigurationError => L.T("WPF_Diagnostics_ConfigurationError"),
			DiagnosticEventKind.ProtocolRejection => L.T("WPF_Diagnostics_ProtocolRejection"),
			DiagnosticEventKind.RenderTimeout => L.T("WPF_Diagnostics_RenderTimeout"),
			DiagnosticEventKind.ServiceFault => L.T("WPF_Diagnostics_ServiceFault"),
			DiagnosticEventKind.ClipboardAccessDenied => L.T("WPF_Diagnostics_ClipboardAccessDenied"),
			DiagnosticEventKind.ClipboardAccessRestricted => L.T("WPF_Diagnostics_ClipboardAccessRestricted"),
			DiagnosticEventKind.ClipboardWriteFailure => L.T("WPF_Diagnostics_ClipboardWriteFailure"),
			_ => L.T("WPF_Diagnostics_ExportEvent"),
		};
		var category = item.Category switch {
			DiagnosticCategory.Session => L.T("WPF_Diagnostics_SessionCategory"),
			DiagnosticCategory.Configuration => L.T("WPF_Diagnostics_ConfigurationCategory"),
			DiagnosticCategory.Engine => L.T("WPF_Diagnostics_EngineCategory"),
			DiagnosticCategory.Desktop => L.T("WPF_Diagnostics_DesktopCategory"),
			_ => "WPF_Diagnostics_UnknownCategory",
		};
		// Each failure code picks a (summary, advice) pair; several codes share one advice key,
		// and None yields empty advice so Detail drops it.
		var (summary, advice) = item.Failure switch {
			DiagnosticFailureCode.StartupFailure or DiagnosticFailureCode.ServiceStartFailure or
				DiagnosticFailureCode.InvalidConfiguration =>
				(ConfigurationCheckException.Summary(item.Failure, item.NativeCode),
					item is {Failure: DiagnosticFailureCode.StartupFailure, NativeCode: 4551}
						? L.T("WPF_Diagnostics_Advice_Startup_4551") : L.T("WPF_Diagnostics_Advice_Configuration")),
			DiagnosticFailureCode.None => (L.T("WPF_Diagnostics_Advice_Export_Summary"), ""),
			DiagnosticFailureCode.CannotStart => (L.T("WPF_Diagnostics_Advice_CannotStart_Summary"), L.T("WPF_Diagnostics_Advice_CannotStart")),
			DiagnosticFailureCode.IdleTimeout => (L.T("WPF_Diagnostics_Advice_IdleTimeout_Summary"), L.T("WPF_Diagnostics_Advice_IdleTimeout")),
			DiagnosticFailureCode.UnexpectedExit => (L.T("WPF_Diagnostics_Advice_UnexpectedExit_Summary"), L.T("WPF_Diagnostics_Advice_UnexpectedExit")),
			DiagnosticFailureCode.BrowserEnvironmentUnavailable => (L.T("WPF_Diagnostics_Advice_BrowserEnvironmentUnavailable_Summary"), L.T("WPF_Diagnostics_Advice_UnexpectedExit")),
			DiagnosticFailureCode.GenerationFailed => (L.T("WPF_Diagnostics_Advice_GenerationFailed_Summary"), L.T("WPF_Diagnostics_Advice_GenerationFailed")),
			DiagnosticFailureCode.MathJaxFailure => (L.T("WPF_Diagnostics_Advice_MathJaxFailure_Summary"), L.T("WPF_Diagnostics_Advice_MathJaxFailure")),
			DiagnosticFailureCode.OutputSizeLimitExceeded => (L.T("WPF_Diagnostics_Advice_OutputSizeLimitExceeded_Summary"), L.T("WPF_Diagnostics_Advice_OutputSizeLimitExceeded")),
			DiagnosticFailureCode.InvalidDocument => (L.T("WPF_Diagnostics_Advice_InvalidDocument_Summary"), L.T("WPF_Diagnostics_Advice_Configuration")),
			DiagnosticFailureCode.FileReadFailure => (L.T("WPF_Diagnostics_Advice_FileReadFailure_Summary"), L.T("WPF_Diagnostics_Advice_FileReadFailure")),
			DiagnosticFailureCode.ProtocolViolation => (L.T("WPF_Diagnostics_Advice_ProtocolViolation_Summary"), L.T("WPF_Diagnostics_Advice_Configuration")),
			DiagnosticFailureCode.RendererBridgeViolation => (L.T("WPF_Diagnostics_Advice_RendererBridgeViolation_Summary"), L.T("WPF_Diagnostics_Advice_FileReadFailure")),
			DiagnosticFailureCode.ConfigurationWriteFailed => (L.T("WPF_Diagnostics_Advice_ConfigurationWriteFailed_Summary"), L.T("WPF_Diagnostics_Advice_Configuration")),
			DiagnosticFailureCode.ConfigurationLocked => (L.T("WPF_Diagnostics_Advice_ConfigurationLocked_Summary"), L.T("WPF_Diagnostics_Advice_Configuration")),
			DiagnosticFailureCode.ConfigurationCorrupt => (L.T("WPF_Diagnostics_Advice_ConfigurationCorrupt_Summary"), L.T("WPF_Diagnostics_Advice_ConfigurationCorrupt")),
			DiagnosticFailureCode.ConfigurationUnreadable => (L.T("WPF_Diagnostics_Advice_ConfigurationUnreadable_Summary"), L.T("WPF_Diagnostics_Advice_ConfigurationUnreadable")),
			DiagnosticFailureCode.ConfigurationIncompatible => (L.T("WPF_Diagnostics_Advice_ConfigurationIncompatible_Summary"), L.T("WPF_Diagnostics_Advice_ConfigurationIncompatible")),
			DiagnosticFailureCode.PipelineClosed => (L.T("WPF_Diagnostics_Advice_PipelineClosed_Summary"), L.T("WPF_Diagnostics_Advice_PipelineClosed")),
			DiagnosticFailureCode.RequestCancelled => (L.T("WPF_Diagnostics_Advice_RequestCancelled_Summary"), L.T("WPF_Diagnostics_Advice_RequestCancelled")),
			DiagnosticFailureCode.MessageTooLarge => (L.T("WPF_Diagnostics_Advice_MessageTooLarge_Summary"), L.T("WPF_Diagnostics_Advice_MessageTooLarge")),
			DiagnosticFailureCode.ResourceLimitExceeded => (L.T("WPF_Diagnostics_Advice_ResourceLimitExceeded_Summary"), L.T("WPF_Diagnostics_Advice_ResourceLimitExceeded")),
			DiagnosticFailureCode.UnsafeFileRejected => (L.T("WPF_Diagnostics_Advice_UnsafeFileRejected_Summary"), L.T("WPF_Diagnostics_Advice_UnsafeFileRejected")),
			DiagnosticFailureCode.ExportFileFailure => (L.T("WPF_Diagnostics_Advice_ExportFileFailure_Summary"), L.T("WPF_Diagnostics_Advice_ExportFileFailure")),
			DiagnosticFailureCode.ServiceFailure => (L.T("WPF_Diagnostics_Advice_ServiceFailure_Summary"), L.T("WPF_Diagnostics_Advice_Service")),
			DiagnosticFailureCode.InvalidPredefinedFileName => (L.T("WPF_Diagnostics_Advice_InvalidPredefinedFileName_Summary"), L.T("WPF_Diagnostics_Advice_UnexpectedExit")),
			DiagnosticFailureCode.InvalidProjectFormat => (L.T("WPF_Diagnostics_Advice_InvalidProjectFormat_Summary"), L.T("WPF_Diagnostics_Advice_Configuration")),
			_ => (L.T("WPF_Diagnostics_Advice_Unknown_Summary"), L.T("WPF_Diagnostics_Advice_Unknown")),
		};
		// Normalises to UTC and formats with invariant culture and a literal Z, so the text is the
		// same whatever the UI culture.
		var time = item.Utc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
		// A null native code becomes an empty string, which Detail treats as no code.
		return new DiagnosticRow(time, kind, category, summary, advice,
			item.NativeCode?.ToString(CultureInfo.InvariantCulture) ?? "");
	}
}

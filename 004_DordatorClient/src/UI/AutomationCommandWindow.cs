/*
 * Builds the confirmation dialog for an automation command and keeps it consistent while it is
 * open. It captures an AutomationContext from the model's state, then listens to the model and the
 * owner window. Any change that breaks the context match, or the owner hiding, disabling or
 * closing, switches the dialog to a cancelled state once. Submitting re-checks the state, builds
 * the request from the captured context and runs it; closing the dialog detaches every handler.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

static class AutomationCommandWindow
{
    internal static FormDialog CreateDialog(Window owner, MainViewModel model, AutomationCommand command)
    {
        var form = new FormDialog(owner, "confirmation.title", "common.cancel", "confirmation.command.submit");
        AutomationContext? context = null;
        // A command that does not fit the current state leaves context null, so the dialog opens
        // already invalidated with only Close available.
        try { context = AutomationContext.Capture(model.State, command); }
        catch (InvalidOperationException ex) { form.SetError(ex.Message); form.SetSubmitEnabled(false); form.SetCloseLabel("common.close"); }
        var summary = new TextBlock { Text = context?.Summary ?? L.T("confirmation.invalid_state"), Style = (Style)form.FindResource("Form.Label.Strong"), TextWrapping = TextWrapping.Wrap };
        var detail = new TextBlock { Text = context?.Detail ?? "", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 4) };
        form.AddContent(summary).AddContent(detail);
        var invalidated = context is null;
        var submitted = false; var closed = false;
        var isValid = () => !invalidated && context is not null && context.Matches(model.State);
        var invalidate = () =>
        {
            // Runs at most once, and not after submission or close, so a late state change cannot
            // overwrite a result already shown.
            if (invalidated || submitted || closed) return;
            invalidated = true;
            summary.Text = L.T("confirmation.cancelled"); detail.Text = "";
            form.SetSubmitEnabled(false); form.SetCloseLabel("common.close");
            form.SetError(L.T("confirmation.cancelled"));
        };
        var changed = new PropertyChangedEventHandler((_, _) => { if (!isValid()) invalidate(); });
        var ownerClosing = new EventHandler((_, _) => { if (!submitted) { invalidate(); form.SetSubmitEnabled(false); } });
        var ownerVisibility = new DependencyPropertyChangedEventHandler((_, _) => { if (!owner.IsVisible || !owner.IsEnabled) invalidate(); });
        model.PropertyChanged += changed; owner.Closed += ownerClosing;
        owner.IsVisibleChanged += ownerVisibility; owner.IsEnabledChanged += ownerVisibility;
        form.OnSubmit = async dialog =>
        {
            if (closed || submitted || !dialog.IsVisible || !owner.IsVisible || !owner.IsEnabled || model.IsBusy) return false;
            if (!isValid()) { invalidate(); return false; }
            var request = context!.CreateRequest(model.State);
            // Marked submitted before awaiting, so a second submit and the invalidation handlers
            // are ignored while the request runs.
            submitted = true; dialog.SetSubmitEnabled(false);
            // After the await, the dialog or owner may be gone or disabled; in that case the
            // result is not reported and false is returned.
            var success = await model.RunAsync(request); if (closed || !dialog.IsVisible || !owner.IsVisible || !owner.IsEnabled) return false;
            if (!success) { dialog.SetError(L.T("confirmation.expired")); dialog.SetCloseLabel("common.close"); }
            return success;
        };
        form.Closed += (_, _) =>
        {
            closed = true; context = null;
            summary.Text = ""; detail.Text = "";
            model.PropertyChanged -= changed; owner.Closed -= ownerClosing;
            owner.IsVisibleChanged -= ownerVisibility; owner.IsEnabledChanged -= ownerVisibility;
        };
        return form;
    }
}

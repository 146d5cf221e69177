/*
 * Opens a modal rewrite-settings dialog over a window after asking the view model to load the
 * settings, then checks that the window and account state did not change meanwhile. The dialog
 * hosts a settings editor whose apply step runs on submit and which is disposed when the dialog
 * closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

public static class RewriteWindow {
    public static async Task OpenAsync (Window owner, MainViewModel model) {
        Window hostWindow = owner;
        if (!hostWindow.IsVisible || !hostWindow.IsEnabled)
            return;

        ClientSnapshot openingState = model.State;
        // The request carries the account identity captured before the await.
        bool loaded = await model.RunAsync (new ClientRequest (ClientAction.LoadRewriteSettings) { ExpectedAccountIdentity = openingState.AutomationAccountIdentity });
        // While the load is awaited, the window may close or the account, sign-in or guest status
        // may change; any such change, or a failed load, abandons the dialog.
        if (!loaded ||
            !hostWindow.IsVisible ||
            !hostWindow.IsEnabled ||
            model.State.AutomationAccountIdentity != openingState.AutomationAccountIdentity ||
            model.State.IsAuthenticated != openingState.IsAuthenticated ||
            model.State.IsGuest != openingState.IsGuest)
            return;

        FormDialog dialog = CreateDialog (hostWindow, model);
        dialog.ShowDialog ();
    }

    internal static RewriteSettingsEditor CreateEditor (Window owner, MainViewModel model, bool autoSave = false) {
        return new RewriteSettingsEditor (owner, model, autoSave, true, null);
    }

    internal static FormDialog CreateDialog (
        Window owner,
        MainViewModel model,
        Func<Window, string?>? chooseCertificateFile = null) {
        var dialog = new FormDialog (owner, Tr.Require ("rewrite.script_title"), Tr.Require ("dialog.save"), Tr.Require ("dialog.cancel")) {
            Width = 660
        };
        RewriteSettingsEditor editor = new (owner, model, false, false, chooseCertificateFile);
        dialog.AddContent (editor);
        dialog.OnSubmit = d => editor.ApplyAsync ();
        // Disposing on Closed releases the editor whether the dialog was saved or cancelled.
        dialog.Closed += (_, _) => editor.Dispose ();
        return dialog;
    }
}

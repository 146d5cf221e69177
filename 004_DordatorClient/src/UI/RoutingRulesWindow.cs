/*
 * Opens the routing rules editor, either inside a modal dialog or as a standalone editor, after
 * checking that the owner window and model allow interaction. When a profile is selected, its
 * chains are loaded first, and the profile and account fields are checked again afterwards. The
 * dialog variant applies edits on submit and disposes the editor when the dialog closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dordator.Client;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal static class RoutingRulesWindow
{
    /// <summary>
    /// The dialog is shown only when preparation succeeds. Otherwise nothing is shown.
    /// </summary>
    internal static async Task OpenAsync(Window owner, MainViewModel model)
    {
        if (await PrepareEditorAsync(owner, model))
            CreateDialog(owner, model).ShowDialog();
    }

    internal static async Task<RoutingRulesEditor> CreateEditorAsync(
        Window owner,
        MainViewModel model,
        bool autoSave = false,
        RoutingEditorSection section = RoutingEditorSection.All)
    {
        // Returns null when interaction is blocked, the chain load fails or state changed during
        // the load, so callers must handle null.
        if (!await PrepareEditorAsync(owner, model))
            return null;

        return new RoutingRulesEditor(owner, model, true, autoSave, null, section);
    }

    internal static RoutingRulesEditor CreateEditor(
        Window owner,
        MainViewModel model,
        bool autoSave = false,
        RoutingEditorSection section = RoutingEditorSection.All)
    {
        // Skips preparation, so no interaction checks run and no chains are loaded.
        return new RoutingRulesEditor(owner, model, true, autoSave, null, section);
    }

    private static async Task<bool> PrepareEditorAsync(Window owner, MainViewModel model)
    {
        if (!owner.IsVisible || !owner.IsEnabled || !model.CanInteract)
            return false;

        // With no profile selected there is nothing to load, so the editor may open at once.
        if (string.IsNullOrEmpty(model.State.ProfileId))
            return true;

        var client = model.State;
        if (!await model.RunAsync(new ClientRequest(ClientAction.LoadProfileChains) { Id = client.ProfileId }))
            return false;

        // The load is awaited, so the owner may have been hidden or disabled, or the account or
        // profile may have changed in the meantime. Any mismatch, including EditingProfileId not
        // matching the loaded profile, stops the editor from opening.
        return owner.IsVisible && owner.IsEnabled && model.State.ProfileId == client.ProfileId
            && model.State.Email == client.Email && model.State.AutomationAccountIdentity == client.AutomationAccountIdentity
            && model.State.IsAuthenticated == client.IsAuthenticated && model.State.IsGuest == client.IsGuest
            && model.State.IsManaged == client.IsManaged && model.State.EditingProfileId == client.ProfileId;
    }

    internal static FormDialog CreateDialog(Window owner, MainViewModel model, Func<string, CancellationToken, Task<string>> downloadTemplate = null)
    {
        var dialog = new FormDialog(owner, "设置", "", "")
        {
            Width = 780,
            MaxHeight = 780,
        };
        var editor = new RoutingRulesEditor(owner, model, false, false, downloadTemplate, RoutingEditorSection.All);
        dialog.AddContent(editor);
        dialog.OnSubmit = _ => editor.ApplyAsync();
        // Disposing on Closed ties the editor's lifetime to the dialog.
        dialog.Closed += (_, _) => editor.Dispose();
        return dialog;
    }
}

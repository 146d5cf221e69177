/*
 * Handles main window actions for plan details, profile deletion, wallet deposits and node cards,
 * and saves inline settings and builds the embedded routing, transforms and rewrite editors. Most
 * handlers check model state such as authentication, home control and connection phase, then send
 * ClientAction requests through model.RunAsync. Node editing takes a snapshot of several state
 * fields and checks it again after each await, so a changed account, profile or revision stops the
 * action. Inline saves use pending flags and restart a 650 ms timer to retry. Routing editors are
 * rebuilt only when the account, profile or revision differs from the cached scope.
 */
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using WinForms = System.Windows.Forms;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Unauthenticated users are sent to page 5. Otherwise the plan is read from the Tag of the
    /// clicked element.
    /// </summary>
    private async void OpenSelectedNode(object sender, RoutedEventArgs e)
    {
        if (!model.State.IsAuthenticated)
        {
            model.SelectedPage = 5;
            return;
        }
        if (sender is FrameworkElement element && element.Tag is PlanItem plan) await PurchasePlanDetails(plan);
    }
    private async void DeleteSelectedProfile(object sender, RoutedEventArgs e)
    {
        if (CanUseHomeControl() && SelectedProfile() is { } profile && !profile.IsManaged)
        {
            var identity = model.State.AutomationAccountIdentity;
            if (!ProfileEditorWindow.Editable(model, profile.Id)) { model.ShowError(L.T(Strings.OnlyLocalConfigurationsCanBeDeleted)); return; }
            if (!Confirm(L.T(Strings.DeleteConfiguration), L.F(Strings.DeleteConfigurationConfirm, profile.Name))) return;
            if (CanUseHomeControl() && identity == model.State.AutomationAccountIdentity && model.State.Profiles.Any(p => p.Id == profile.Id)) await model.RunAsync(new(ClientAction.DeleteProfile) { Id = profile.Id, ExpectedAccountIdentity = identity, ExpectedProfileRevision = profile.Revision });
        }
    }
    private async void AddLocalBalance(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !CanUseHomeControl()) return;
        // The amount box is cleared only when SubmitAsync returns true. Only
        // InvalidOperationException is turned into an error message.
        try { if (await DepositWindow.SubmitAsync(this, model, WalletDepositAmount.Text)) WalletDepositAmount.Clear(); }
        catch (InvalidOperationException error) { model.ShowError(error.Message); }
    }
    private async void EditProfileChains(object sender, RoutedEventArgs e) { await ProfileEditors.OpenChainsAsync(this, model); }
    private async void EditActiveNode(object sender, RoutedEventArgs e) { await ProfileEditors.OpenNodesAsync(this, model); }
    /// <summary>
    /// Editing and deleting share this path, chosen by the deleting flag. Nested group rows and
    /// rows the model marks as not editable are ignored.
    /// </summary>
    private async Task EditNodeCardAsync(object sender, bool deleting)
    {
        if (!CurrentNodeCard(sender, out var node) || node.IsNestedGroup || !model.CanEditNodeRow(node)) return;
        // Editing a chained node opens the chains editor instead. Deleting a chained node does
        // nothing.
        if (node.IsChained) { if (!deleting) await ProfileEditors.OpenChainsAsync(this, model); return; }
        // Managed state returns without a message. Local state that is not disconnected shows the
        // edit-only-local error.
        if (model.State.IsManaged || model.State.Phase != ConnectionPhase.Disconnected) { if (!model.State.IsManaged) model.ShowError(L.T(Strings.OnlyLocalConfigurationsCanBeEdited)); return; }
        // These values form the snapshot that Current compares against. Any difference, such as a
        // new inventory revision or a switch to guest, makes later steps stop.
        var profile = model.State.ProfileId;
        var email = model.State.Email;
        var account = model.State.AutomationAccountIdentity;
        var inventory = model.State.NodeInventoryRevision;
        var sourceRevision = model.State.Profiles.FirstOrDefault(item => item.Id == profile)?.Revision;
        var authenticated = model.State.IsAuthenticated;
        var guest = model.State.IsGuest;
        bool Current() => model.State.ProfileId==profile&&model.State.Email==email&&model.State.AutomationAccountIdentity==account&&model.State.NodeInventoryRevision==inventory&&model.State.Profiles.FirstOrDefault(item=>item.Id==profile)?.Revision==sourceRevision&&model.State.IsAuthenticated==authenticated&&model.State.IsGuest==guest;
        // An empty profile id, a failed load, a changed snapshot, unready cards or a different
        // editing profile all end the method here.
        if (profile.Length==0||!await model.RunAsync(new(ClientAction.LoadEditableNodes){Id=profile})||!Current()||!NodeCardsReady()||model.State.EditingProfileId!=profile) return;
        // The card's Name is matched against the Id of each editable node.
        var editableNode=model.State.EditableNodes.FirstOrDefault(item=>item.Id==node.Name);
        if (editableNode == null) { model.ShowError(L.T(Strings.NodeToDeleteNotFound)); return; }
        // The revision is read after the load and sent as ExpectedProfileRevision, so the delete
        // or save targets the loaded configuration.
        var revision = model.State.ConfigurationRevision;
        if (deleting)
        {
            if (ProfileEditors.ConfirmNodeDeletion(this, editableNode.Name) && Current() && model.State.Phase == ConnectionPhase.Disconnected)
                await model.RunAsync(new(ClientAction.DeleteNode) { Id = profile, Text = editableNode.Name, ExpectedProfileRevision = revision });
            return;
        }
        // The save callback checks Current and the Disconnected phase again when submitted, and
        // yields false without calling RunAsync if either check fails.
        var dialog=NodeEditorWindow.CreateDialog(this,editableNode.Content,async value=>Current()&&model.State.Phase==ConnectionPhase.Disconnected&&await model.RunAsync(new(ClientAction.SaveNode){Id=profile,Text=editableNode.Name,SecondaryText=value,ExpectedProfileRevision=revision}),Current,model,false);
        var submit=dialog.OnSubmit;dialog.OnSubmit=async item=>await submit(item);
        // The dialog opens only if the state is still unchanged after the setup above.
        if(Current()&&NodeCardsReady())dialog.ShowDialog();
    }
    private async Task SaveInlineSettings()
    {
        settingsSaveTimer.Stop();
        // If only text changes are pending, the timer is restarted so they are retried later. If
        // the window is closed, a save is already running or no inbound or geo change is pending,
        // nothing is saved.
        if (windowClosed || savingInlineSettings || (!inboundSavePending && !geoSavePending)) { if (!windowClosed && textSavePending) { settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(650); settingsSaveTimer.Start(); } return; }
        // While the model is busy, the save is put off for 650 ms instead of running concurrently.
        if (model.IsBusy) { settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(650); settingsSaveTimer.Start(); return; }
        savingInlineSettings = true;
        try
        {
            bool saveInbound = inboundSavePending;
            bool saveGeo = geoSavePending;
            // The flags are cleared before the awaits. Changes made during the save set them
            // again, and the finally block then schedules another pass.
            inboundSavePending = false;
            geoSavePending = false;
            if (saveInbound && model.CanSaveInboundSettings) await model.SaveInboundSettingsAsync();
            if (saveGeo && model.CanSaveGeoSources) await model.EditGeoSourcesAsync(false);
        }
        finally { savingInlineSettings = false; if (textSavePending || inboundSavePending || geoSavePending) { settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(650); settingsSaveTimer.Start(); } }
    }
    private async Task EnsureRoutingEditorAsync()
    {
        // Only acts while the settings page is shown on its routing, transforms or rewrite section
        // (3, 5, 7), and never reenters while an editor load is in progress.
        if (!initialized || windowClosed || model.SelectedPage != 7 || SettingsSections.SelectedIndex is not (3 or 5 or 7) || loadingRoutingEditor || model.IsBusy) return;
        if (SettingsSections.SelectedIndex == 7)
        {
            // The rewrite editor is rebuilt when it is missing or the account identity changed.
            // The old one is disposed first.
            if (rewriteSettingsEditor == null || rewriteEditorAccount != model.State.AutomationAccountIdentity)
            {
                rewriteSettingsEditor?.Dispose();
                rewriteEditorAccount = model.State.AutomationAccountIdentity;
                RewriteSettingsHost.Content = rewriteSettingsEditor = RewriteWindow.CreateEditor(this, model, true);
            }
            return;
        }
        var requestedAccount = model.State.AutomationAccountIdentity;
        var requestedProfile = model.State.ProfileId;
        // A missing profile yields an empty revision, so scope comparisons still work when no
        // profile matches.
        var requestedRevision = model.State.Profiles.FirstOrDefault(p => p.Id == model.State.ProfileId)?.Revision ?? string.Empty;
        // Both editors are reused only if both exist and the account, profile and revision match
        // the cached scope.
        if (routingRulesEditor != null && configurationTransformsEditor != null && routingEditorScope.HasValue && routingEditorScope.Value.Account == requestedAccount && routingEditorScope.Value.Profile == requestedProfile && routingEditorScope.Value.Revision == requestedRevision) return;
        loadingRoutingEditor = true;
        try
        {
            // Old editors are disposed and the hosts cleared before the load, so stale editors are
            // never shown for another scope.
            routingRulesEditor?.Dispose();
            routingRulesEditor = null;
            RoutingRulesHost.Content = null;
            configurationTransformsEditor?.Dispose();
            configurationTransformsEditor = null;
            ConfigurationTransformsHost.Content = null;
            // An empty profile skips the chain load. A failed load returns with the editors null,
            // so the next call tries again.
            if (requestedProfile.Length>0&&!await model.RunAsync(new(ClientAction.LoadProfileChains){Id=requestedProfile})) return;
            // If the account, profile or revision changed during the await, the editors stay null
            // and the scope is not updated.
            if (!windowClosed && requestedAccount == model.State.AutomationAccountIdentity && requestedProfile == model.State.ProfileId && requestedRevision == (model.State.Profiles.FirstOrDefault(p => p.Id == model.State.ProfileId)?.Revision ?? string.Empty))
            {
                routingEditorScope=(requestedAccount,requestedProfile,requestedRevision);
                RoutingRulesHost.Content=routingRulesEditor=RoutingRulesWindow.CreateEditor(this,model,true,RoutingEditorSection.Rules);
                ConfigurationTransformsHost.Content=configurationTransformsEditor=RoutingRulesWindow.CreateEditor(this,model,true,RoutingEditorSection.Transforms);
            }
        }
        finally
        {
            // Cleared in finally, so an early return or exception cannot block later loads.
            loadingRoutingEditor = false;
        }
    }
}

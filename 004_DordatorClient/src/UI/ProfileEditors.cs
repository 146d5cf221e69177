/*
 * Opens the node editor to add a node to the selected, editable, non-managed profile. After
 * loading editable nodes, it checks that the profile, account identity, managed flag and the
 * profile's listed revision are unchanged. The same Unchanged check gates Save, which posts
 * SaveNode with no node name, the configuration revision read before the dialog opens, and the
 * captured identity.
 */
namespace Dordator.Client.UI;
using Localization;
using System.Linq;
using System.Windows;
using System.Text.Json;
using Dordator.Client.ViewModels;

internal static partial class ProfileEditors
{
    public static async Task OpenAddNodeAsync(Window owner,MainViewModel model)
    {
        if(!Ready(owner,model)||model.State.IsManaged||!ProfileEditorWindow.Editable(model, model.State.ProfileId))return;
        var profile = model.State.ProfileId;var identity=model.State.AutomationAccountIdentity;
        // This is null when the profile is absent from Profiles; Unchanged then holds only while
        // it stays absent.
        var sourceRevision=model.State.Profiles.FirstOrDefault(x=>x.Id==profile)?.Revision;
        if(!await model.RunAsync(new ClientRequest(ClientAction.LoadEditableNodes){Id=profile}))return;
        bool Unchanged()=>Current(owner,model,profile)&&model.State.AutomationAccountIdentity==identity&&!model.State.IsManaged
            &&model.State.Profiles.FirstOrDefault(x=>x.Id==profile)?.Revision==sourceRevision;
        if(!Unchanged()||model.State.EditingProfileId!=profile)return;
        var revision=model.State.ConfigurationRevision;
        async Task<bool> Save(string json)=>Unchanged()&&Disconnected(model)&&
            await model.RunAsync(new ClientRequest(ClientAction.SaveNode){Id=profile,SecondaryText=json,ExpectedProfileRevision=revision,ExpectedAccountIdentity=identity});
        var dialog=NodeEditorWindow.CreateDialog(owner,null,Save,Unchanged,model,false);dialog.OnSubmit=WrapError(dialog.OnSubmit,model);dialog.ShowDialog();
    }
}

/*
 * Lists and edits the nodes of the selected profile, which must not be managed. OpenNodesAsync
 * loads editable nodes and shows the list only if the same profile is still selected and being
 * edited. The list dialog adds, edits, deletes and refreshes nodes. Each action checks a current
 * closure that also rejects managed profiles and an email change, and Protect disables everything
 * once it fails. Editing goes through NodeEditorWindow with a save callback that posts SaveNode
 * with the revision read when the editor opened.
 */
namespace Dordator.Client.UI;
using Localization;
using System.Linq;
using System.Windows;
using Dordator.Client.ViewModels;

internal static partial class ProfileEditors
{
	public static async Task OpenNodesAsync(Window owner,MainViewModel model)
	{
		if(!Ready(owner,model)||model.State.IsManaged)
		{
			// Ready is evaluated again so the managed-profile message appears only when the window
			// and model were otherwise ready. A missing profile is already reported by Ready
			// itself.
			if(Ready(owner,model)&&model.State.IsManaged)model.ShowError(L.T(LanguageKeys.NodesRemoteUnsupported));
			return;
		}
		var profile=model.State.ProfileId;
		if(!await model.RunAsync(new ClientRequest(ClientAction.LoadEditableNodes){Id=profile}))
		{
			return;
		}
		if(!Current(owner,model,profile)||model.State.EditingProfileId!=profile)
		{
			return;
		}
		CreateNodesDialog(owner,model).ShowDialog();
	}
	internal static FormDialog CreateNodesDialog(Window owner,MainViewModel model)
	{
		var profile=model.State.ProfileId;
		var email=model.State.Email;
		var dialog=new FormDialog(owner,LanguageKeys.SettingsProfileNodes,LanguageKeys.SettingsNodesHint,LanguageKeys.Close).AddChoice(LanguageKeys.NodeChoice,LanguageKeys.PleaseSelect,NodeChoices(model.State.EditableNodes));
		dialog.AddButton(LanguageKeys.Add,form=>OpenNodeEditor(form,null),LanguageKeys.ActionAdd);
		dialog.AddButton(LanguageKeys.WorkbenchEditConfiguration,form=>
		{var item=model.State.EditableNodes.FirstOrDefault(x=>x.Id==form.Value(LanguageKeys.NodeChoice));if(item==null){form.SetError(L.T(LanguageKeys.SettingsPleaseSelectNode));return Task.CompletedTask;}
			return OpenNodeEditor(form,item);
		},LanguageKeys.ActionEdit);
		dialog.AddButton(LanguageKeys.Delete,async form=>
		{
			if(!current()||!Disconnected(model))
			{form.SetError(model.Error??L.T(LanguageKeys.ProfileOperationFailed));return;}
			var item=model.State.EditableNodes.FirstOrDefault(x=>x.Id==form.Value(LanguageKeys.NodeChoice));
			if(item==null){form.SetError(L.T(LanguageKeys.SettingsPleaseSelectNode));return;}
			// The revision is taken before the confirmation prompt, so the delete expects the
			// revision the user saw when choosing the node.
			var revision=model.State.ConfigurationRevision;
			if(!ConfirmNodeDeletion(form,item.Name)||!current())return;
			// The node is identified by Name here, while the choice list is keyed by Id.
			if(!await model.RunAsync(new ClientRequest(ClientAction.DeleteNode)
				{Id=profile,Text=item.Name,ExpectedProfileRevision=revision}))
			{form.SetError(model.Error??L.T(LanguageKeys.NodeDeleteFailed));return;}
			if(current()){form.SetChoices(LanguageKeys.NodeChoice,NodeChoices(model.State.EditableNodes));form.SetStatus(L.T(LanguageKeys.ProfileUpdateSucceeded));}
		},LanguageKeys.ActionDelete);
		dialog.AddButton(LanguageKeys.NodesRefresh,async form=>
		{
			if(!current())return;
			if(!await model.RunAsync(new ClientRequest(ClientAction.LoadEditableNodes){Id=profile})){form.SetError(model.Error??L.T(LanguageKeys.NodesLoadFailed));return;}
			if(!current()||!form.IsVisible)return;
			form.SetChoices(LanguageKeys.NodeChoice,NodeChoices(model.State.EditableNodes));
			// An empty node list after a successful load gets its own status rather than the
			// refreshed message.
			form.SetStatus(model.State.EditableNodes.Count==0?L.T(LanguageKeys.NodesEmpty):L.T(LanguageKeys.NodesRefreshed));
		},LanguageKeys.ActionRefresh);
		Protect(dialog,model,current,
			[LanguageKeys.ActionAdd,LanguageKeys.ActionEdit,LanguageKeys.ActionDelete,LanguageKeys.ActionRefresh],LanguageKeys.NodeChoice);
		bool current()=>Current(owner,model,profile)&&!model.State.IsManaged&&model.State.Email==email;
		Task OpenNodeEditor(FormDialog form,EditableNodeItem? node)
		{
			if(!current()||!form.IsVisible)return Task.CompletedTask;
			var revision=model.State.ConfigurationRevision;
			var nodeDialog=NodeEditorWindow.CreateDialog(owner,node?.Content,
				async json=>current()&&Disconnected(model)
				&&await model.RunAsync(new ClientRequest(ClientAction.SaveNode)
				{Id=profile,Text=node?.Name,SecondaryText=json,ExpectedProfileRevision=revision}),
				current,model,false);
			// WrapError shows model.Error on the editor when a save fails. After the modal closes,
			// the list is rebuilt if the dialog is still current.
			nodeDialog.OnSubmit=WrapError(nodeDialog.OnSubmit,model);nodeDialog.ShowDialog();if(current())form.SetChoices(LanguageKeys.NodeChoice,NodeChoices(model.State.EditableNodes));
			return Task.CompletedTask;
		}
		return dialog;
	}
	internal static bool ConfirmNodeDeletion(Window owner,string name)
	{
		// Cancel is the default, and any answer other than OK counts as refusal.
		return AppDialog.Show(owner,L.F(LanguageKeys.SettingsConfirmDeleteNode,name),L.T(LanguageKeys.SettingsDeleteTitle),
			MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel,null)==MessageBoxResult.OK;
	}
}

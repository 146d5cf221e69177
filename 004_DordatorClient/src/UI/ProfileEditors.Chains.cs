/*
 * Opens and runs the list of chains for the selected profile. OpenChainsAsync loads the chains for
 * the captured profile and account identity. It shows the window only if the profile, identity and
 * editing target are unchanged after the load. CreateChainsDialog lists chains and offers add,
 * edit, delete and refresh. Each action first checks a current closure that pins owner state,
 * profile, email and sign-in state, and Protect disables the actions once it fails. Add and edit
 * open the modal chain editor with the same closure and then reload the choices.
 */
namespace Dordator.Client.UI;
using Localization;
using System.Linq;
using System.Windows;
using System.Text.Json;
using Dordator.Client.ViewModels;

internal static partial class ProfileEditors
{
	public static async Task OpenChainsAsync(Window owner,MainViewModel model)
	{
		if(!Ready(owner,model))return;
		var profile=model.State.ProfileId;var identity=model.State.AutomationAccountIdentity;
		if(!await model.RunAsync(new ClientRequest(ClientAction.LoadProfileChains){Id=profile,ExpectedAccountIdentity=identity}))return;
		// The load is awaited, so the selection or account may have changed meanwhile; opening
		// then would edit a different profile.
		if(!Current(owner,model,profile)||model.State.AutomationAccountIdentity!=identity||model.State.EditingProfileId!=profile)return;
		NodeChainWindow.Create(owner,model).ShowDialog();
	}
	internal static FormDialog CreateChainsDialog(Window owner,MainViewModel model)
	{
		var profile=model.State.ProfileId;
		var email=model.State.Email;
		var authenticated=model.State.IsAuthenticated;
		var dialog=new FormDialog(owner,LanguageKeys.ProfileChainsTitle,model.State.IsManaged?LanguageKeys.ChainsRemoteEditable:LanguageKeys.ChainsRemoteHint,LanguageKeys.Close).AddChoice(LanguageKeys.ProfileChainsChoice,LanguageKeys.ProfileChainsChoiceHint,ChainChoices(model.State.ProfileChains));
		dialog.AddButton(LanguageKeys.ProfileChainsAdd,form=>OpenChainEditor(form,null),LanguageKeys.ActionAdd);
		dialog.AddButton(LanguageKeys.ProfileModalEdit,form=>
		{var chain=model.State.ProfileChains.FirstOrDefault(x=>x.EntryName==form.Value(LanguageKeys.ProfileChainsChoice));
			if(chain==null){form.SetError(L.T(LanguageKeys.ProfileChainEntryRequired));return Task.CompletedTask;}
			return OpenChainEditor(form,chain);
		},LanguageKeys.ActionEdit);
		dialog.AddButton(LanguageKeys.ProfileChainsDelete,async form=>
		{
			if(!current()||!Disconnected(model)){form.SetError(model.Error??L.T(LanguageKeys.ProfileOperationFailed));return;}
			var entry=form.Value(LanguageKeys.ProfileChainsChoice);
			if(!model.State.ProfileChains.Any(x=>x.EntryName==entry))
			{form.SetError(L.T(LanguageKeys.ProfileChainEntryRequired));return;}
			// The revision is read before the confirmation prompt, so the save expects the
			// revision seen before the user confirmed.
			var revision=model.State.ConfigurationRevision;
			// Deletion saves the whole remaining list: for example, [A,B,C] minus B is saved as
			// [A,C].
			var chains=model.State.ProfileChains.Where(x=>x.EntryName!=entry).ToArray();
			// Cancel is the default answer, and current is checked again because state can change
			// while the modal prompt is open.
			if(AppDialog.Show(form,L.F(LanguageKeys.ProfileChainsDeleteConfirm,entry),
				L.T(LanguageKeys.ProfileChainsDeleteTitle),MessageBoxButton.OKCancel,MessageBoxImage.Question,MessageBoxResult.Cancel,null)
				!=MessageBoxResult.OK||!current())return;
			if(!await model.RunAsync(new ClientRequest(ClientAction.SaveProfileChains)
				{Id=profile,Text=JsonSerializer.Serialize(chains),
				ExpectedProfileRevision=revision}))
			{form.SetError(model.Error??L.T(LanguageKeys.ProfileChainDeleteFailed));return;}
			if(current()){
			form.SetChoices(LanguageKeys.ProfileChainsChoice,ChainChoices(model.State.ProfileChains));
			form.SetStatus(L.T(LanguageKeys.ProfileChainDeleted));}
		},LanguageKeys.ActionDelete);
		dialog.AddButton(LanguageKeys.Refresh,async form=>
		{if(!current())return;
			if(!await model.RunAsync(new ClientRequest(ClientAction.LoadProfileChains){Id=profile})){form.SetError(model.Error??L.T(LanguageKeys.ProfilesFailed));return;}
			if(!current()||!form.IsVisible) return;
			form.SetChoices(LanguageKeys.ProfileChainsChoice,ChainChoices(model.State.ProfileChains));
			form.SetStatus(L.T(LanguageKeys.ProfileChainsRefreshed));
		},LanguageKeys.ActionRefresh);
		Protect(dialog,model,current,
			[LanguageKeys.ActionAdd,LanguageKeys.ActionEdit,LanguageKeys.ActionDelete,LanguageKeys.ActionRefresh],LanguageKeys.ProfileChainsChoice);
		// The captured email and sign-in state make a sign-out or account switch expire the
		// dialog, not only a profile change.
		bool current()=>Current(owner,model,profile)&&model.State.Email==email&&model.State.IsAuthenticated==authenticated;
		Task OpenChainEditor(FormDialog form,ProfileChainItem? chain)
		{if(!current()||!form.IsVisible)return Task.CompletedTask;
			// ShowDialog blocks until the editor closes, so the list is rebuilt afterwards from
			// whatever chains the model then holds.
			CreateChainEditor(owner,model,chain,current).ShowDialog();
			if(current()) form.SetChoices(LanguageKeys.ProfileChainsChoice,ChainChoices(model.State.ProfileChains));
			return Task.CompletedTask;
		}
		return dialog;
	}
}

/*
 * Builds a modal form for adding or editing one entry-to-exit chain of the selected profile. The
 * profile id, configuration revision and chain list are captured when the form is built. The exit
 * node is picked in a nested node editor, and its JSON stays in a local until submit. Submit
 * rebuilds the whole chain list with this chain replaced or appended and saves it with the
 * captured revision. A model PropertyChanged handler disables the form once the caller's current
 * check fails, and it is removed when the form closes.
 */
namespace Dordator.Client.UI;
using Localization;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.ComponentModel;
using Dordator.Client.ViewModels;

internal static partial class ProfileEditors
{
	internal static FormDialog CreateChainEditor(Window owner,MainViewModel model,ProfileChainItem? item,
		Func<bool> current)
	{
		string profile=model.State.ProfileId;var revision=model.State.ConfigurationRevision;
		var originalChains=model.State.ProfileChains.ToArray();var exitJson=item?.ExitNodeJson;
		// The edited chain's own entry is added so it stays selectable even when ChainEntryNames
		// no longer lists it; Distinct drops the copy when it does.
		var entries=model.State.ChainEntryNames.Concat(item==null?[]:[item.EntryName]).Distinct().Select(x=>new KeyValuePair<string,string>(x,x));
		var form=new FormDialog(owner,LanguageKeys.ProfileChainTitle,LanguageKeys.ProfileChainHint,LanguageKeys.ProfileModalCancel)
			.AddChoice(LanguageKeys.ProfileChainEntry,LanguageKeys.ProfileChainEntryHint,entries)
			.AddToggle(LanguageKeys.Enabled,LanguageKeys.ProfileChainEnabledHint,item?.IsEnabled??true)
			.AddText(LanguageKeys.ProfileChainExit,LanguageKeys.ProfileChainExitHint,
				item?.ExitName??L.T(LanguageKeys.ProfileChainNoExit),false,true,130)
			.AddText(LanguageKeys.ProfileChainStatus,LanguageKeys.ProfileChainStatusHint,
				item?.Status??L.T(LanguageKeys.ProfileChainNotConfigured),false,true,130);
		if(item!=null)form.SetChoice(LanguageKeys.ProfileChainEntry,item.EntryName);
		form.AddButton(LanguageKeys.WorkbenchPromptExitSelect,async form=>
		{
			if(!current()||!form.IsVisible)return;
			var editor=NodeEditorWindow.CreateDialog(owner,exitJson,
				json=>{
					// The modal editor can outlive the state it was opened for, so its result is
					// refused once current fails. An accepted result only fills exitJson and the
					// read-only name and status fields from the node's name; nothing is saved yet.
					if(!current())return Task.FromResult(false);exitJson=json;
					form.SetValue(LanguageKeys.ProfileChainExit,NodeEditorWindow.Parse(json)[LanguageKeys.NodeName].ToString());
					form.SetValue(LanguageKeys.ProfileChainStatus,L.T(LanguageKeys.ProfileChainSelected));return Task.FromResult(true);
				},current,model,exit:true);
			editor.ShowDialog();
		},LanguageKeys.ProfileChainExit);
		form.OnSubmit=async ui=>
		{
			if(!owner.IsVisible||!owner.IsEnabled||!ui.IsVisible||!current())
			{ui.SetError(L.T(LanguageKeys.ProfileChainEditorExpired));return false;}
			if(!Disconnected(model)){ui.SetError(model.Error??L.T(LanguageKeys.ProfileChainDisconnectFirst));return false;}
			var entry=ui.Value(LanguageKeys.ProfileChainEntry);
			if(entry.Length==0||exitJson==null){ui.SetError(L.T(LanguageKeys.ProfileChainRequired));return false;}
			// Only another chain's entry counts as a duplicate: editing A and keeping A passes,
			// but picking B while B exists fails.
			if(originalChains.Any(x=>x.EntryName==entry&&x.EntryName!=item?.EntryName))
			{ui.SetError(L.T(LanguageKeys.ProfileChainEntryDuplicate));return false;}
			var exit=NodeEditorWindow.Parse(exitJson);NodeEditorWindow.Validate(exit);
			var chain=new ProfileChainItem(entry,exit[LanguageKeys.NodeName].ToString(),ui.Checked(LanguageKeys.Enabled),exitJson);
			// Example: with chains [A,B], editing A with entry C yields [B,C]. For a new chain
			// item is null, so every existing chain is kept and the new one is appended.
			var chains=originalChains.Where(x=>x.EntryName!=item?.EntryName).Append(chain).ToArray();
			var saved=await model.RunAsync(new ClientRequest(ClientAction.SaveProfileChains)
				{Id=profile,Text=JsonSerializer.Serialize(chains),ExpectedProfileRevision=revision});
			// If either window closed during the await, false is returned whatever the save result
			// was.
			if(!owner.IsVisible||!owner.IsEnabled||!ui.IsVisible)return false;
			if(!saved)ui.SetError(model.Error??L.T(LanguageKeys.ProfileUpdateFailed));return saved;
		};
		var clear=new PropertyChangedEventHandler((_,_)=>{if(current())return;exitJson=null;
			form.SetChoices(LanguageKeys.ProfileChainEntry, []);form.SetValue(LanguageKeys.ProfileChainExit,LanguageKeys.EmptyValue);
			form.SetValue(LanguageKeys.ProfileChainStatus,LanguageKeys.EmptyValue);form.SetSubmitEnabled(false);
			form.SetButton(LanguageKeys.ProfileChainExit,LanguageKeys.WorkbenchPromptExitSelect,false);form.SetError(L.T(LanguageKeys.ProfileChainExpired));});
		model.PropertyChanged+=clear;form.Closed+=(_,_)=>model.PropertyChanged-=clear;return form;
	}
}

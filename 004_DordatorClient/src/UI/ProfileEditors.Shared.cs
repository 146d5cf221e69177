/*
 * Helpers shared by the profile editors: readiness and staleness checks, a disconnection check,
 * choice list builders, error wrapping for submit callbacks, and Protect, which locks a list
 * dialog once it expires.
 */
namespace Dordator.Client.UI;
using System.Linq;
using System.Windows;
using Localization;
using System.Collections.Generic;
using System.ComponentModel;
using Dordator.Client.ViewModels;
using WorkerPhase = Dordator.Client.UI.ConnectionPhase;

internal static partial class ProfileEditors
{
    /// <summary>
    /// A failed submit on a visible form gets model.Error shown. Success, or a failure with no
    /// error message, leaves the form unchanged.
    /// </summary>
    static Func<FormDialog,Task<bool>> WrapError(Func<FormDialog,Task<bool>> submit,MainViewModel model)=>async form=>
    { var ok=await submit(form);if(!ok&&model.Error is {} error&&form.IsVisible)form.SetError(error);return ok; };
    static IEnumerable<KeyValuePair<string,string>> NodeChoices(IEnumerable<EditableNodeItem>items)=>
    items.Select(x=>new KeyValuePair<string,string>(x.Id,x.Name+LanguageKeys.PunctuationColonSpace+x.Protocol));
    static IEnumerable<KeyValuePair<string,string>> ChainChoices(IEnumerable<ProfileChainItem>items)=>items.Select(x=>new KeyValuePair<string,string>(x.EntryName,
        x.EntryName+LanguageKeys.ProfileChainArrow+x.ExitName+LanguageKeys.PunctuationColonSpace+(x.Status.Length>0?x.Status:x.IsEnabled?L.T(LanguageKeys.Queued):L.T(LanguageKeys.Stopped))));
	static bool Ready(Window owner,MainViewModel model)
	{
		// Refuses silently while the owner is disabled or hidden or the model is busy; only a
		// missing profile produces a message.
		if(!owner.IsEnabled||!owner.IsVisible||model.IsBusy)return false;
		if(model.State.ProfileId.Length>0)return true;
		model.ShowError(L.T(LanguageKeys.SettingsPleaseSelectProfile));return false;
	}
	static bool Current(Window owner,MainViewModel model,string profile)=>owner.IsEnabled&&owner.IsVisible&&model.State.ProfileId==profile;
	/// <summary>
	/// Only the Idle phase counts as disconnected; any other phase shows an error and returns
	/// false.
	/// </summary>
	static bool Disconnected(MainViewModel model){if(model.State.Phase==WorkerPhase.Idle)return true;
		model.ShowError(L.T(LanguageKeys.SettingsDisconnectFirst));return false;}
	static void Protect(FormDialog form,MainViewModel model,Func<bool>current,string[]actions,string choice)
	{
		var changed=new PropertyChangedEventHandler((_,_)=>
		{
			if(current())return;
			form.SetChoices(choice,[]);
			foreach(var action in actions)
				form.SetButton(action,action==LanguageKeys.ActionAdd?LanguageKeys.AddUnavailable:
					action==LanguageKeys.ActionEdit?LanguageKeys.EditUnavailable:
					action==LanguageKeys.ActionDelete?LanguageKeys.DeleteUnavailable:LanguageKeys.WorkbenchReadOnly,false);
			form.SetError(L.T(LanguageKeys.ProfileModalExpired));
		});
		// Unsubscribing on close stops the model from driving a closed dialog.
		model.PropertyChanged+=changed;form.Closed+=(_,_)=>model.PropertyChanged-=changed;
	}
}

/*
 * Shows a modal form for the DNS settings of the current profile, prefilled from the model's
 * settings, and applies the edits through the model. Open shows it only when the owner window is
 * enabled and visible and the model is not busy. CreateDialog records the profile id when the form
 * is built. The submit handler and a PropertyChanged subscription both compare against that id, so
 * the form stops accepting input once the profile changes. The subscription is removed when the
 * form closes.
 */
using System.ComponentModel;
using System.Windows;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal static class DnsWindow
{
    public static void Open(Window owner, MainViewModel model)
    {
        if (owner.IsEnabled &&
            owner.IsVisible &&
            !model.IsBusy)
        {
            CreateDialog(owner, model).ShowDialog();
        }
    }

    internal static FormDialog CreateDialog(Window owner, MainViewModel model)
    {
        string profile = model.State.ProfileId;
        var form = new FormDialog(owner, L.T(L.Key.ActionDns), L.T(L.Key.ActionDns),
                L.T(L.Key.ActionModeHint))
            .AddToggle(L.Key.Enabled, L.T(L.Key.ActionDns),
                model.State.Settings.DnsEnabled)
            .AddChoice(L.Key.Mode, L.T(L.Key.ActionMode),
                new KeyValuePair<string, string>(L.Key.ModeAsSet, L.T(L.Key.ModeAsSet)),
                new KeyValuePair<string, string>(L.Key.ModeManual, L.T(L.Key.ModeManual)))
            .AddText(L.Key.DnsList, L.T(L.Key.ActionNameservers),
                model.State.Settings.DnsNameservers, multiline: true, width: 85)
            .AddText(L.Key.ManualDns, L.T(L.Key.ActionManual),
                model.State.Settings.Dns, multiline: true, width: 160);
        // AddChoice gets no starting value here, so the saved mode is selected after the form is
        // built.
        form.SetChoice(L.Key.Mode, model.State.Settings.DnsMode);
        form.OnSubmit = async dialog =>
        {
            // Refuses to submit if the owner or dialog has gone away, or if the active profile is
            // no longer the one the form was filled from.
            if (!owner.IsEnabled || !owner.IsVisible || !dialog.IsVisible ||
                model.State.ProfileId != profile)
            {
                dialog.SetError(L.T(L.Key.ModelProfileChanged));
                return false;
            }
            // The with expression copies the current settings and replaces only the four DNS
            // fields, so all other settings keep their values.
            bool applied = await model.RunAsync(new(ClientAction.ApplySettings) {
                Settings = model.State.Settings with {
                    DnsEnabled = dialog.Checked(L.Key.Enabled),
                    DnsMode = dialog.Value(L.Key.Mode),
                    DnsNameservers = dialog.Value(L.Key.DnsList),
                    Dns = dialog.Value(L.Key.ManualDns)
                }
            });
            // Checked again after the await because the windows may have closed while the action
            // ran, in which case no error is shown.
            if (!owner.IsEnabled || !owner.IsVisible || !dialog.IsVisible)
                return false;
            // When the model reports no error text, a generic apply-failed message is shown
            // instead.
            if (!applied)
                dialog.SetError(model.Error ?? L.T(L.Key.ModelApplyFailed));
            return applied;
        };
        PropertyChangedEventHandler changed = (_, _) =>
        {
            if (model.State.ProfileId == profile) return;
            form.SetSubmitEnabled(false);
            form.SetError(L.T(L.Key.ModelProfileChanged));
        };
        model.PropertyChanged += changed;
        // Removing the handler on close stops later model changes from reaching a closed form.
        form.Closed += (_, _) => model.PropertyChanged -= changed;
        return form;
    }
}

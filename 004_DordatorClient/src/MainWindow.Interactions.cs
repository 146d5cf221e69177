/*
 * Holds small per-dialog objects for the main window that record who a dialog was opened for
 * (email, account identity, profile and revisions) and supply the handlers and submit callbacks
 * those dialogs call. Each submit path checks the recorded target and the window's visibility
 * before an await and again after it, so a result that arrives after sign-out, an account switch
 * or a close is dropped rather than shown. Objects that subscribe to the model's PropertyChanged
 * remove the stored delegate in their Closed handler, so that field must hold the same instance
 * that was added. The window's settings toggles and account tabs are also routed here.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Dordator.Client;

public partial class MainWindow
{
    private sealed partial class PasswordChangeInteraction
    {
        /// <summary>
        /// Returns true only when the model reports success; a false result keeps the form open for
        /// another try.
        /// </summary>
        public async Task<bool> ChangePasswordAsync(UI.FormDialog form)
        {
            // This first check keeps a form opened for an earlier session, or a hidden or disabled
            // window, from sending anything.
            if (!targetMatches() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible)
            {
                return false;
            }
            // String != is an ordinal comparison, so a confirmation that differs by a single
            // character or by case fails locally and no request is sent.
            if (form.Value(Localization.L.Key.CurrentPassword).Length == 0
                || form.Value(Localization.L.Key.NewPassword).Length == 0
                || form.Value(Localization.L.Key.NewPassword) != form.Value(Localization.L.Key.ConfirmPassword))
            {
                form.SetError(Localization.L.T(Localization.L.Key.PasswordInvalid));
                return false;
            }
            // The captured identity goes with the request as the expected account, together with
            // the current and new passwords.
            if (await owner.model.RunAsync(new UI.ClientRequest(UI.ClientAction.ChangePassword)
            {
                Secret = form.Value(Localization.L.Key.CurrentPassword),
                SecondaryText = form.Value(Localization.L.Key.NewPassword),
                ExpectedAccountIdentity = identity
            }))
            {
                return true;
            }
            // This check runs again after the await because the session or the dialog may have
            // changed while the request was running, and the error must not be written into a
            // stale form.
            if (!targetMatches() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible)
            {
                return false;
            }
            // The model's own error text wins; the generic failure message is used only when Error
            // is null.
            form.SetError(owner.model.Error ?? Localization.L.T(Localization.L.Key.PasswordChangeFailed));
            return false;
        }
    }

    /// <summary>
    /// Per-dialog state for creating a ticket, bound to the email and account identity captured
    /// when the dialog opened.
    /// </summary>
    private sealed class TicketCreationDialogInteraction
    {
        public bool closed;
        public bool invalidated;
        public MainWindow owner = null!;
        public string email = null!;
        public string identity = null!;
        public UI.FormDialog dialog = null!;
        public PropertyChangedEventHandler changed = null!;

        /// <summary>
        /// Once invalidated is set, this check fails even if the same account later signs back in,
        /// so a locked dialog stays locked.
        /// </summary>
        public bool TargetMatches() =>
            !closed
            && !invalidated
            && owner.model.State.IsAuthenticated
            && owner.model.State.Email == email
            && owner.model.State.AutomationAccountIdentity == identity;

        /// <summary>
        /// TargetMatches is passed as a method group, so the upload evaluates it against live state
        /// each time it is called rather than against a snapshot.
        /// </summary>
        public Task AttachFilesAsync(UI.FormDialog form) => owner.UploadTicketImageAsync(
            form,
            Localization.L.Key.TicketBody,
            identity,
            TargetMatches);

        /// <summary>
        /// When a model change breaks the target, this clears the title and body, disables every
        /// field and the attach button, and shows the identity-changed error. After that,
        /// TargetMatches stays false, so each later change repeats the same lockdown with no
        /// further effect.
        /// </summary>
        public void OnStateChanged(object? _, PropertyChangedEventArgs? arguments)
        {
            if (closed || TargetMatches())
            {
                return;
            }
            invalidated = true;
            dialog.SetValue(Localization.L.Key.TicketTitle, string.Empty);
            dialog.SetValue(Localization.L.Key.TicketBody, string.Empty);
            dialog.SetSubmitEnabled(false);
            dialog.SetFieldEnabled(Localization.L.Key.TicketTitle, false);
            dialog.SetFieldEnabled(Localization.L.Key.TicketBody, false);
            dialog.SetFieldEnabled(Localization.L.Key.TicketPriority, false);
            dialog.SetButton(Localization.L.Key.TicketFiles, "TicketAttachImage", false);
            dialog.SetError(Localization.L.T(Localization.L.Key.TicketIdentityChanged));
        }

        /// <summary>
        /// Setting closed makes TargetMatches false and makes OnStateChanged return at once. The
        /// draft is cleared and the model handler is removed.
        /// </summary>
        public void OnClosed(object? _, EventArgs __)
        {
            closed = true;
            dialog.SetValue(Localization.L.Key.TicketTitle, string.Empty);
            dialog.SetValue(Localization.L.Key.TicketBody, string.Empty);
            owner.model.PropertyChanged -= changed;
        }

        public async Task<bool> CreateAsync(UI.FormDialog form)
        {
            if (!TargetMatches() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible)
            {
                return false;
            }
            // A title or body that holds only whitespace counts as empty; the values actually sent
            // are trimmed.
            if (string.IsNullOrWhiteSpace(form.Value(Localization.L.Key.TicketTitle))
                || string.IsNullOrWhiteSpace(form.Value(Localization.L.Key.TicketBody)))
            {
                form.SetError(Localization.L.T(Localization.L.Key.TicketInvalid));
                return false;
            }
            // The priority field must hold an integer string in invariant format, because
            // int.Parse throws on anything else instead of returning false.
            var created = await owner.model.RunAsync(new UI.ClientRequest(UI.ClientAction.CreateTicket)
            {
                Text = form.Value(Localization.L.Key.TicketTitle).Trim(),
                SecondaryText = form.Value(Localization.L.Key.TicketBody).Trim(),
                TicketPriority = int.Parse(form.Value(Localization.L.Key.TicketPriority), System.Globalization.CultureInfo.InvariantCulture),
                ExpectedAccountIdentity = identity
            });
            // Preserve a failed draft, but never paint it into a newer authenticated session.
            if (!TargetMatches() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible)
            {
                return false;
            }
            if (!created)
            {
                form.SetError(owner.model.Error ?? Localization.L.T(Localization.L.Key.TicketFailed));
            }
            return created;
        }
    }

    /// <summary>
    /// Runs the check, download and install sequence from a single submit of the update dialog,
    /// passing offerToken to every model call.
    /// </summary>
    private sealed class UpdateInstallDialogInteraction
    {
        public CancellationTokenSource closed = null!;
        public MainWindow owner = null!;
        public CancellationToken offerToken;
        public Runtime.WindowsUpdateStatus update = null!;
        public Runtime.WindowsUpdateStatus? replacement;

        /// <summary>
        /// Cancels the closed source when the dialog window closes.
        /// </summary>
        public void OnClosed(object? _, System.EventArgs __) => closed.Cancel();

        /// <summary>
        /// Each step sets the submit label before it starts. Any failed step puts the Check label
        /// back, shows the model error or a fallback, and returns false. A true result does not
        /// always mean an install happened: see the early returns below.
        /// </summary>
        public async Task<bool> InstallAsync(UI.FormDialog form)
        {
            form.SetSubmitLabel(Localization.L.Key.UpdateChecking);
            if (!await owner.model.RunAsync(new UI.ClientRequest(UI.ClientAction.CheckForUpdates), offerToken))
            {
                form.SetSubmitLabel(Localization.L.Key.UpdateCheck);
                form.SetError(owner.model.Error ?? Localization.L.T(Localization.L.Key.UpdateCheckFailed));
                return false;
            }
            var current = owner.model.State.Update;
            // With no update, or one that cannot be installed, the method returns true with
            // nothing downloaded.
            if (current is null || !current.CanInstall)
            {
                return true;
            }
            // The offer counts as changed if the version differs or the notes differ in any entry
            // or in their order, since SequenceEqual compares in order. The new status is stored
            // in replacement and the method stops before downloading anything other than what the
            // dialog showed.
            if (current.FullVersion != update.FullVersion || !current.Notes.SequenceEqual(update.Notes))
            {
                replacement = current;
                return true;
            }
            form.SetSubmitLabel(Localization.L.Key.UpdateDownloading);
            if (!await owner.model.RunAsync(new UI.ClientRequest(UI.ClientAction.DownloadUpdate), offerToken))
            {
                form.SetSubmitLabel(Localization.L.Key.UpdateCheck);
                form.SetError(owner.model.Error ?? Localization.L.T(Localization.L.Key.UpdateCheckFailed));
                return false;
            }
            // After the download, install is skipped if the main window closed or hid, or if the
            // form is gone.
            if (owner.windowClosed || !owner.IsVisible || !form.IsVisible)
            {
                return false;
            }
            form.SetSubmitLabel(Localization.L.Key.UpdateInstalling);
            if (!await owner.model.RunAsync(new UI.ClientRequest(UI.ClientAction.InstallUpdate), offerToken))
            {
                form.SetSubmitLabel(Localization.L.Key.UpdateCheck);
                form.SetError(owner.model.Error ?? Localization.L.T(Localization.L.Key.UpdateInstallFailed));
                return false;
            }
            return true;
        }
    }

    private sealed class AccountTargetInteraction
    {
        public MainWindow owner = null!;
        public string identity = null!;

        /// <summary>
        /// This is looser than the ticket check because it compares only authentication and account
        /// identity, not email.
        /// </summary>
        public bool TargetMatches() =>
            owner.model.State.IsAuthenticated
            && owner.model.State.AutomationAccountIdentity == identity;
    }

    private sealed class AnnouncementPopupInteraction
    {
        public UI.AnnouncementWindow popup = null!;
        public MainWindow owner = null!;

        /// <summary>
        /// This acts only if this popup is still the window's current announcement, so closing an
        /// older popup cannot clear a newer one. It clears the reference, sets closingAnnouncement
        /// and closes the presentation.
        /// </summary>
        public void OnClosing(object? _, CancelEventArgs __)
        {
            if (!ReferenceEquals(owner.announcementWindow, popup))
            {
                return;
            }
            owner.announcementWindow = null;
            owner.closingAnnouncement = true;
            owner.announcementPresentation.Close();
        }

        /// <summary>
        /// closingAnnouncement is reset and a sync is queued even when this popup was no longer the
        /// current one.
        /// </summary>
        public void OnClosed(object? _, EventArgs __)
        {
            if (ReferenceEquals(owner.announcementWindow, popup))
            {
                owner.announcementWindow = null;
            }
            owner.closingAnnouncement = false;
            owner.QueueAnnouncementSync();
        }
    }

    private sealed class ConnectionRowMatch
    {
        public UI.ConnectionItem connection = null!;

        /// <summary>
        /// Rows are matched by Id alone, so a refreshed item with the same Id still counts as the
        /// same connection.
        /// </summary>
        public bool Matches(UI.ConnectionItem row) => row.Id == connection.Id;
    }

    private sealed class InvitePopupInteraction
    {
        public Window popup = null!;
        public MainWindow owner = null!;
        public string account = null!;
        public string value = null!;
        public PropertyChangedEventHandler changed = null!;

        public void OnCloseClick(object? _, RoutedEventArgs __) => popup.Close();

        /// <summary>
        /// The popup closes as soon as either the account identity or the invite URL differs from
        /// the captured pair, so it never keeps showing a link from another state.
        /// </summary>
        public void OnStateChanged(object? _, PropertyChangedEventArgs? __)
        {
            if (owner.model.State.AutomationAccountIdentity != account
                || owner.model.State.InviteUrl != value)
            {
                popup.Close();
            }
        }

        public void OnClosed(object? _, EventArgs __)
        {
            owner.model.PropertyChanged -= changed;
        }
    }

    private sealed class LanguageMenuInteraction
    {
        public string code = null!;
        public MainWindow owner = null!;

        /// <summary>
        /// The model refreshes its language whatever the save result was; an error is shown only
        /// when SetLanguage returned false.
        /// </summary>
        public void OnClick(object? _, RoutedEventArgs __)
        {
            var saved = Localization.L.SetLanguage(code);
            owner.model.RefreshLanguage();
            if (!saved)
            {
                owner.model.ShowError(Localization.L.T(Localization.L.Key.LanguageSaveFailed));
            }
        }
    }

    private sealed class NodeGroupsInteraction
    {
        public UI.NodeGroupsPanel groups = null!;

        /// <summary>
        /// The groups panel is disposed when its window closes.
        /// </summary>
        public void OnClosed(object? _, EventArgs __) => groups.Dispose();
    }

    /// <summary>
    /// A snapshot of the state the node editor was opened against: profile id and revision, email,
    /// account, authentication and guest flags, and node inventory revision.
    /// </summary>
    private sealed class NodeEditInteraction
    {
        public string profile = null!;
        public MainWindow owner = null!;
        public string email = null!;
        public string account = null!;
        public bool authenticated;
        public bool guest;
        public string inventory = null!;
        public string sourceRevision = null!;
        public UI.NodeItem node = null!;
        public UI.EditableNodeItem editable = null!;
        public string revision = null!;
        public Func<UI.FormDialog, Task<bool>> submit = null!;

        public bool IsSourceProfile(UI.ProfileItem x) => x.Id == profile;

        /// <summary>
        /// Every window and state field must equal its captured value and the profile must not be
        /// managed. After that, the source profile found by Id must still carry sourceRevision. A
        /// profile that was removed gives null here and fails the match for a non-null
        /// sourceRevision.
        /// </summary>
        public bool TargetMatches()
        {
            if (!owner.windowClosed && owner.IsVisible && owner.IsEnabled
                && !owner.model.State.IsManaged
                && owner.model.State.ProfileId == profile
                && owner.model.State.Email == email
                && owner.model.State.AutomationAccountIdentity == account
                && owner.model.State.IsAuthenticated == authenticated
                && owner.model.State.IsGuest == guest
                && owner.model.State.NodeInventoryRevision == inventory)
            {
                return owner.model.State.Profiles.FirstOrDefault(x => x.Id == profile)?.Revision == sourceRevision;
            }
            return false;
        }

        public bool IsEditedNode(UI.EditableNodeItem x) => x.Name == node.Name;

        public async Task<bool> SaveAsync(string json)
        {
            // The save is also refused whenever the model's Phase is not its default value.
            if (!TargetMatches() || owner.model.State.Phase != default)
            {
                return false;
            }
            // The expected revision sent here is the revision field, which is separate from the
            // sourceRevision that TargetMatches compares.
            return await owner.model.RunAsync(new UI.ClientRequest(UI.ClientAction.SaveNode)
            {
                Id = profile,
                Text = editable.Name,
                SecondaryText = json,
                ExpectedProfileRevision = revision
            });
        }

        /// <summary>
        /// If the submit delegate fails while the form is still visible, the model error is shown
        /// in the form. A null error leaves the form's current message as it is.
        /// </summary>
        public async Task<bool> SubmitAsync(UI.FormDialog form)
        {
            var saved = await submit(form);
            if (!saved && form.IsVisible && owner.model.Error is { } error)
            {
                form.SetError(error);
            }
            return saved;
        }
    }

    private sealed class KeyboardCommandInteraction
    {
        public Action execute = null!;
        public Func<bool> allowed = null!;
        public MainWindow owner = null!;

        public void OnExecuted(object? _, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            execute();
        }

        /// <summary>
        /// Marking both events as handled stops them from routing further. allowed() runs last, so
        /// thanks to &amp;&amp; short-circuiting it is evaluated only when the window is
        /// initialized, open, visible and not blocked by a modal.
        /// </summary>
        public void OnCanExecute(object? _, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = owner.initialized && !owner.windowClosed && owner.IsVisible
                && !owner.HasBlockingModal && allowed();
        }
    }

    /// <summary>
    /// SelectionChanged is a routed event that bubbles up from nested selectors. Comparing
    /// args.Source with AccountSections ignores those inner events.
    /// </summary>
    private async void AccountSegmentChanged(
        object sender,
        System.Windows.Controls.SelectionChangedEventArgs args)
    {
        if (!ReferenceEquals(args.Source, AccountSections) || !initialized
            || !CanUseAccountPage || !CanUseHomeControl())
        {
            return;
        }
        // The label names what the refresh reloads: index 1 the orders and 4 the tickets; every
        // other index, including -1 for no selection, uses the plain refresh label.
        AccountRefreshButton.Content = AccountSections.SelectedIndex switch
        {
            1 => Localization.L.T(Localization.L.Key.AccountRefreshOrders), 4 => Localization.L.T(Localization.L.Key.AccountRefreshTickets), _ => Localization.L.T(Localization.L.Key.AccountRefreshUpdates)
        };
        // This runs after the label is set, so the button already names the section being loaded.
        await LoadVisibleAccountSectionAsync(true);
    }

    /// <summary>
    /// The guard skips events raised while settings are being applied, while the model is busy, or
    /// before the proxy control and mode selection exist.
    /// </summary>
    private async Task SettingChanged(object sender, RoutedEventArgs args)
    {
        if (!IsLoaded || windowClosed || !IsVisible || !IsEnabled || applyingSettings
            || model.IsBusy || SystemProxySetting is null || ModeSetting.SelectedValue is null)
        {
            return;
        }
        // applyingSettings blocks re-entry while the write is pending. The finally block clears it
        // even if the write throws.
        applyingSettings = true;
        try
        {
            // The with expression copies the current settings and replaces only these seven
            // values. IsChecked == true turns a null (indeterminate) check box into false.
            await RunTextSettingsWriteAsync(model.State.Settings with
            {
                Ipv6 = Ipv6Setting.IsChecked == true,
                AllowLan = LanSetting.IsChecked == true,
                StartAtLogin = StartupSetting.IsChecked == true,
                CloseToTray = TraySetting.IsChecked == true,
                AutoReconnect = AutoReconnectSetting.IsChecked == true,
                RestoreConnectionOnLaunch = RestoreConnectionSetting.IsChecked == true,
                Mode = ModeSetting.SelectedValue.ToString()
            });
        }
        finally
        {
            applyingSettings = false;
        }
    }
}

/*
 * Handles the main window's account commands, ticket and order actions, update checks and local
 * settings. Each handler first checks the window and page state, then sends a ClientRequest
 * through the view model's RunAsync, usually carrying the account identity captured before the
 * request. After an await, small local checks compare the current sign-in, identity and sometimes
 * email with the captured values, and the follow-up UI is skipped when they no longer match, so a
 * sign-out or account switch during a request drops stale messages. The form dialogs listen to the
 * view model's PropertyChanged while open and mark themselves invalid when the session changes.
 * Mode, port and credential settings may first disconnect a signed-in account, then restart the
 * main process and close the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dordator.Client.Diagnostics;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reloads the orders at the page number the state already holds, so a refresh keeps the grid
    /// on the page being viewed instead of going back to the first.
    /// </summary>
    private async void RefreshOrder_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated) return;
        await LoadOrdersAsync(model.State.OrdersPage);
    }

    private async void OrderDetails_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated) return;
        await ShowOrderAsync();
    }

    /// <summary>
    /// Opens details only when the double-click lands inside a data row; IsRowClick rejects clicks
    /// on column headers, scroll bars or the empty area below the rows.
    /// </summary>
    private async void Orders_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsRowClick(e.OriginalSource) || !model.State.IsAuthenticated) return;
        await ShowOrderAsync();
    }

    /// <summary>
    /// Shared by the details button and the double-click, and does nothing without an OrderItem
    /// selected. The local sameAccount check handed to OrderWindow.OpenAsync is true only while the
    /// user is signed in and the grid still selects this same order, judged by Equals against the
    /// item captured now.
    /// </summary>
    private async Task ShowOrderAsync()
    {
        if (!CanUseAccountPage || OrdersGrid.SelectedItem is not OrderItem order) return;
        bool sameAccount() => model.State.IsAuthenticated && Equals(OrdersGrid.SelectedItem, order);
        await OrderWindow.OpenAsync(this, model, order.Id, sameAccount);
    }

    private async void CancelOrder_Click(object sender, RoutedEventArgs e)
    {
        // Only orders the service marks cancellable can be cancelled here; any other order returns
        // without asking for confirmation.
        if (!CanUseAccountPage || OrdersGrid.SelectedItem is not OrderItem order ||
            !order.CanCancel) return;
        // Confirm returns false when the question is cancelled or when the window became hidden or
        // disabled while it was up, and then no request is sent.
        if (!Confirm(L.T("OrderClosing"), L.T("OrderClosingConfirm"))) return;
        // Evaluated after the request, so the cancellation notice appears only if the user is
        // still signed in and the same order is still selected; switching rows or accounts during
        // the request drops the message.
        bool sameAccount() => model.State.IsAuthenticated && Equals(OrdersGrid.SelectedItem, order);
        await model.RunAsync(new ClientRequest(ClientAction.CancelOrder) { Id = order.Id, ExpectedAccountIdentity = model.State.AutomationAccountIdentity });
        if (sameAccount()) model.ShowMessage(L.T("OrderCancel"));
    }

    private async void CreateInvite_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated) return;
        // The identity current at the click travels with the request as ExpectedAccountIdentity.
        await model.RunAsync(new ClientRequest(ClientAction.CreateInvite) { ExpectedAccountIdentity = model.State.AutomationAccountIdentity });
        // Runs after the request whatever its outcome, so the code shown matches the InviteUrl the
        // state holds now, or is cleared.
        UpdateInvitationQr();
    }

    private void UpdateInvitationQr()
    {
        string url = model.State.InviteUrl;
        // A code is drawn only for a signed-in account with invitations enabled and an absolute
        // http or https URL with no user-info part. A URL with a user name and password before the
        // host is cleared because UserInfo is not empty, and a null or blank URL fails TryCreate
        // and clears as well.
        bool secure = model.State.IsAuthenticated && model.State.InvitationsEnabled &&
                      Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                      uri.Scheme is "https" or "http" && uri.UserInfo.Length == 0;
        if (secure) invitationQr.SetContent(url);
        else invitationQr.Clear();
    }

    private void CopyInvite_Click(object sender, RoutedEventArgs e)
    {
        // A blank URL is ignored silently: nothing is copied or reported.
        if (string.IsNullOrWhiteSpace(model.State.InviteUrl)) return;
        // Clipboard.SetText can throw when another process holds the clipboard; any exception
        // becomes the copy-failed error instead of reaching the dispatcher unhandled.
        try { Clipboard.SetText(model.State.InviteUrl); model.ShowMessage(L.T("Copied")); }
        catch { model.ShowError(L.T("CopyInviteFailed")); }
    }

    private async void CheckIn_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl() || !model.State.IsAuthenticated) return;
        // The receipt is filled only through BackendMutationAccepted, whose message argument is
        // kept and second argument ignored. If that callback never runs, receipt stays null and no
        // reward is shown.
        string? receipt = null;
        await model.RunAsync(new ClientRequest(ClientAction.CheckIn)
        {
            ExpectedAccountIdentity = model.State.AutomationAccountIdentity,
            BackendMutationAccepted = (message, _) => receipt = message
        });
        if (!string.IsNullOrWhiteSpace(receipt))
        {
            // The identity is read after the await, so the deferred check compares against the
            // account that was current when the receipt arrived.
            string identity = model.State.AutomationAccountIdentity;
            ShowConfirmedReward(receipt,
                () => model.State.IsAuthenticated && SameIdentity(identity, model.State.AutomationAccountIdentity));
        }
    }

    private void ShowConfirmedReward(string receipt, Func<bool> sameAccount)
    {
        // The reward is queued on the dispatcher instead of shown at once. When it runs it
        // rechecks that the window is initialized and open, the account still matches and no
        // blocking modal is up, so a sign-out or a dialog opened in the meantime cancels both the
        // animation and the message.
        Dispatcher.InvokeAsync(() =>
        {
            if (!initialized || windowClosed || !sameAccount() || HasBlockingModal) return;
            ShowSuccessCelebration();
            AppDialog.Show(this, receipt);
        });
    }

    internal void ShowSuccessCelebration() => SuccessBurst.Play();

    private async void RenewPeriod_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated) return;
        if (!Confirm(L.T("ControlTitle"), L.T("RenewPeriodConfirm"))) return;
        string identity = model.State.AutomationAccountIdentity;
        // Captured before the request; if the user signed out or switched accounts while it ran,
        // the result dialog is skipped entirely.
        bool sameAccount() => model.State.IsAuthenticated && SameIdentity(identity, model.State.AutomationAccountIdentity);
        var renewed = await model.RunAsync(new ClientRequest(ClientAction.RenewPeriod) { ExpectedAccountIdentity = identity });
        if (!sameAccount()) return;
        // On success, the controller's notice tells the renewed period.
        AppDialog.Show(this, !renewed ? L.T("OperationFail") : model.State.Notice,
            L.T("ControlTitle"));
    }

    /// <summary>
    /// Switches the view model's page and the account section selector before scrolling the traffic
    /// records host into view.
    /// </summary>
    private void TrafficRecords_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl() || !model.State.IsAuthenticated) return;
        model.SelectedPage = 5;
        AccountSections.SelectedIndex = 3;
        TrafficRecordsHost.BringIntoView();
    }

    private void InvitationRecords_Click(object sender, RoutedEventArgs e)
    {
        // Unlike traffic records, invitation records also need invitations enabled for the
        // account, and the account section selector is left as it is.
        if (!CanUseHomeControl() || !model.State.IsAuthenticated || !model.State.InvitationsEnabled) return;
        model.SelectedPage = 4;
        InvitationRecordsHost.BringIntoView();
    }

    private async void TransferCommission_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated) return;
        string identity = model.State.AutomationAccountIdentity;
        bool sameAccount() => model.State.IsAuthenticated && SameIdentity(identity, model.State.AutomationAccountIdentity);
        // The account check runs after the window closes. If the account is unchanged, each
        // records panel already hosted reloads from page 1, traffic first, then invitations; a
        // host whose content is not a RecordsPanel is skipped.
        await CommissionWindow.OpenAsync(this, model, withdrawal: false);
        if (!sameAccount()) return;
        if (TrafficRecordsHost.Content is RecordsPanel traffic) await traffic.LoadAsync(1);
        if (InvitationRecordsHost.Content is RecordsPanel invitations) await invitations.LoadAsync(1);
    }

    private async void WithdrawCommission_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated) return;
        // The same window as the transfer, opened in withdrawal mode.
        await CommissionWindow.OpenAsync(this, model, withdrawal: true);
    }

    private async void Rewrite_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl()) return;
        if (!Confirm(L.T("Reconfiguration"), L.T("ReconfigurationConfirm"))) return;
        // The start-at-login setting selects the exit code that tells the app to restart the
        // reconfiguration with auto-start.
        bool autoStart = model.State.Settings.StartAtLogin;
        // The start-at-login value is read before the view model is disposed, and disposal happens
        // before Shutdown passes the chosen exit code.
        model.Dispose();
        Application.Current.Shutdown(autoStart ? App.RewriteAutoStartExitCode : App.RewriteExitCode);
    }

    private void Dns_Click(object sender, RoutedEventArgs e)
    {
        DnsWindow.Open(this, model);
    }

    private async void EditNodes_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl()) return;
        // With no editable nodes, the add-node editor opens directly instead of an empty node
        // list.
        await (model.State.EditableNodes.Count > 0
            ? ProfileEditors.OpenNodesAsync(this, model)
            : ProfileEditors.OpenAddNodeAsync(this, model));
    }

    private async void RefreshNodeSources_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl()) return;
        // NodeInventoryRequest(true) may return null, and then nothing runs. The inventory run
        // gets CancellationToken.None, so nothing here can cancel it.
        if (model.NodeInventoryRequest(true) is { } request) await model.RunNodeInventoryAsync(request, CancellationToken.None);
    }

    private async void EditChains_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl()) return;
        await ProfileEditors.OpenChainsAsync(this, model);
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (CanUseAccountPage) CreatePasswordDialog().ShowDialog();
    }

    /// <summary>
    /// Builds, but does not show, a three-field password dialog bound to the account signed in now.
    /// The invalidated and closed flags are shared by the model listener, the close handler and the
    /// submit callback, so a session change at any point stops a pending submit from acting on
    /// another account.
    /// </summary>
    internal FormDialog CreatePasswordDialog()
    {
        string identity = model.State.AutomationAccountIdentity;
        string email = model.State.Email;
        bool invalidated = false;
        bool closed = false;
        var dialog = new FormDialog(this, "PasswordChangeTitle", "PasswordChangeNote", "PasswordChangeTitle")
            .AddPassword("current", "CurrentPassword")
            .AddPassword("new", "NewPassword")
            .AddPassword("confirm", "ConfirmPassword");
        // Guests never count as the current account, so a guest session rejects every submit.
        bool currentAccount() => model.State.IsAuthenticated &&
                                 !model.State.IsGuest &&
                                 SameIdentity(identity, model.State.AutomationAccountIdentity);
        // Only changes to State or to the identity property are checked. When the account no
        // longer matches, the dialog is marked invalid for good; if its result was already true,
        // it is turned to false and a session-expired error is shown.
        void onModel(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not (nameof(MainViewModel.State) or nameof(ClientSnapshot.AutomationAccountIdentity)))
                return;
            if (currentAccount()) return;
            invalidated = true;
            if (dialog.DialogResult == true)
            {
                string message = L.T("SessionExpired");
                dialog.DialogResult = false;
                AppDialog.Show(this, message, L.T("PasswordChangeTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // The listener is removed when the dialog closes, so the view model holds no reference to
        // this dialog's handler afterwards.
        model.PropertyChanged += onModel;
        dialog.Closed += (_, _) =>
        {
            closed = true;
            model.PropertyChanged -= onModel;
        };
        dialog.OnSubmit = async form =>
        {
            // Refuses at once after invalidation or when the captured account is no longer
            // current.
            if (invalidated || !currentAccount()) return false;
            // The two values are compared ordinally. The current password is not checked locally;
            // the server decides.
            bool passwordsMatch = string.Equals(form.Value("new"), form.Value("confirm"),
                StringComparison.Ordinal);
            if (!passwordsMatch)
            {
                form.SetError(L.T("PasswordMismatch"));
                return false;
            }

            form.SetStatus(L.T("PasswordChangeSubmitting"));
            // Only the current and new values are sent; the confirmation is checked above and not
            // sent. The request carries the identity captured when the dialog was built, not the
            // one current at submit.
            bool? accepted = await model.RunAsync(new ClientRequest(ClientAction.ChangePassword)
            {
                ExpectedAccountIdentity = identity,
                Secret = form.Value("current"),
                SecondaryText = form.Value("new"),
            });
            // Rechecked after the await because the dialog may have closed or the session changed
            // while the request ran; then no message is shown.
            if (invalidated || closed || !currentAccount()) return false;
            if (accepted == true)
            {
                // Submitting is disabled so the accepted change cannot be sent twice. After the
                // success message, a queued call shows the dialog modally again only if it is not
                // closed, still valid, no blocking modal is up and the main window is visible and
                // enabled.
                form.SetSubmitEnabled(false);
                AppDialog.Show(this, L.T("PasswordChanged"), L.T("PasswordChangeTitle"));
                Dispatcher.InvokeAsync(() =>
                {
                    if (!closed && !invalidated && currentAccount() && !HasBlockingModal && IsVisible && IsEnabled)
                        dialog.ShowDialog();
                });
                return true;
            }
            // A null result means the outcome is unknown, so the view model's error is shown, or a
            // generic failure if that is blank. False means the server rejected the change.
            form.SetError(accepted == false ? L.T("PasswordChangeFail") :
                string.IsNullOrWhiteSpace(model.Error) ? L.T("OperationFail") : model.Error);
            return false;
        };
        return dialog;
    }

    private void CreateTicket_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage) return;
        CreateTicketDialog().ShowDialog();
    }

    /// <summary>
    /// Builds the ticket dialog with subject, body, a priority choice and an image button, bound to
    /// the identity and email signed in now. It follows the password dialog's pattern, but a
    /// session here must match both identity and email, and guests are not excluded.
    /// </summary>
    internal FormDialog CreateTicketDialog()
    {
        string identity = model.State.AutomationAccountIdentity;
        string email = model.State.Email;
        bool invalidated = false;
        bool closed = false;
        var dialog = new FormDialog(this, "CreateTicket", "SupportNote", "OK")
            .AddText("subject", "TicketSubject", "", minHeight: 130)
            .AddText("body", "TicketBody", "", multiline: true, minHeight: 130)
            .AddChoice("level", "TicketPriority", new[]
            {
                new KeyValuePair<string, string>("0", L.T("TicketLow")),
                new KeyValuePair<string, string>("10", L.T("TicketMedium")),
                new KeyValuePair<string, string>("20", L.T("TicketHigh")),
            })
            .AddButton("TicketAttachImage", async form => await UploadTicketImageAsync(form, "image", identity, () =>
                currentSession(identity, email) && !invalidated && !closed), "TicketUploadImageHint");
        // Medium is preselected.
        dialog.SetChoice("level", "10");
        bool currentSession(string expectedIdentity, string expectedEmail)
        {
            var state = model.State;
            return state.IsAuthenticated && SameIdentity(expectedIdentity, state.AutomationAccountIdentity) &&
                   SameIdentity(expectedEmail, state.Email);
        }
        void onModel(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not (nameof(MainViewModel.State) or nameof(ClientSnapshot.AutomationAccountIdentity)))
                return;
            if (currentSession(identity, email)) return;
            invalidated = true;
            if (dialog.DialogResult == true)
            {
                string message = L.T("SessionExpired");
                dialog.DialogResult = false;
                AppDialog.Show(this, message, L.T("CreateTicket"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        model.PropertyChanged += onModel;
        dialog.Closed += (_, _) =>
        {
            closed = true;
            model.PropertyChanged -= onModel;
        };
        dialog.OnSubmit = async form =>
        {
            if (invalidated || !currentSession(identity, email)) return false;
            // The choice value maps to the request priority: "0" gives 0, "20" gives 2, and
            // anything else, including "10" or an empty value, gives 1.
            string level = form.Value("level");
            form.SetStatus(L.T("TicketSubmitting"));
            bool? created = await model.RunAsync(new ClientRequest(ClientAction.CreateTicket)
            {
                Text = form.Value("subject"),
                SecondaryText = form.Value("body"),
                TicketPriority = string.Equals(level, "0", StringComparison.Ordinal) ? 0 :
                string.Equals(level, "20", StringComparison.Ordinal) ? 2 : 1,
                ExpectedAccountIdentity = identity,
            });
            // Checked again after the await, since the session may end or the dialog close while
            // the request runs.
            if (invalidated || closed || !currentSession(identity, email)) return false;
            if (created == true)
            {
                form.SetSubmitEnabled(false);
                AppDialog.Show(this, L.T("TicketCreated"), L.T("CreateTicket"));
                Dispatcher.InvokeAsync(() =>
                {
                    if (!closed && !invalidated && currentSession(identity, email) && !HasBlockingModal && IsVisible && IsEnabled)
                        dialog.ShowDialog();
                });
                return true;
            }
            // False is the server's refusal; null means the outcome is unknown and shows the view
            // model's error, or a generic failure when that is blank.
            form.SetError(created == false ? L.T("TicketCreateFail") :
                string.IsNullOrWhiteSpace(model.Error) ? L.T("OperationFail") : model.Error);
            return false;
        };
        return dialog;
    }

    /// <summary>
    /// Shows a reply dialog for the selected ticket, then, after it ends, may send a reply and
    /// close the ticket depending on what was entered. Identity, email and ticket id are captured
    /// first, and each later step checks that session again.
    /// </summary>
    private async void ReplyTicket_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated || TicketsGrid.SelectedItem is not TicketItem selectedTicket) return;
        string identity = model.State.AutomationAccountIdentity;
        string email = model.State.Email;
        string ticketId = selectedTicket.Id;
        // The ticket is looked up before the dialog opens; the match on the id ignores case. The
        // result only selects which failure message to show.
        var currentTicket = model.State.Tickets.FirstOrDefault(entry =>
            string.Equals(entry.Id, ticketId, StringComparison.OrdinalIgnoreCase));

        bool currentSession() => model.State.IsAuthenticated &&
                                 SameIdentity(identity, model.State.AutomationAccountIdentity) &&
                                 SameIdentity(email, model.State.Email);

        // The guard lets only one submit run at a time and is disposed when the handler returns.
        using var submitter = new TicketSubmissionGuard();
        bool invalidated = false;
        bool replyClosed = false;
        // Here an invalid session shows the expired message once: replyClosed acts as a one-shot
        // flag, and the submit path also sets it so no later change shows the message again.
        void onModel(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not (nameof(MainViewModel.State) or nameof(ClientSnapshot.AutomationAccountIdentity)))
                return;
            if (currentSession()) return;
            invalidated = true;
            if (replyClosed) return;
            replyClosed = true;
            AppDialog.Show(this, L.T("SessionExpired"), L.T("TicketReply"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        model.PropertyChanged += onModel;

        // The call returns the dialog's result after it ends, and the listener stays subscribed
        // until then. Submit sends only the typed text; images go through onImageUpload.
        var imageResult = AppDialog.ShowImageResult(
            this,
            L.T("TicketReply"),
            $"{L.T("TicketReplyHint")}\n{L.T("TicketUploadImageHint")}",
            L.T("TicketReplyHint"),
            L.T("TicketCloseSubmit"),
            onSubmit: async input =>
            {
                // A second submit while one is in flight is refused with the submitting message
                // instead of sending a duplicate.
                if (!submitter.TryAcquire())
                {
                    input.SetError(L.T("TicketSubmitting"));
                    return false;
                }
                try
                {
                    input.SetStatus(L.T("TicketSubmitting"));
                    bool? replied = await model.RunAsync(new ClientRequest(ClientAction.ReplyTicket)
                        { Id = ticketId, Text = input.Value(AppDialog.ImageResultText), ExpectedAccountIdentity = identity });
                    // A session change during the request marks the reply closed so the listener
                    // shows no further message, and the submit fails.
                    if (invalidated || replyClosed || !currentSession())
                    {
                        replyClosed = true;
                        return false;
                    }
                    if (replied != true)
                    {
                        // A false result shows a reason based on the captured ticket: missing,
                        // closed (no longer taking replies), or a generic failure. Null uses the
                        // view model's error.
                        input.SetError(replied == false
                            ? currentTicket is null
                                ? L.T("TicketUnavailable")
                                : !currentTicket.CanReply
                                    ? L.T("TicketClosed")
                                    : L.T("TicketReplyFail")
                            : LastOperationMessage());
                        return false;
                    }
                    return true;
                }
                catch
                {
                    input.SetError(L.T("OperationFail"));
                    return false;
                }
                finally
                {
                    submitter.Release();
                }
            },
            onImageUpload: images => UploadTicketImageInAttachmentContextAsync(images, identity, currentSession));
        model.PropertyChanged -= onModel;

        // If the session changed while the dialog was open, nothing more is sent or shown.
        if (!currentSession()) return;

        bool replyPresent = !string.IsNullOrWhiteSpace(imageResult?.Text);
        bool attachmentsPresent = imageResult?.HasAttachments == true;
        // The close question is asked only when both the text and the attachments are empty.
        bool confirmedClose = !replyPresent && !attachmentsPresent &&
                              Confirm(L.T("TicketCloseTitle"), L.T("TicketCloseConfirm"));
        // A non-blank text from the result is sent as a reply only while the session is still
        // valid; && skips the request otherwise.
        bool replyAccepted = replyPresent && !invalidated && currentSession() &&
                             await model.RunAsync(new ClientRequest(ClientAction.ReplyTicket)
                                 { Id = ticketId, Text = imageResult!.Text, ExpectedAccountIdentity = identity });
        // Without attachments, the ticket closes only on the confirmed question, so text with no
        // attachments never closes it. With attachments it closes once the reply was accepted, or
        // straight away when no text was entered.
        bool closeAccepted = !attachmentsPresent
            ? confirmedClose && !invalidated && currentSession() && await model.RunAsync(new ClientRequest(ClientAction.CloseTicket) { Id = ticketId, ExpectedAccountIdentity = identity })
            : (replyAccepted || !replyPresent) && !invalidated && currentSession() && await model.RunAsync(new ClientRequest(ClientAction.CloseTicket) { Id = ticketId, ExpectedAccountIdentity = identity });
        if (!currentSession()) return;

        // Worked cases: text without attachments sends the reply, leaves the ticket open and shows
        // the pending message; attachments alone close the ticket and show the submitted message;
        // nothing entered with a declined question, or a failed close, shows the close failure; a
        // confirmed and accepted close shows nothing.
        if ((attachmentsPresent || replyPresent) && !closeAccepted)
        {
            AppDialog.Show(this, L.T("TicketClosePendingAttachment"), L.T("TicketCloseTitle"));
        }
        else if (closeAccepted && !confirmedClose)
        {
            AppDialog.Show(this, L.T("TicketCloseSubmittedMessage"), L.T("TicketCloseTitle"));
        }
        else if (!replyPresent && !closeAccepted)
        {
            AppDialog.Show(this, L.T("TicketCloseFailure"), L.T("TicketCloseFailureTitle"));
        }

        // A local function declared at the end, used when a reply result is null.
        string LastOperationMessage() => string.IsNullOrWhiteSpace(model.Error)
            ? L.T("OperationFail") : model.Error;
    }

    private async void Tickets_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsRowClick(e.OriginalSource) || !model.State.IsAuthenticated) return;
        await ShowTicketAsync();
    }

    /// <summary>
    /// Loads the ticket's details first, then opens a modal window only if the session is unchanged
    /// and the state holds a ticket whose id equals the selected one; == is a case-sensitive
    /// ordinal comparison, unlike the lookup in the reply handler.
    /// </summary>
    private async Task ShowTicketAsync()
    {
        if (!CanUseAccountPage || TicketsGrid.SelectedItem is not TicketItem ticket) return;
        string identity = model.State.AutomationAccountIdentity;
        string email = model.State.Email;
        bool sameAccount() => model.State.IsAuthenticated && SameIdentity(identity, model.State.AutomationAccountIdentity)
                              && SameIdentity(email, model.State.Email);
        await model.RunAsync(new ClientRequest(ClientAction.LoadTicket) { Id = ticket.Id, ExpectedAccountIdentity = identity });
        if (sameAccount() && model.State.Tickets.FirstOrDefault(x => x.Id == ticket.Id) is { } details) new TicketWindow(this, model, details).ShowDialog();
    }

    /// <summary>
    /// Lets the user pick a file, prepares it with TicketImagePreparation and uploads it as
    /// image/jpeg. A null identity is replaced by the current one. The account is checked after the
    /// picker closes and again after the upload, because either wait can span a sign-out. On
    /// success the uploaded URL from the state goes into the named field and the status is cleared.
    /// </summary>
    private async Task UploadTicketImageAsync(FormDialog form, string field, string? identity, Func<bool> sameAccount)
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("TicketAttachImage"),
            Filter = L.T("TicketImageFilter"),
        };
        if (picker.ShowDialog(this) != true) return;
        identity ??= model.State.AutomationAccountIdentity;
        if (!sameAccount() || !SameIdentity(identity, model.State.AutomationAccountIdentity)) return;
        form.SetStatus(L.T("Loading"));
        // The image is prepared inside the request initializer, so the file is read only after the
        // first account check passed; a failed request leaves url null.
        string? url = await model.RunAsync(new ClientRequest(ClientAction.UploadTicketImage)
            { ImageData = await TicketImagePreparation.PrepareAsync(picker.FileName), MimeType = "image/jpeg", ExpectedAccountIdentity = identity })
            ? model.State.LastUploadedTicketImage : null;
        if (!sameAccount() || !SameIdentity(identity, model.State.AutomationAccountIdentity)) return;
        if (url is null)
        {
            form.SetError(L.T("OperationFail"));
            return;
        }
        form.SetValue(field, url);
        form.SetStatus("");
    }

    private async void CloseTicket_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.IsAuthenticated || TicketsGrid.SelectedItem is not TicketItem ticket) return;
        if (!Confirm(L.T("TicketCloseTitle"), L.T("TicketCloseConfirm"))) return;
        // The identity sent is the one current after the confirmation closes.
        await model.RunAsync(new ClientRequest(ClientAction.CloseTicket) { Id = ticket.Id, ExpectedAccountIdentity = model.State.AutomationAccountIdentity });
    }

    private async void CloseConnection_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || ConnectionsGrid.SelectedItem is not ConnectionItem connection) return;
        await Run(ClientAction.CloseConnection, connection.Id);
    }

    private async void CloseAllConnections_Click(object sender, RoutedEventArgs e)
    {
        // An empty connection list returns before the confirmation is asked.
        if (!CanUseAccountPage || model.State.Connections.Count == 0) return;
        if (!Confirm(L.T("ConnectionsCloseAll"), L.T("ConnectionsCloseAllConfirm"))) return;
        await Run(ClientAction.CloseAllConnections);
    }

    private void Announcements_Click(object sender, RoutedEventArgs e)
    {
        // The presentation is shown only when the window is initialized, open, visible, not under
        // a blocking modal and not switching announcement accounts; a null presentation is
        // skipped.
        if (initialized && !windowClosed && IsVisible && !HasBlockingModal && !model.IsChangingAnnouncementAccount)
            announcementPresentation?.Show();
    }

    private async void Support_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while the view model is busy, while a blocking modal is shown, or when the
        // window is hidden, disabled, closed or not yet initialized.
        if (!initialized || windowClosed || !IsVisible || !IsEnabled || model.IsBusy || HasBlockingModal) return;
        // The offline homepage comes first for a guest, then the service's community URL, then its
        // website. The null placeholder marks the case where neither URL is absolute.
        string url = model.State.IsGuest ? L.T("HomepageOffline") :
            Uri.TryCreate(model.State.CommunityUrl, UriKind.Absolute, out _) ? model.State.CommunityUrl :
            Uri.TryCreate(model.State.OfficialWebsiteUrl, UriKind.Absolute, out _) ? model.State.OfficialWebsiteUrl :
            null!;
        if (url is null)
        {
            AppDialog.Show(this, L.T("HomepageUnavailable"));
            return;
        }

        // When the browser launch fails, its failure message fills the formatted text, and a null
        // message falls back to the generic failure text.
        if (!TryOpenWebsite(url, out string? failureMessage))
        {
            AppDialog.Show(this,
                L.F("HomepageBrowserOpen", failureMessage ?? L.T("OperationFail")),
                L.T("HomepageOpenFailedTitle"));
        }
    }

    /// <summary>
    /// Exceptions from the check are caught here because an exception leaving an async void handler
    /// is raised on the dispatcher; the message goes both to the view model's error and to a
    /// dialog.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            model.ShowError(ex.Message);
            AppDialog.Show(this, ex.Message);
        }
    }

    /// <summary>
    /// The home control is checked again after the request because the window may have changed
    /// while it ran. Three outcomes follow: unreachable or no update gives an error dialog, an
    /// update that cannot be installed reports success, and an installable one goes to the offer.
    /// </summary>
    internal async Task CheckForUpdatesAsync()
    {
        if (!CanUseHomeControl()) return;
        bool reached = await Run(ClientAction.CheckForUpdates);
        var update = model.State.Update;
        if (!CanUseHomeControl()) return;
        if (!reached || update is null)
        {
            AppDialog.Show(this, L.T("TestCheckUpdateFail"), L.T("CheckUpdate"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (!update.CanInstall)
        {
            model.ShowMessage(L.T("CheckUpdateOk"));
            AppDialog.Show(this, L.T("CheckUpdateOk"), L.T("CheckUpdateOk"));
            return;
        }

        await ShowUpdateOfferAsync(update);
    }

    private async Task ShowUpdateOfferAsync(WindowsUpdateStatus update)
    {
        if (!CanUseHomeControl()) return;
        // The dialog's note is the full version, or a fallback text when that is null.
        var dialog = new FormDialog(this, "CheckUpdate", update.FullVersion ?? L.T("AppShort"), "DownloadUpdate");
        dialog.ShowDialog();
        // Only an explicit true result continues; a null result from closing without a choice, or
        // false, ends the offer.
        if (!CanUseHomeControl() || dialog.DialogResult is not (true or false)) return;
        if (dialog.DialogResult is not true) return;

        // Both SkipUpdate and SilenceUpdate are reset once the user accepts and before any
        // download starts, so they stay reset even if the download fails.
        model.Service.SkipUpdate = false;
        model.Service.SilenceUpdate = false;
        // One token source covers both the download and the install and is disposed when the
        // method returns.
        using var downloadScope = new CancellationTokenSource();
        if (!CanUseHomeControl()) return;
        dialog.SetStatus(L.T("DownloadUpdate"));
        bool downloaded = await model.RunAsync(new ClientRequest(ClientAction.DownloadUpdate), downloadScope.Token);
        if (dialog.DialogResult is not (true or false) || !CanUseHomeControl()) return;
        if (!downloaded)
        {
            AppDialog.Show(this, L.T("DownloadUpdateFail"), L.T("CheckUpdate"));
            return;
        }

        dialog.SetStatus(L.T("ApplyUpdateProgress"));
        // The completion is marshalled to the UI thread because it closes the model and shows a
        // dialog.
        bool result = await model.RunAsync(new ClientRequest(ClientAction.InstallUpdate), downloadScope.Token);
        // Dispatcher.Invoke runs the block synchronously on the UI thread: the message is set, the
        // view model disposed, then the completion dialog shown. A failed install instead clears
        // the dialog status and reports the failure.
        if (result) Dispatcher.Invoke(() =>
        {
            model.ShowMessage(L.T("CheckUpdateOk"));
            model.Dispose();
            AppDialog.Show(this, L.T("CheckUpdateOk"), L.T("CheckUpdate"));
        });
        if (!result)
        {
            dialog.SetStatus("");
            AppDialog.Show(this, L.T("ApplyUpdateFail"), L.T("CheckUpdate"));
        }
    }

    private void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Besides the usual window checks, diagnostics stay closed while the quick-start overlay
        // is showing.
        if (!initialized || windowClosed || !IsVisible || !IsEnabled ||
            model.IsBusy || quickStart.Overlay != null)
        {
            return;
        }

        new DiagnosticsWindow(this, model).ShowDialog();
    }

    private async void Setting_Click(object sender, RoutedEventArgs e)
    {
        // For a signed-in account the user confirms, the connection is dropped through
        // TryDisconnectForSettings, and the flow goes on only if that succeeded and the same
        // account is still signed in.
        if (!CanUseHomeControl()) return;
        if (model.State.IsAuthenticated)
        {
            if (!Confirm(L.T("ProfileEditTitle"), L.T("ProfileEditConfirm"))) return;
            string settingsIdentity = model.State.AutomationAccountIdentity;
            bool settingsSameAccount() => model.State.IsAuthenticated &&
                                          SameIdentity(settingsIdentity, model.State.AutomationAccountIdentity);
            if (!await model.TryDisconnectForSettings(settingsSameAccount)) return;
            if (!settingsSameAccount() || !CanUseHomeControl()) return;
        }

        // For a signed-in account, the page is shifted up 37 and made taller (212 instead of 175)
        // to fit the extra controls.
        double y = model.State.IsAuthenticated ? -37 : 0;
        double height = !model.State.IsAuthenticated ? 175 : 212;
        var service = model.Service;
        var nodeSource = model.NodeSource;
        var password = new PasswordEntry();
        // Pairs the node source token with the revealed service password to build the credential
        // handed to the login page.
        var token = HandleComparison.RevealText(service.PasswordHandle, value => new Credential(nodeSource.Token, value));
        var auth = new LoginPage(this, y, height, password, token);
        if (model.State.IsAuthenticated) auth.NodeModesButton.Click += (_, _) => service.ShowPanel = !service.ShowPanel;
        // Without a signed-in account only the credentials form is shown. Its handles are
        // destroyed right after the dialog closes and no restart happens.
        if (!model.State.IsAuthenticated)
        {
            // Cancel closes the page with DialogResult unset, so ShowDialog does not return true;
            // OK sets it to true.
            auth.CancelButton.Click += (_, _) => auth.Close();
            auth.OkButton.Click += (_, _) => auth.DialogResult = true;
            // The entry's handle and the service password are revealed together. When
            // HandleComparison.Equal finds them equal, the original text fills the field,
            // otherwise the entry's own value does. Only after OK are the username copied back and
            // password.Assign called with the service handle; the callback's result is not used
            // here.
            CredentialHandling.Reveal(password.Handle,
                preserved => HandleComparison.RevealText(service.PasswordHandle,
                    original =>
                    {
                        auth.Username = service.Username;
                        auth.Password = HandleComparison.Equal(preserved, service.PasswordHandle) ? original : preserved.Value;
                        auth.PasswordFocus();
                        if (auth.ShowDialog() != true) return false;
                        service.Username = auth.Username;
                        password.Assign(service.PasswordHandle);
                        return true;
                    }));
            // The handles are read before Close and destroyed after it, and the method ends with
            // no restart.
            var authHandles = auth.SecurityHandles;
            auth.Close();
            CredentialHandling.DestroyTracked(authHandles);
            return;
        }
        var general = new TabControl();
        var proxies = new TabControl();
        auth.Menu.Items.Add(new TabItem { Header = L.T("Mode"), Content = general });
        auth.Menu.Items.Add(new TabItem { Header = L.T("Node"), Content = proxies });
        // The node tab holds the source list and the node list that RefreshProxyTabs fills.
        proxies.Items.Add(new TabItem { Header = L.T("NodeSources"), Content = new StackPanel() });
        proxies.Items.Add(new TabItem { Header = L.T("Nodes"), Content = new Border { Child = new StackPanel() } });
        // The three items follow the order Rule, Global, Direct, and the same order finds the
        // selection; a mode outside the three makes IndexOf return -1, leaving nothing selected.
        var mode = new ComboBox { Height = LoginPage.ItemHeight, FontSize = 15, Width = 112, Margin = new Thickness(0, -3, 0, -3) };
        mode.Items.Add(new ComboBoxItem { Content = L.T(ProxyMode.Rule) });
        mode.Items.Add(new ComboBoxItem { Content = L.T(ProxyMode.Global) });
        mode.Items.Add(new ComboBoxItem { Content = L.T(ProxyMode.Direct) });
        mode.SelectedIndex = Array.IndexOf(new[] { ProxyMode.Rule, ProxyMode.Global, ProxyMode.Direct }, service.Mode);
        // The Tun row assigns service.Tun before building its checkbox: it stays true only when it
        // was already true and the TUN service state is Running, so a stopped or absent service
        // turns it false.
        general.Items.Add(new TabItem { Header = L.T("Mode"), Content = new StackPanel
        {
            Children =
            {
                auth.ModeRow(L.T("Mode"), mode), auth.CheckboxRow(L.T("ModeTun"), service.Tun = model.State.TunService?.State == TunServiceState.Running && service.Tun),
                auth.CheckboxRow(L.T("ModeLan"), service.Lan),
            },
        }});
        // Snapshots taken before the dialog opens: the existing credential, the subscriber
        // credential (null when the token or URL is blank), the configured chain URLs (empty when
        // creation fails or yields none), the active proxy source with its credential, and that
        // credential's URL, empty when there is none. The code after the dialog compares against
        // these and destroys them.
        var secureExisting = CredentialHandling.Reveal(service.PasswordHandle, value => new Credential(service.Username, value));
        Credential? secureSubscriber = string.IsNullOrWhiteSpace(nodeSource.Token) || string.IsNullOrWhiteSpace(nodeSource.Url)
            ? null : service.TryCreateCredential(nodeSource.Token, nodeSource.Url);
        var secureChains = model.TryCreateConfiguredChainUrls();
        var oldChainUrls = secureChains.Succeeded && secureChains.ProtectedUrls is { } originalChains
            ? model.ResolveConfiguredChainUrls(originalChains) : [];
        var proxySource = model.ActiveProxySource;
        var proxyCredential = model.TryCreateProxySourceCredential(proxySource);
        var oldUrl = proxyCredential?.Value ?? "";
        var editWindow = Window.GetWindow(this);
        // Rebuilds both node tabs from scratch. It passes itself as the callback to
        // NodeSubscribers and FillNodeList, so each change redraws the source list and the node
        // list.
        void RefreshProxyTabs()
        {
            var urls = (proxies.Items[0] as TabItem)?.Content as StackPanel;
            var list = (proxies.Items[1] as TabItem)?.Content as Border;
            var listPanel = list?.CheckData();
            // Nothing is drawn when either tab's panel cannot be found.
            if (urls is null || listPanel is null) return;
            urls.Children.Clear();
            listPanel.Children.Clear();
            auth.NodeSubscribers(urls, nodeSource.Token, model.NodeProvider, nodeSource.SourceIndex,
                nodeSource.SourceCount, false, RefreshProxyTabs, (i, source) =>
                {
                    int count = source?.Nodes.Count ?? 0;
                    // At most MaxShown nodes are checkable: with MaxShown 50 and 120 nodes,
                    // checkable is 50. It is passed by reference, so NodeSubscriber may change it.
                    int checkable = Math.Min(nodeSource.MaxShown, count);
                    // The selected source's state comes from the live checkboxes, named by source
                    // and node index, so source 2 node 7 is found as "2n7". Other sources take
                    // their policy read-only flags, and a null source gets all three flags false.
                    SourceSelectionState state = i == nodeSource.SourceIndex
                        ? nodeSource.SelectionState(editWindow, nodeSource.RealCheckedIndexes.Count, nodeSource.IsRealLimited,
                            n => GetVisual<CheckBox>(listPanel, $"{i}n{n}"))
                        : source is null ? SourceSelectionState.FromFlags(false, false, false)
                        : SourceSelectionState.FromPolicyReadOnly(source.FlClash.ManagedPolicyReadOnly,
                            source.DualSelection.ManagedPolicyReadOnly, source.Singbox.ManagedPolicyReadOnly);
                    // The first source is always added; each later one only while the panel holds
                    // no more than MaxNodeSourceTabs children.
                    bool show = i == 0 || urls.Children.Count <= model.NodeProvider.MaxNodeSourceTabs;
                    if (show)
                        urls.Children.Add(auth.NodeSubscriber(nodeSource.Token, nodeSource.SourceCount, i, ref checkable, state,
                            v => auth.MakeSourceUrls(nodeSource.Token, nodeSource.SourceCount, v), source));
                    list!.Visibility = i == nodeSource.SourceIndex ? Visibility.Visible : Visibility.Collapsed;
                    CredentialHandling.ReuseProtected(proxySource.NodeSignature(), value =>
                        auth.NodeList(listPanel, i, value, count, nodeSource.RealNames, nodeSource.RealCheckedIndexes, nodeSource.MaxShown,
                            index =>
                            {
                                // Checking a node saves the flash anchor, checks it, then has
                                // FillNodeList update the node source fields by reference and
                                // redraw through RefreshProxyTabs.
                                editWindow?.SaveFlashAnchor(listPanel);
                                nodeSource.CheckNode(index);
                                model.FillNodeList(ref nodeSource.RealNames, ref nodeSource.RealCheckedIndexes, ref nodeSource.SourceIndex,
                                    ref nodeSource.RealLoaded, ref nodeSource.SourceCount, ref nodeSource.MaxShown, RefreshProxyTabs,
                                    ref proxySource, nodeSource.SourceSelectionToken);
                            }));
                });
        }
        RefreshProxyTabs();
        auth.OkButton.Click += (_, _) => auth.DialogResult = true;
        string latestUrl = "";
        var success = false;
        // The conditions run left to right and stop at the first false: the dialog must end with
        // OK and a username, the username and password text must be assigned, then mode, TUN and
        // LAN. A mode item whose content is not a string passes null to TryAssignMode.
        if (CredentialHandling.Reveal(password.Handle, preserved => HandleComparison.RevealText(service.PasswordHandle,
            original =>
            {
                password.Value = HandleComparison.Equal(preserved, service.PasswordHandle) ? original : preserved.Value;
                auth.Username = service.Username;
                if (auth.ShowDialog() != true || auth.Username is not { } username) return false;
                if (!service.TryAssignUsername(username) || !HandleComparison.AssignText(password.Handle, auth.Password)) return false;
                return true;
            })) && service.TryAssignMode(((ComboBoxItem?)mode.SelectedItem)?.Content as string) && service.TryAssignTun(service.Tun) &&
                 service.TryAssignLan(service.Lan))
        {
            // After the refresh, a status code other than 200 or an active proxy URL that differs
            // from the snapshot ends the method: the comparison credentials are destroyed and the
            // existing and subscriber handles replaced from current values. For example, an empty
            // old URL and a newly set one return here without applying.
            var latestState = await model.Cards.Refresh();
            latestUrl = model.ActiveProxySource.SecureUrlValue(value => value);
            if (latestState.Code != 200 || latestUrl != oldUrl)
            {
                CredentialHandling.DestroyComparisonCredentials(proxySource, proxyCredential, latestUrl);
                CredentialHandling.Reveal(service.PasswordHandle, value => CredentialHandling.ReplaceHandle(ref secureExisting, new Credential(service.Username, value)));
                if (secureSubscriber != null)
                    CredentialHandling.Reveal(nodeSource.Handle, value => CredentialHandling.ReplaceHandle(ref secureSubscriber,
                        service.TryCreateCredential(value, nodeSource.Handle)));
                return;
            }
            success = true;
        }

        var latestChains = model.TryCreateConfiguredChainUrls();
        var latestChainUrls = latestChains.Succeeded && latestChains.ProtectedUrls is not null
            ? model.ResolveConfiguredChainUrls(latestChains.ProtectedUrls)
            : oldChainUrls;
        // The chains count as changed when the lengths differ or any position holds a different
        // value, so with equal lengths a reorder also counts as a change.
        bool chainsChanged = oldChainUrls.Length != latestChainUrls.Length || oldChainUrls.Where((value, i) => value != latestChainUrls[i]).Any();
        // A node source is applied when the settings succeeded or the chains changed, and the
        // source index is above 0. A retry is wanted when they did not succeed but the active
        // proxy source is still the very same object.
        bool shouldApplyNodeSource = (success || chainsChanged) && nodeSource.SourceIndex > 0;
        bool shouldRetryNodeSource = !success && ReferenceEquals(model.ActiveProxySource, proxySource);
        bool applyRequested = false;
        try
        {
            // The account update is attempted only after success, and is asked to keep the panel
            // closed when a node source will be applied; a skipped or failed apply goes to the
            // else branch.
            bool applied = success && await model.FinishAccountUpdateFromSettings(latestUrl, keepPanelClosed: shouldApplyNodeSource);
            applyRequested = !applied && (shouldApplyNodeSource || shouldRetryNodeSource);
            if (applied)
            {
                password.DestroyAssigned();
            }
            else
            {
                // The earlier state is restored when an apply was wanted and the current
                // credential no longer equals the snapshot, or when the settings succeeded but
                // nothing needs applying. If that restore fails, an apply request refreshes the
                // snapshot from the current password, and otherwise a success destroys the
                // assigned password. The owner window is then shown and activated and the page's
                // handles destroyed.
                bool restoreExisting =
                    (applyRequested && CredentialHandling.Reveal(service.PasswordHandle,
                        value => new Credential(service.Username, value)) is {} current &&
                     !HandleComparison.Equal(current, secureExisting)) ||
                    (success && !applyRequested);
                if (restoreExisting && !model.RestoreAccountState())
                {
                    if (applyRequested)
                        CredentialHandling.Reveal(service.PasswordHandle,
                            value => CredentialHandling.ReplaceHandle(ref secureExisting, new Credential(service.Username, value)));
                    else if (success)
                        password.DestroyAssigned();
                }
                Window? restoreOwner = Window.GetWindow(this);
                auth.Close();
                restoreOwner?.Show();
                restoreOwner?.Activate();
                CredentialHandling.DestroyTracked(auth.SecurityHandles);
                return;
            }
        }
        catch
        {
            password.DestroyAssigned();
            if (!shouldApplyNodeSource && model.RestoreAccountState())
            {
                Window? restoreOwner = Window.GetWindow(this);
                auth.Close();
                restoreOwner?.Show();
                restoreOwner?.Activate();
                CredentialHandling.DestroyTracked(auth.SecurityHandles);
            }
            throw;
        }
        finally
        {
            // Runs after every path out of the try, including the early return and the rethrow, so
            // the subscriber and proxy credentials are zeroed and the chain and URL handles
            // destroyed each time.
            ZeroCredential(secureSubscriber);
            secureSubscriber = null;
            ZeroCredential(proxyCredential);
            proxyCredential = null;
            secureChains.Destroy();
            DestroyHandles(latestUrl, latestChains.ProtectedUrls, proxySource.SecurityHandles,
                proxySource.TransientKeys, oldChainUrls, latestChainUrls, auth.SecurityHandles);
        }
        // A success with nothing left to apply ends here without a restart.
        if (success && !applyRequested)
        {
            CredentialHandling.DestroyTracked(auth.SecurityHandles);
            return;
        }

        // Restart path: the tutorial and the dialog are closed and the owner window hidden (the
        // restart's shutdown closes it) before the program restarts.
        quickStart.Dispose();
        Window? owner = Window.GetWindow(this);
        auth.Close();
        owner?.Hide();
        try
        {
            // A refused draft brings the window back, with the error shown.
            if (!await new WindowsMainProcess(service).Restart()) { owner?.Show(); owner?.Activate(); }
        }
        finally
        {
            // The snapshot credentials are disposed whether the restart succeeds, fails or throws.
            if (secureExisting is not null) secureExisting.Dispose();
            if (secureSubscriber is not null) secureSubscriber.Dispose();
            secureChains.Destroy();
        }
        CredentialHandling.DestroyTracked(auth.SecurityHandles);
    }

    /// <summary>
    /// A selection that is not a string falls back to the configured mode, and choosing the applied
    /// mode does nothing. Resetting SelectedValue after a cancel raises this handler again, but
    /// that value equals AppliedMode and returns at once.
    /// </summary>
    private async void ModeSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!initialized || windowClosed || !IsVisible || !IsEnabled) return;
        string value = ModeSetting.SelectedValue as string ?? model.Service.Mode;
        if (value == model.Service.AppliedMode) return;

        if (model.State.IsAuthenticated)
        {
            if (!Confirm(L.T("Mode"), L.T("ModeSettingConfirm")))
            {
                model.Service.Mode = model.Service.AppliedMode;
                ModeSetting.SelectedValue = model.Service.AppliedMode;
                return;
            }

            string settingsIdentity = model.State.AutomationAccountIdentity;
            bool settingsSameAccount() => model.State.IsAuthenticated &&
                                          SameIdentity(settingsIdentity, model.State.AutomationAccountIdentity);
            if (!await model.TryDisconnectForSettings(settingsSameAccount)) return;
            if (!settingsSameAccount()) return;
        }

        if (!model.Service.TryAssignMode(value)) return;
        if (!await new WindowsMainProcess(model.Service).Restart())
        {
            // A refused change is rolled back to the applied mode, as on cancel.
            model.Service.Mode = model.Service.AppliedMode;
            ModeSetting.SelectedValue = model.Service.AppliedMode;
            return;
        }
        // After a successful restart the tutorial is disposed and this window closes.
        quickStart.Dispose();
        Close();
    }

    private async void PortSetting_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter applies; marking the key handled stops it from travelling further up the
        // element tree.
        if (!initialized || windowClosed || !IsVisible || !IsEnabled || e.Key != Key.Enter) return;
        e.Handled = true;
        await ApplySettingsAsync();
    }

    private async void PortSetting_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!initialized || windowClosed || !IsVisible || !IsEnabled) return;
        await ApplySettingsAsync();
    }

    private async void SaveInboundSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!initialized || windowClosed || !IsVisible || !IsEnabled) return;
        await ApplySettingsAsync();
    }

    /// <summary>
    /// No checks here; ApplySettingsAsync makes its own.
    /// </summary>
    private async void ControllerPortSetting_LostFocus(object sender, RoutedEventArgs e) =>
        await ApplySettingsAsync();

    /// <summary>
    /// Shared by the port and inbound handlers. It returns early while busy or while the main
    /// process is starting, and reports a blocked mode when the LAN setting cannot be assigned.
    /// </summary>
    private async Task ApplySettingsAsync()
    {
        if (!initialized || windowClosed || !IsVisible || !IsEnabled || model.IsBusy ||
            model.Service.Status == WindowsMainProcess.Starting)
        {
            return;
        }
        if (!model.Service.TryAssignLan(model.Service.Lan))
        {
            model.ShowError(L.T("ModeApplyBlocked"));
            return;
        }

        // Text that does not parse as a ushort, such as "abc" or "70000", falls back to the
        // configured port. When both resulting ports equal the applied ones nothing happens, so
        // typing the current port again does not restart.
        ushort port = ushort.TryParse(PortSetting.Text, out ushort typedPort) ? typedPort : model.Service.Port;
        ushort controllerPort = ushort.TryParse(ControllerPortSetting.Text, out ushort typedControllerPort)
            ? typedControllerPort : model.Service.ControllerPort;
        if (port == model.Service.AppliedPort && controllerPort == model.Service.AppliedControllerPort) return;

        if (model.State.IsAuthenticated)
        {
            if (!Confirm(L.T("PortSetting"), L.T("PortChangedConfirm"))) return;
            string settingsIdentity = model.State.AutomationAccountIdentity;
            bool settingsSameAccount() => model.State.IsAuthenticated &&
                                          SameIdentity(settingsIdentity, model.State.AutomationAccountIdentity);
            if (!await model.TryDisconnectForSettings(settingsSameAccount)) return;
            if (!settingsSameAccount()) return;
        }

        if (!model.Service.TryAssignPorts(port, controllerPort)) return;
        // A refused restart returns with the window open; a successful one disposes the tutorial
        // and closes the window.
        if (!await new WindowsMainProcess(model.Service).Restart()) return;
        quickStart.Dispose();
        Close();
    }

    /// <summary>
    /// Returns false without asking when the window is hidden or disabled. Cancel is the default
    /// result, and the window is checked again afterwards, so a window hidden while the question
    /// was up counts as a refusal.
    /// </summary>
    private bool Confirm(string title, string text)
    {
        if (!IsVisible || !IsEnabled) return false;
        var result = AppDialog.Show(this, text, title, MessageBoxButton.OKCancel, MessageBoxImage.Question,
            MessageBoxResult.Cancel);
        return IsVisible && IsEnabled && result == MessageBoxResult.OK;
    }

    /// <summary>
    /// Walks up the visual tree from the click's source until it finds a DataGridRow. The walk
    /// stops at the first element that is not a Visual: a click reported on a Run inside a
    /// TextBlock, a content element, returns false.
    /// </summary>
    private static bool IsRowClick(object source)
    {
        for (DependencyObject? current = source as DependencyObject; current is not null; current = current is Visual
                 ? VisualTreeHelper.GetParent(current) : null)
            if (current is DataGridRow) return true;
        return false;
    }
}

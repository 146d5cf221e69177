/*
 * Turns clicks and selection changes on profile cards, account sections and refresh buttons into
 * model work, mostly by building a ClientRequest and awaiting model.RunAsync. Most handlers check
 * guards such as CanUseHomeControl, CanUseAccountPage or a resolved profile card first, and return
 * silently when one fails. Several buttons toggle, starting a refresh or cancelling it depending
 * on current state. Website-return refresh and login share window fields that admit only one run
 * at a time.
 */
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Authorization.AppCapabilityAccess;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using QRCoder;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;
#pragma warning disable CA2007, WFDEV002

namespace Dordator.Client;

public partial class MainWindow
{
    private async void OnProfileSelectionChanged(object sender, RoutedEventArgs e)
    {
        // The nodes editor opens only for an unmanaged, active card whose Id matches the profile
        // currently selected in state.
        if (SelectProfileCard(sender, out var profile) && !profile.IsManaged &&
            profile.IsActive && model.State.ProfileId == profile.Id)
        {
            await ProfileEditors.OpenNodesAsync(this, model);
        }
    }
    private async void OnEditProfile(object sender, RoutedEventArgs e)
    {
        if (!SelectProfileCard(sender, out var profile) || profile.IsManaged)
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = L.T(U.ExportProfile),
            FileName = U.ExportProfileFileName,
            Filter = L.T(U.ProfileZipFilter),
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true
        };
        // CanUseHomeControl is checked after the modal dialog closes because state may have
        // changed while it was open.
        if (dialog.ShowDialog(this) != true || !CanUseHomeControl())
        {
            return;
        }
        // The card's profile was captured before the dialog, so it is re-read from current state.
        // A missing profile, a profile now managed, or a different Revision aborts with an error
        // instead of exporting stale data. ExpectedProfileRevision carries the checked revision
        // along with the request.
        var selected = model.State.Profiles.FirstOrDefault(item => item.Id == profile.Id);
        if (selected == null || selected.IsManaged || selected.Revision != profile.Revision)
        {
            model.ShowError(L.T(U.ProfileRequestRevisionChanged));
            return;
        }
        await model.RunAsync(
            new ClientRequest(Client.UI.ClientAction.ExportProfile)
            {
                Id = selected.Id,
                Text = dialog.FileName,
                ExpectedProfileRevision = selected.Revision
            });
    }
    private async void OnProfileRefresh(object sender, RoutedEventArgs e)
    {
        if (!TryGetProfileCard(sender, out var profile) || !profile.CanRefresh)
        {
            return;
        }
        // Marking the routed event handled stops further handlers up the tree from also reacting
        // to this click.
        e.Handled = true;
        // Toggle: a profile whose Id is already in RefreshingProfileIds gets a cancel request,
        // otherwise an update request.
        await model.RunAsync(new ClientRequest(
            model.State.RefreshingProfileIds.Contains(profile.Id)
                ? Client.UI.ClientAction.CancelProfileRefresh
                : Client.UI.ClientAction.UpdateProfile)
        { Id = profile.Id });
    }
    private async void OnAccountSectionChanged(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage)
        {
            return;
        }
        // Index 1 loads orders, 4 loads tickets, and 3 loads traffic records only when the host
        // holds a RecordsPanel. Any other index, including 3 without a panel, falls back to a
        // plain RunAsync with no request.
        if (AccountSections.SelectedIndex == 1)
        {
            await LoadOrdersAsync(model.State.OrdersPage);
        }
        else if (AccountSections.SelectedIndex == 4)
        {
            await LoadTicketsAsync(model.State.TicketsPage);
        }
        else if (AccountSections.SelectedIndex == 3 &&
                 TrafficRecordsHost.Content is RecordsPanel panel)
        {
            await panel.LoadAsync(model.State.TrafficPage);
        }
        else
        {
            await model.RunAsync();
        }
    }
    private async Task RefreshWebsiteReturnAsync()
    {
        // Runs only when an identity is pending, the user has left for the website, the window is
        // active, the account page is usable, and no refresh is already running.
        if (websiteReturnRefreshing ||
            websiteReturnIdentity == null ||
            !websiteReturnLeft ||
            !IsActive ||
            !CanUseAccountPage)
        {
            return;
        }
        // The pending identity and flag are cleared before any await, so a second activation
        // during the refresh finds nothing to do. websiteReturnRefreshing blocks re-entry until
        // the finally block resets it.
        var identity = websiteReturnIdentity;
        websiteReturnIdentity = null;
        websiteReturnLeft = false;
        websiteReturnRefreshing = true;
        // The linked token cancels either when websiteReturnLifetime is cancelled or after 30
        // seconds, whichever comes first.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(
            websiteReturnLifetime.Token);
        source.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // If the account identity changed meanwhile, nothing is refreshed, but the pending
            // identity has still been consumed.
            if (identity == model.State.AutomationAccountIdentity)
            {
                // On the tickets section (index 4), Text names a ticket and Id carries the
                // selected ticket's Id. Elsewhere Text names usage detail and Id is null.
                var refresh = new ClientRequest(
                    ClientAction.RefreshBusinessState)
                {
                    ExpectedAccountIdentity = identity,
                    Flag = true,
                    Text = AccountSections.SelectedIndex == 4
                        ? U.Ticket
                        : U.UsageDetail,
                    Id = AccountSections.SelectedIndex == 4 && TicketsGrid.SelectedItem is TicketItem ticket
                        ? ticket.Id
                        : null
                };
                await model.RunAsync(refresh, source.Token);
            }
        }
        finally
        {
            websiteReturnRefreshing = false;
        }
    }

    private async void OnInvitationsRefresh(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !CanUseHomeControl() || !model.State.InvitationsEnabled)
        {
            return;
        }
        await model.RunAsync(new ClientRequest(
            ClientAction.LoadAccountSection)
        {
            Id = U.InvitationTag,
            Flag = true
        });
    }

    private async void OnHomeRefresh(object sender, RoutedEventArgs e)
    {
        if (CanUseHomeControl() && model.CanRefreshSelectedNodes)
        {
            await model.RefreshSelectedNodesAsync();
        }
    }

    private async void OnOrdersRefresh(object sender, RoutedEventArgs e)
    {
        await LoadOrdersAsync(model.State.OrdersPage);
    }

    private async void OnPurchaseRefresh(object sender, RoutedEventArgs e)
    {
        // The current account identity is sent as the expected one with the request.
        await model.RunAsync(new ClientRequest(
            ClientAction.LoadPurchaseContext)
        {
            ExpectedAccountIdentity = model.State.AutomationAccountIdentity
        });
    }

    private async void OnProfilesRefresh(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl() || !model.CanRefreshProfiles)
        {
            return;
        }
        // Same toggle as the per-profile button: cancel while any refresh is running, otherwise
        // update every profile.
        await model.RunAsync(new ClientRequest(
            model.IsRefreshingProfiles
                ? ClientAction.CancelProfileRefresh
                : ClientAction.UpdateAllProfiles));
    }

    private async Task RunLoginAsync()
    {
        // A non-null loginCancellation marks a login in progress, so repeated triggers are
        // ignored.
        if (windowClosed || loginCancellation != null || model.IsBusy)
        {
            return;
        }
        using var cancellation = new CancellationTokenSource();
        loginCancellation = cancellation;
        UpdateLoginFields();
        try
        {
            // A null request is passed along with this run's token. If the token was cancelled
            // through loginCancellation, the cancellation message is shown unless the window has
            // closed.
            await model.RunAsync(null, cancellation.Token);
            if (!windowClosed && cancellation.IsCancellationRequested)
            {
                model.ShowMessage(L.T(U.LoginCancelled));
            }
        }
        finally
        {
            // The field is cleared only if it still refers to this run's source, so a source
            // stored by another run is left in place. UpdateLoginFields runs both before and after
            // so the fields reflect whether a login is in progress.
            if (ReferenceEquals(loginCancellation, cancellation))
            {
                loginCancellation = null;
            }
            UpdateLoginFields();
        }
    }

    private async void OnAccountSubscriptionUpdate(object sender, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !CanUseHomeControl() || !model.CanUpdateAccountSubscription)
        {
            return;
        }
        await model.RefreshAccountNodesAsync();
    }
}

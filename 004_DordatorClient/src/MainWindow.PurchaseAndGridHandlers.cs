/*
 * Routes mouse, keyboard and focus events from the main window's node grid, purchase page, orders
 * and tickets lists, text settings and profile cards to async helpers on the window or the view
 * model. Each async void handler first checks guards such as a row-targeted click, the busy flag
 * or page availability, then awaits a single operation. Opening purchase details works in three
 * steps. Event subscriptions are wired once, any open details are closed, and the current
 * navigation revision, email and automation identity are captured. PurchaseWindow then receives a
 * predicate built from that snapshot, which it can check later to see whether the opened details
 * are still valid.
 */
using HtmlAgilityPack;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Dordator.Client.UI;
namespace Dordator.Client;

public partial class MainWindow : Window
{
    private async void NodesIdentityInput(object sender, MouseButtonEventArgs e)
    {
        // Acts only when node cards are ready, the click hits the identity area, and the selected
        // row is the current node.
        if (NodeCardsReady() && IsNodeIdentityClick(e.OriginalSource)
            && NodesGrid.SelectedItem is NodeItem selected && model.IsCurrentNodeRow(selected)
            && await UseNodeCardAsync(selected))
            return;
    }

    private async void NodesGridClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks that don't resolve to a row are ignored.
        if (IsRowClick(e.OriginalSource))
            await SelectNodeAsync();
    }

    private async Task PurchasePlanDetails(PlanItem? plan)
    {
        if (!CanUsePurchasePage() || model.IsBusy || !plan.Available)
            return;
        // These subscriptions are added once per window, so opening details repeatedly doesn't
        // stack handlers; hiding or closing the window closes open details.
        if (!purchaseLifecycleInitialized)
        {
            purchaseLifecycleInitialized = true;
            model.PropertyChanged += PurchasePageModelChanged;
            IsVisibleChanged += (_, _) => ClosePurchaseDetails();
            Closed += (_, _) => ClosePurchaseDetails();
        }
        ClosePurchaseDetails();
        // The predicate below compares these captured values with live state. It turns false after
        // a revision change, a login in progress, a busy model, or a switch of email
        // (case-insensitive) or automation identity (exact).
        int revision = purchaseNavigationRevision;
        purchaseAccount = model.State.Email;
        purchaseIdentity = model.State.AutomationAccountIdentity;
        await PurchaseWindow.OpenAsync(
            this,
            model,
            plan,
            ShowPurchaseDetails,
            () => revision == purchaseNavigationRevision && plan.Available
                && loginCancellation is null
                && !model.IsBusy && CanUsePurchasePage()
                && string.Equals(purchaseAccount, model.State.Email, StringComparison.OrdinalIgnoreCase)
                && string.Equals(purchaseIdentity,
                    model.State.AutomationAccountIdentity, StringComparison.Ordinal));
    }

    private async void OrdersGridClick(object sender, MouseButtonEventArgs e)
    {
        if (IsRowClick(e.OriginalSource))
            await ShowOrderAsync();
    }

    private async void OrderTicketClick(object sender, RoutedEventArgs e)
    {
        // The order comes from the clicked element's DataContext; any other sender is ignored.
        if (sender is not FrameworkElement { DataContext: OrderItem order })
            return;
        // Selecting the row keeps the grid in step with the opened order window.
        OrdersGrid.SelectedItem = order;
        await OrderWindow.OpenAsync(this, model, order.Id, null, null);
    }

    private async void OrderPageButtonClick(object sender, RoutedEventArgs e)
        => await ShowOrderAsync();

    private async void OrdersFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // While updatingCommerce is set, filter changes don't reload; otherwise the list restarts
        // at page 1.
        if (!updatingCommerce)
            await LoadOrdersAsync(1);
    }

    private async void OrdersRefreshClick(object sender, RoutedEventArgs e)
    {
        if (!updatingCommerce)
            await LoadOrdersAsync(1);
    }

    private async void OrdinaryProxyClick(object sender, RoutedEventArgs e)
    {
        if (windowClosed || !model.ShowOrdinaryProxyEntry)
            return;
        // OrdinaryProxyOnce marks this connect request as a one-off ordinary proxy use.
        await model.RunAsync(new ClientRequest(ClientAction.Connect) { OrdinaryProxyOnce = true });
    }

    private async void LoginKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // The key is marked handled before the await, so Enter doesn't propagate further.
        e.Handled = true;
        await LoginAsync();
    }

    private async void TextSettingsKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        await FlushTextSettingsAsync();
    }

    private async void TextSettingsLostFocus(object sender, RoutedEventArgs e)
    {
        // Losing focus flushes only when there are changes, whereas Enter always flushes.
        if (TextSettingsHaveChanges)
            await FlushTextSettingsAsync();
    }

    private async void PageButtonClick(object sender, RoutedEventArgs e)
        => await LoadOrdersAsync(Math.Max(1, model.State.OrdersPage - 1));

    private async void TicketPageClick(object sender, RoutedEventArgs e)
    {
        // Unlike orders, ticket paging does nothing on page 1.
        if (CanUseAccountPage && model.State.TicketsPage > 1)
            await LoadTicketsAsync(model.State.TicketsPage - 1);
    }

    private async void ProfileCardEditClick(object sender, RoutedEventArgs e)
    {
        // Editing needs a card-selected profile that is active, unmanaged and editable.
        if (!SelectProfileCard(sender, out ProfileItem profile) || !profile.IsActive || profile.IsManaged
            || !ProfileEditorWindow.Editable(model, profile.Id))
            return;
        // The editor kind picks the routing rules window, the profile editor dialog, or otherwise
        // the add-node flow.
        if (profile.NodeSourceEditor == EncodedStrings.Values.RoutingEditor())
            await RoutingRulesWindow.OpenAsync(this, model);
        else if (profile.NodeSourceEditor == EncodedStrings.Values.ProfileEditor())
            ProfileEditorWindow.CreateDialog(this, model, profile, null, 2).ShowDialog();
        else
            await ProfileEditors.OpenAddNodeAsync(this, model);
    }
}

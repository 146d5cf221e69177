/*
 * Handles two home-screen actions: picking a profile in the home selector and loading one page of
 * orders. A profile change acts only when it comes from the user, names a profile other than the
 * current one, and that profile exists in the model's list. It then goes through Run with
 * ClientAction.SelectProfile. Order loading reads the filter and page size from their controls and
 * sends a LoadOrders request through the model. Afterwards it redraws the commerce view if the
 * window is still shown.
 */
using System.Runtime.CompilerServices;
using Dordator.Client.UI;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Windows.ApplicationModel.Resources.Core;
using Windows.Data.Xml.Dom;
using Windows.Globalization;
using Windows.Graphics;
using Windows.UI.Notifications;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using Windows.UI;
using ColorConverter = System.Windows.Media.ColorConverter;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Clipboard = System.Windows.Clipboard;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FileDialogCustomPlace = Microsoft.Win32.FileDialogCustomPlace;
using FontStyle = System.Windows.FontStyle;
using FontWeight = System.Windows.FontWeight;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using SystemFonts = System.Windows.SystemFonts;
using Point = System.Windows.Point;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using OperationCanceledException = System.OperationCanceledException;
using MouseButtons = System.Windows.Forms.MouseButtons;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace Dordator.Client;

public partial class MainWindow
{
    private async void HomeProfileSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Requiring keyboard focus inside the selector means selection changes made in code, while
        // the user is not in the control, start no profile switch.
        if (!IsLoaded || !CanUseHomeControl() || !HomeProfileSelector.IsKeyboardFocusWithin)
        {
            return;
        }
        string? id = HomeProfileSelector.SelectedValue as string;
        // The selection must be a string id that is not the current profile and matches an entry
        // in Profiles. For example, with profiles "a" and "b" and "a" current, choosing "a" or a
        // missing id does nothing, and only "b" goes on to Run.
        if (id == null || id == model.State.ProfileId || !model.State.Profiles.Any((ProfileItem profile) => profile.Id == id))
        {
            return;
        }
        await Run(ClientAction.SelectProfile, id);
    }

    private async Task LoadOrdersAsync(int page)
    {
        // No request is sent while updatingCommerce is set, the window is not usable, no account
        // is signed in, or the model is busy.
        if (updatingCommerce || !IsLoaded || !IsVisible || !IsEnabled || !model.State.IsAuthenticated || model.IsBusy)
        {
            return;
        }
        string text = (OrdersFilter.SelectedValue as string) ?? DordatorCommerceFilters.All;
        // If the page-size box has no int selected, for example when its selection is null, 20 is
        // used.
        int pageSize = OrdersPageSize.SelectedItem is int selectedPageSize ? selectedPageSize : 20;
        // Page is clamped to at least 1, so page 0 or -3 asks for page 1. The account identity is
        // read when the request is built, so the request carries the account it was started for.
        await model.RunAsync(new ClientRequest(ClientAction.LoadOrders)
        {
            Page = Math.Max(1, page),
            PageSize = pageSize,
            Text = text,
            ExpectedAccountIdentity = model.State.AutomationAccountIdentity
        }, default(CancellationToken));
        // The window may have been hidden during the await, so the commerce view is refreshed only
        // if it is still visible.
        if (IsVisible)
        {
            UpdateCommerce();
        }
    }
}

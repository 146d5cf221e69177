using System.Windows;
using System.Windows.Threading;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Client;

// The announcements' lifecycle, the login form and ticket paging state, and a profile card item.
public partial class MainWindow
{
    private AnnouncementPresentation? announcementPresentation;
    private AnnouncementWindow? announcementWindow;
    private bool closingAnnouncement;
    private bool announcementSyncQueued;

    private void InitializeAnnouncements(
        IClientController controller, AnnouncementStartupAttempt announcementStartup)
    {
        announcementPresentation = new AnnouncementPresentation(
            () => model.State, controller.FetchAnnouncementsAsync, announcementStartup);
        announcementPresentation.Changed += (_, _) => QueueAnnouncementSync();
    }

    /// <summary>
    /// Hands the current account to the presentation; the automatic showing waits until the window
    /// is initialized and no sign-in or sign-out is running.
    /// </summary>
    private void SynchronizeAnnouncements() =>
        announcementPresentation?.AccountChanged(
            initialized && !windowClosed && !model.IsChangingAnnouncementAccount);

    /// <summary>
    /// Opens the announcements window when the presentation turns visible and closes it when the
    /// presentation hides; deferred so that it never runs inside the presentation's own event.
    /// </summary>
    private void QueueAnnouncementSync()
    {
        if (windowClosed || announcementSyncQueued) return;
        announcementSyncQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            announcementSyncQueued = false;
            if (windowClosed || closingAnnouncement || announcementPresentation is not { } presentation)
                return;
            if (!presentation.IsVisible)
            {
                announcementWindow?.Close();
                return;
            }
            if (announcementWindow is not null || !IsVisible) return;
            var popup = new AnnouncementWindow(this, presentation);
            var interaction = new AnnouncementPopupInteraction { popup = popup, owner = this };
            popup.Closing += interaction.OnClosing;
            popup.Closed += interaction.OnClosed;
            announcementWindow = popup;
            popup.Show();
        }));
    }

    private void DisposeAnnouncements()
    {
        announcementWindow?.Close();
        announcementWindow = null;
        announcementPresentation?.Dispose();
        announcementPresentation = null;
    }

    private long TicketLastPage =>
        model.State.TicketsTotal <= 0 ? 1
            : (model.State.TicketsTotal - 1) / Math.Max(1, model.State.TicketsPageSize) + 1;

    /// <summary>The tickets page label and buttons, as UpdateCommerce sets those of the orders.</summary>
    private void UpdateTicketPaging()
    {
        TicketsPageLabel.Text = L.F(L.PageCounter, model.State.TicketsPage, TicketLastPage);
        PreviousTickets.IsEnabled = model.State.IsAuthenticated && model.State.TicketsPage > 1;
        NextTickets.IsEnabled = model.State.IsAuthenticated && model.State.TicketsPage < TicketLastPage;
    }

    /// <summary>
    /// While a sign-in runs the fields are locked and the waiting panel with its stop button shows;
    /// the hint under the email tells what is wrong with the typed address.
    /// </summary>
    private void UpdateLoginFields()
    {
        bool waiting = loginCancellation is not null;
        string email = LoginEmail.Text.Trim();
        LoginWaitingPanel.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        LoginEmail.IsEnabled = LoginPassword.IsEnabled = RememberLoginSetting.IsEnabled = !waiting;
        LoginEmailHint.Text = email.Length == 0 ? S.None
            : AuthenticationWindow.EmailValidationMessage(email) ?? S.None;
        LoginSubmitButton.IsEnabled = !waiting && model.CanInteract;
    }

    private bool TryReadLoginFields(out string email, out string password)
    {
        email = LoginEmail.Text.Trim();
        password = LoginPassword.Password;
        if (!CanUseHomeControl() || loginCancellation is not null) return false;
        if (AuthenticationWindow.EmailValidationMessage(email) is { } invalid)
        {
            model.ShowError(invalid);
            return false;
        }
        if (password.Length > 0) return true;
        model.ShowError(L.T(baa.dli.aSS()));
        return false;
    }

    /// <summary>
    /// A language change made anywhere (the tray menu too) rebuilds the window's texts, as the
    /// window's own language menu does.
    /// </summary>
    private void RefreshAutomationLinks(object? sender, EventArgs e) => model.RefreshLanguage();

    private void ProfileCardUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (SelectProfileCard(sender, out ProfileItem profile) && profile.CanRefresh)
            UpdateProfile_Click(sender, e);
    }
}

/*
 * Lets the main window attach an image to a ticket form: the user picks a file, the bytes are
 * prepared and uploaded under the expected account identity, and a "Screenshot:" link line is
 * appended to a form field. Each step is skipped once the window has closed, the form is hidden or
 * the account has changed. The same partial class also starts the window once it loads and handles
 * the profile and commission buttons.
 */
using System.Windows;
using Microsoft.Win32;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client;

public partial class MainWindow
{
    private struct WindowMonitorInfo
    {
        public int Size;
        public WindowRect Monitor;
        public WindowRect Work;
        public uint Flags;
    }

    // Uploads a chosen image and appends its link to the given form field, as long
    // as the form and the account it was opened for are still current.
    private async Task AttachTicketImageAsync(FormDialog form, string field, string identity, Func<bool> sameAccount)
    {
        // Checked again after the file dialog and after each await, because the window, form or
        // account can change while the user or the network is busy.
        bool StillCurrent() => !windowClosed && form.IsVisible && sameAccount();

        if (!StillCurrent()) return;
        var dialog = new OpenFileDialog
        {
            Title = L.T("ticket.imageDialogTitle"),
            Filter = L.T("ticket.imageDialogFilter"),
            CheckFileExists = true
        };
        if (dialog.ShowDialog(form) != true || !StillCurrent()) return;
        form.SetStatus(L.T("ticket.preparingImage"));
        var image = await TicketImagePreparation.PrepareAsync(dialog.FileName);
        try
        {
            if (!StillCurrent()) return;
            form.SetStatus(L.T("ticket.uploadingImage"));
            var uploaded = await model.RunAsync(new ClientRequest(ClientAction.UploadTicketImage)
            {
                ImageData = image,
                MimeType = "image/png",
                ExpectedAccountIdentity = identity
            });
            // A failed upload shows the model's error, or a generic failure text, plus a suffix,
            // but only while the form is still current.
            if (!uploaded)
            {
                if (StillCurrent())
                    form.SetError((model.Error ?? L.T("client.failed")) + L.T("ticket.uploadFailedSuffix"));
                return;
            }
            if (!StillCurrent()) return;
            var link = SupportDestination.Https(model.State.LastUploadedTicketImage);
            // Accepts only a non-null link with an empty fragment; anything else is reported as an
            // invalid link.
            if (link is not { Fragment.Length: 0 })
            {
                form.SetError(L.T("ticket.invalidImageLink"));
                return;
            }
            var text = form.Value(field);
            // Puts the link on its own line: "abc" becomes "abc\nScreenshot: <link>\n", while
            // empty text or text ending in a newline gets no extra newline first.
            form.SetValue(field, string.Concat(
                text,
                text.Length == 0 || text.EndsWith('\n') ? "" : "\n",
                "Screenshot: ",
                link.AbsoluteUri,
                "\n"));
            form.SetStatus(L.T("ticket.imageAttached"));
        }
        finally
        {
            // The prepared bytes are zeroed on every exit after preparation, including early
            // returns and exceptions.
            Array.Clear(image);
        }
    }

    private async void UseProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = SelectedProfile();
        if (profile == null) return;
        await Run(ClientAction.SelectProfile, profile.Id);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshStartupAsync();
        // Stops if the window closed during the startup refresh, so nothing below runs and
        // initialized stays false.
        if (windowClosed) return;
        initialized = true;
        quickStart.Initialize();
        await LoadVisibleAccountSectionAsync(true);
        SynchronizeAnnouncements();
        // The latency timer is started before the first automatic attempt is awaited.
        automaticLatency.Start();
        await TryAutomaticLatencyAsync();
    }

    private async void CommissionButton_Click(object sender, RoutedEventArgs e)
    {
        await CommissionWindow.OpenAsync(this, model, true);
    }
}

using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client;

// The password dialog's state, the ticket reply's image upload, the browser and the credential handles.
public partial class MainWindow
{
    /// <summary>The password dialog's state: the window, the same-account check and the identity it opened for.</summary>
    private sealed partial class PasswordChangeInteraction
    {
        public MainWindow owner = null!;
        public Func<bool> targetMatches = null!;
        public string identity = null!;
    }

    /// <summary>
    /// Uploads the images picked in the ticket reply dialog, one after another, while the session
    /// that opened it is current, and returns the addresses the service gave them. A failed or
    /// refused image is left out and reported.
    /// </summary>
    private async Task<IReadOnlyList<string>> UploadTicketImageInAttachmentContextAsync(
        IReadOnlyList<string> images, string identity, Func<bool> currentSession)
    {
        var addresses = new List<string>();
        foreach (string path in images)
        {
            if (!currentSession()) break;
            byte[] prepared = [];
            try
            {
                prepared = await TicketImagePreparation.PrepareAsync(path);
                if (!currentSession()) break;
                // Images are sent as JPEG, the form the preparation step produces.
                bool uploaded = await model.RunAsync(new ClientRequest(ClientAction.UploadTicketImage)
                {
                    ImageData = prepared,
                    MimeType = "image/jpeg",
                    ExpectedAccountIdentity = identity,
                });
                if (!currentSession()) break;
                if (uploaded && TicketAttachmentImage.Address(model.State.LastUploadedTicketImage) is { } address)
                    addresses.Add(address.AbsoluteUri);
                else
                    model.ShowError(model.Error ?? L.T("OperationFail"));
            }
            catch (Exception exception)
            {
                model.ShowError(exception.Message);
            }
            finally
            {
                Array.Clear(prepared);
            }
        }
        return addresses;
    }

    /// <summary>Opens an address in the browser; false, with the reason, when it cannot be opened.</summary>
    private bool TryOpenWebsite(string address, out string? failureMessage)
    {
        failureMessage = null;
        try
        {
            websiteOpener(new Uri(address, UriKind.Absolute));
            return true;
        }
        catch (Exception exception) when (exception is UriFormatException or InvalidOperationException
                                              or System.ComponentModel.Win32Exception)
        {
            failureMessage = exception.Message;
            return false;
        }
    }

    /// <summary>The first element of a panel tagged with the given text, as T.</summary>
    private static T? GetVisual<T>(Panel panel, string tag) where T : FrameworkElement =>
        panel.Children.OfType<T>().FirstOrDefault(element => Equals(element.Tag, tag));

    private static void ZeroCredential(Credential? credential) => credential?.Dispose();

    /// <summary>
    /// Destroys every credential handle among the given values, alone or in a list; texts hold no
    /// handle and are left as they are.
    /// </summary>
    private static void DestroyHandles(params object?[] values)
    {
        foreach (object? value in values)
        {
            if (value is Credential credential) credential.Dispose();
            else if (value is IEnumerable<Credential> credentials) CredentialHandling.DestroyTracked(credentials);
        }
    }
}

/*
 * Builds a registration or password-reset form in the constructor; LoadAsync then reshapes it from
 * the authentication options that its first request loads through the start callback. Every
 * request, whether options, email code or submit, goes through Run, which allows one at a time and
 * disables the whole card while it waits. A one-second timer refreshes the send button from the
 * model's email-code deadline. Since the window may dispose the card while a request is in flight,
 * the code checks the disposed flag after each await and stops touching the card once it is set.
 */
using System.Windows.Media;
using System.Windows.Threading;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

/// <summary>
/// The account page's inline card for a new registration or a password reset. Its requests go
/// through the start callback the window gives it; after a successful request, or when the user goes
/// back, it raises Returned with the email so the window shows the login fields again.
/// </summary>
internal sealed class AuthenticationCard : UserControl, IDisposable
{
    private readonly MainViewModel model;
    private readonly bool reset;
    private readonly Func<ClientRequest, Task<bool>> start;
    private readonly TextBox email = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBox code = new() { MinWidth = 140, Margin = new Thickness(0, 0, 10, 0) };
    private readonly Button sendCode = new() { MinWidth = 110 };
    private readonly StackPanel codeRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBlock codeLabel = Label("Email code");
    private readonly PasswordBox password = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly PasswordBox confirm = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBlock inviteLabel = Label("Invitation code");
    private readonly TextBox invite = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBlock website = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 0, 0, 10) };
    private readonly Button submit = new() { MinWidth = 110, IsDefault = true };
    private readonly DispatcherTimer countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set only while Run awaits the start callback; it turns away a second request and makes Back
    /// do nothing until the first one finishes.
    /// </summary>
    private bool running;
    /// <summary>
    /// Once set, Run, LoadAsync and SubmitAsync stop updating the card or raising Returned.
    /// </summary>
    private bool disposed;

    internal AuthenticationCard(MainViewModel model, bool reset, string email, Func<ClientRequest, Task<bool>> start)
    {
        this.model = model;
        this.reset = reset;
        this.start = start;
        this.email.Text = email;
        sendCode.WithText(ContentControl.ContentProperty, "Send code");
        sendCode.Click += async (_, _) => await SendCodeAsync();
        submit.WithText(ContentControl.ContentProperty, reset ? "Reset password" : "Register");
        submit.SetResourceReference(StyleProperty, "PrimaryButton");
        submit.Click += async (_, _) => await SubmitAsync();
        var back = new Button { MinWidth = 88, Margin = new Thickness(10, 0, 0, 0) }
            .WithText(ContentControl.ContentProperty, "Back to sign in");
        // Going back mid-request is ignored, so Returned is never raised while a request is still
        // pending.
        back.Click += (_, _) => { if (!running) Returned?.Invoke(this.email.Text.Trim()); };
        countdown.Tick += (_, _) => UpdateSendCode();
        codeRow.Children.Add(code);
        codeRow.Children.Add(sendCode);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(submit);
        buttons.Children.Add(back);

        var body = new StackPanel();
        body.Children.Add(new TextBlock { FontSize = 18, Margin = new Thickness(0, 0, 0, 12) }
            .WithText(TextBlock.TextProperty, reset ? "Reset the password" : "Create an account"));
        body.Children.Add(website);
        body.Children.Add(Label("Email"));
        body.Children.Add(this.email);
        body.Children.Add(codeLabel);
        body.Children.Add(codeRow);
        body.Children.Add(Label(reset ? "New password" : "Password"));
        body.Children.Add(password);
        body.Children.Add(Label("Confirm the password"));
        body.Children.Add(confirm);
        body.Children.Add(inviteLabel);
        body.Children.Add(invite);
        body.Children.Add(status);
        body.Children.Add(buttons);
        Content = new Border { Padding = new Thickness(16), Child = body };
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        // A reset never asks for an invitation code, so its label and box are hidden from the
        // start.
        inviteLabel.Visibility = invite.Visibility = reset ? Visibility.Collapsed : Visibility.Visible;
        // Sets the send button's first state; the timer only starts in LoadAsync, so until then
        // this is the only refresh.
        UpdateSendCode();
    }

    /// <summary>Raised with the email when the card is done: after a successful request or on going back.</summary>
    internal event Action<string>? Returned;

    /// <summary>True once a password reset was accepted, so the window drops the remembered login.</summary>
    internal bool PasswordResetCompleted { get; private set; }

    /// <summary>
    /// Loads the site's registration requirements and shapes the card by them: the email code row
    /// only where a code is required (always for a reset), the invitation code as required or
    /// optional, and a note instead of the form where registration happens on the website.
    /// </summary>
    internal async Task LoadAsync()
    {
        if (disposed) return;
        await Run(new ClientRequest(ClientAction.LoadAuthenticationOptions));
        if (disposed) return;
        var options = model.State.AuthenticationOptions;
        // The code row is hidden only when registration options were loaded and EmailCodeRequired
        // is explicitly false. For example, a failed load leaves options null, which keeps the row
        // shown.
        var codeRequired = reset || options?.EmailCodeRequired != false;
        codeLabel.Visibility = codeRow.Visibility = codeRequired ? Visibility.Visible : Visibility.Collapsed;
        if (!reset && options is not null)
        {
            inviteLabel.Bind(TextBlock.TextProperty, options.InviteRequired ? "Invitation code" : "Invitation code (optional)");
            if (options.RequiresWebRegistration)
            {
                website.Bind(TextBlock.TextProperty, "Accounts are created on the website: {0}", options.WebsiteUrl);
                website.Visibility = Visibility.Visible;
                // Only the submit button is disabled here; Run re-enables the card as a whole, so
                // this setting survives later requests.
                submit.IsEnabled = false;
            }
        }
        // Starting the timer here means the countdown runs only after the options load has been
        // attempted.
        countdown.Start();
    }

    private async Task SendCodeAsync()
    {
        var address = email.Text.Trim();
        if (AuthenticationWindow.EmailValidationMessage(address) is { } invalid)
        {
            status.Text = invalid;
            return;
        }
        // Flag carries reset, the same purpose flag UpdateSendCode uses to look up the deadline
        // for this address.
        await Run(new ClientRequest(ClientAction.SendEmailCode) { Text = address, Flag = reset });
        // Refreshes at once so the new cooldown shows without waiting for the next tick.
        UpdateSendCode();
    }

    private async Task SubmitAsync()
    {
        var address = email.Text.Trim();
        var options = model.State.AuthenticationOptions;
        // The checks run in order and only the first failure is shown. The code is required only
        // while its row is visible, and the invitation only for a registration whose options say
        // it is required.
        var message = AuthenticationWindow.EmailValidationMessage(address)
            ?? (codeRow.Visibility == Visibility.Visible && code.Text.Trim().Length == 0 ? L.T("Enter the email code.") : null)
            ?? (password.Password.Length == 0 || password.Password != confirm.Password ? L.T("Enter the same password twice.") : null)
            ?? (!reset && options?.InviteRequired == true && invite.Text.Trim().Length == 0 ? L.T("Enter the invitation code.") : null);
        if (message is not null)
        {
            status.Text = message;
            return;
        }
        var request = new ClientRequest(reset ? ClientAction.ResetPassword : ClientAction.Register)
        {
            Text = address,
            Secret = password.Password,
            SecondaryText = code.Text.Trim(),
            Id = reset || invite.Text.Trim().Length == 0 ? null : invite.Text.Trim()
        };
        // A failed request leaves the card open with the error that Run has already shown.
        if (!await Run(request) || disposed) return;
        // Set before Returned is raised, so the handler can already read whether a reset
        // succeeded.
        PasswordResetCompleted = reset;
        Returned?.Invoke(address);
    }

    /// <summary>Runs one request at a time; a failure shows the model's error on the card.</summary>
    private async Task<bool> Run(ClientRequest request)
    {
        // A busy or disposed card reports failure without calling start.
        if (running || disposed) return false;
        running = true;
        IsEnabled = false;
        status.Text = string.Empty;
        try
        {
            var succeeded = await start(request);
            // The callback's error text is read from the model; an empty string is shown when the
            // model has none.
            if (!succeeded && !disposed) status.Text = model.Error ?? string.Empty;
            return succeeded;
        }
        finally
        {
            running = false;
            // A card disposed during the request stays disabled.
            if (!disposed) IsEnabled = true;
        }
    }

    /// <summary>The send button waits out the controller's cooldown for this email and purpose.</summary>
    private void UpdateSendCode()
    {
        var seconds = AuthenticationWindow.ResendSeconds(
            model.State.EmailCodeDeadline(email.Text.Trim(), reset), DateTimeOffset.Now);
        // Any positive number of seconds left disables the button and shows the countdown instead
        // of the send label.
        sendCode.IsEnabled = seconds == 0;
        if (seconds > 0) sendCode.Bind(ContentControl.ContentProperty, "Resend in {0} s", seconds);
        else sendCode.Bind(ContentControl.ContentProperty, "Send code");
    }

    private static TextBlock Label(string text) => new TextBlock().WithText(TextBlock.TextProperty, text);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        countdown.Stop();
        // Clears both password boxes, so the typed passwords do not stay in the disposed controls.
        password.Clear();
        confirm.Clear();
        // Dropping the subscribers ensures no later path can raise Returned after disposal.
        Returned = null;
    }
}

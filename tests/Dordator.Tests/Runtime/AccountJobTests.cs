/*
 * Sends every account request through a recording HttpMessageHandler and checks each one's path,
 * bearer header and JSON or multipart body. It then checks how an error reply in a 200 response
 * becomes a BackendException. Connect builds a ManagedClient and a PanelSession over the same
 * handler, so every request lands in Panel.Requests in call order. The last test uses a
 * ClientController with deferred connection start-up, where every account action ends at one
 * shared refusal.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Runtime;

// The account jobs the window offers: the controller routes each to its job, and each job is one
// panel request of the panel client (a panel behind an HttpMessageHandler here). The controller
// here has no panel (none is configured on Linux), so a job is seen to reach its own refusal;
// what a job leaves for its sender needs a sign-in, which can't run here (see README, Tests on Linux).
public class AccountJobTests
{
    /// <summary>
    /// One fixed identity for every ManagedClient built here.
    /// </summary>
    static readonly ClientIdentity Identity = new("dordator", "desktop-app", "1.0.0", "100");

    /// <summary>Answers every request with one reply and records the path, the session header and the body.</summary>
    sealed class Panel(HttpStatusCode status, string reply) : HttpMessageHandler
    {
        /// <summary>
        /// Filled in send order; Body is an empty array for a request without content, which the
        /// comparison below shows as "".
        /// </summary>
        internal readonly List<(string Path, string? Authorization, string? ContentType, byte[] Body)> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request without an X-Signature header fails the test inside the handler.
            Assert.True(request.Headers.Contains("X-Signature"));
            Requests.Add((request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString(),
                request.Content?.Headers.ContentType?.ToString(), request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct)));
            // Every request gets the same status and reply, so one handler can serve a whole
            // sequence of calls.
            return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }

    static (ManagedClient Client, PanelSession Session) Connect(Panel panel)
    {
        // The HttpClient wraps the recording handler, so no request leaves the process.
        var client = new ManagedClient([new Uri("https://panel.example/")], Identity, new MemoryStore(), "scope", new HttpClient(panel));
        // The session's first value, "a1", is what the authorized requests below carry as "Bearer
        // a1".
        return (client, new PanelSession("a1", "r1", null, null, client.GatewayBinding));
    }

    /// <summary>
    /// Flattens the top-level JSON object into name=value pairs in document order, so the check
    /// covers field order as well as values; e.g. {"a":"x","b":2} becomes "a=x,b=2".
    /// </summary>
    static string Fields(byte[] body) =>
        string.Join(",", JsonDocument.Parse(body).RootElement.EnumerateObject().Select(p => p.Name + "=" + p.Value));

    [Fact]
    public async Task EachAccountJobIsOnePanelRequestWithTheFieldsItsSenderGives()
    {
        var panel = new Panel(HttpStatusCode.OK, """{"data":true,"message":"ok"}""");
        var (client, session) = Connect(panel);
        using var _ = client;
        var none = CancellationToken.None;
        // The email is given with spaces around it; the expected register body shows it trimmed.
        await client.RegisterAsync(" new@example.com ", "pw", "123456", "INV", none);
        await client.ResetPasswordAsync("new@example.com", "pw2", "654321", none);
        await client.ChangePasswordAsync("pw", "pw2", session, none);
        await client.CreateInviteAsync(session, none);
        // CheckInAsync returns the panel reply, whose "message" field is read back here.
        Assert.Equal("ok", Protocol.OptionalString(await client.CheckInAsync(session, none), "message"));
        await client.NewPeriodAsync(session, none);
        // The level is passed third, but the expected body puts it between subject and message:
        // the client sets the field order.
        await client.CreateTicketAsync("Slow", "Nodes are slow", 2, session, none);
        await client.RedeemGiftCardAsync("GIFT-1", session, none);
        await client.CancelOrderAsync("T100", session, none);

        (string, string?, string)[] expected =
        [
            ("/api_gw/passport/auth/register", null, "email=new@example.com,password=pw,email_code=123456,invite_code=INV"),
            ("/api_gw/passport/auth/forget", null, "email=new@example.com,password=pw2,email_code=654321"),
            ("/api_gw/user/changePassword", "Bearer a1", "old_password=pw,new_password=pw2"),
            ("/api_gw/user/invite/save", "Bearer a1", ""),
            ("/api_gw/user/checkin", "Bearer a1", ""),
            ("/api_gw/user/newPeriod", "Bearer a1", ""),
            ("/api_gw/user/ticket/save", "Bearer a1", "subject=Slow,level=2,message=Nodes are slow"),
            ("/api_gw/user/redeemgiftcard", "Bearer a1", "giftcard=GIFT-1"),
            ("/api_gw/user/order/cancel", "Bearer a1", "trade_no=T100"),
        ];
        // Register and forget go without an Authorization header; every user request carries the
        // session's bearer token.
        Assert.Equal(expected, panel.Requests.Select(r => (r.Path, r.Authorization, r.Body.Length == 0 ? "" : Fields(r.Body))).ToArray());
    }

    [Fact]
    public async Task ATicketImageGoesUpAsAMultipartFormAndOnlyAnHttpsAddressComesBack()
    {
        // Arbitrary bytes; the test only needs them to appear unchanged in the multipart body.
        byte[] image = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        var panel = new Panel(HttpStatusCode.OK, """{"data":{"url":"https://img.wefans.org/a/b.jpg"}}""");
        var (client, session) = Connect(panel);
        using (client)
            Assert.Equal("https://img.wefans.org/a/b.jpg", await client.UploadTicketImageAsync(image, "image/jpeg", session, CancellationToken.None));
        // The upload is exactly one request.
        var (path, authorization, contentType, body) = Assert.Single(panel.Requests);
        Assert.Equal(("/api_gw/user/ticket/upload", "Bearer a1"), (path, authorization));
        Assert.StartsWith("multipart/form-data; boundary=", contentType);
        // Latin1 maps each byte to one character, so the binary image can be searched as text.
        var text = Encoding.Latin1.GetString(body);
        Assert.Contains("name=image; filename=image.jpg", text);
        Assert.Contains("Content-Type: image/jpeg", text);
        Assert.Contains(Encoding.Latin1.GetString(image), text);

        // The same upload is refused with BackendException when the returned address is plain
        // http, although the status is 200.
        var plain = new Panel(HttpStatusCode.OK, """{"data":{"url":"http://img.wefans.org/a/b.jpg"}}""");
        (client, session) = Connect(plain);
        using (client)
            await Assert.ThrowsAsync<BackendException>(() => client.UploadTicketImageAsync(image, "image/png", session, CancellationToken.None));
    }

    [Fact]
    public async Task APanelRefusalIsThrownWithThePanelsOwnMessage()
    {
        // The refusal comes with status 200, so the client must detect it from the error object,
        // not from the status.
        var panel = new Panel(HttpStatusCode.OK, """{"error":{"code":"OLD_PASSWORD","message":"The old password is wrong"}}""");
        var (client, session) = Connect(panel);
        using var _ = client;
        var refused = await Assert.ThrowsAsync<BackendException>(() => client.ChangePasswordAsync("bad", "pw2", session, CancellationToken.None));
        // Kind Response, the panel's own message text, and ConfirmedRejection set.
        Assert.Equal((BackendErrorKind.Response, "The old password is wrong", true), (refused.Kind, refused.Message, refused.ConfirmedRejection));
    }

    [Fact]
    public async Task TheWindowsAccountActionsReachTheirJobsAndRenewalKeepsItsGate()
    {
        // A fresh temp directory and NoService; deferConnectionInitialization keeps start-up from
        // connecting.
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        try
        {
            // Each action is bounded at 10 seconds so a hang fails the test instead of stalling
            // it.
            Task Run(ClientRequest request) => controller.ExecuteAsync(request, default).WaitAsync(TimeSpan.FromSeconds(10));
            ClientAction[] jobs =
            [
                ClientAction.Register, ClientAction.ResetPassword, ClientAction.ChangePassword, ClientAction.CreateInvite,
                ClientAction.CheckIn, ClientAction.CreateTicket, ClientAction.UploadTicketImage, ClientAction.RedeemGiftCard,
                ClientAction.CancelOrder, ClientAction.LoadPaymentMethods, ClientAction.CheckoutOrder,
            ];
            // No panel is configured here: each job meets the controller's refusal for that, none
            // is refused as unsupported.
            var refusals = new List<string>();
            foreach (var job in jobs)
                refusals.Add((await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new ClientRequest(job)))).Message);
            // All eleven actions produced the same message, so each reached the same shared
            // refusal and none was rejected differently.
            Assert.Single(refusals.Distinct());
            // A new period is refused while the account doesn't allow one, before any panel is asked.
            var renewal = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new ClientRequest(ClientAction.RenewPeriod)));
            // The snapshot does not allow a new period, and the renewal's message differs from the
            // shared refusal, so the gate is checked first.
            Assert.False(controller.Snapshot.AllowNewPeriod);
            Assert.NotEqual(refusals[0], renewal.Message);
            Assert.Contains("new period", renewal.Message);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }
}

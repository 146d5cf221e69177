using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Runtime;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The account jobs the window offers: the controller routes each to its job, and each job is one
// panel request of the panel client (a panel behind an HttpMessageHandler here). The controller
// here has no panel (none is configured on Linux), so a job is seen to reach its own refusal.
public class AccountJobTests
{
    static readonly ClientIdentity Identity = new("dordator", "desktop-app", "1.0.0", "100");

    /// <summary>Answers every request with one reply and records the path, the session header and the body.</summary>
    sealed class Panel(HttpStatusCode status, string reply) : HttpMessageHandler
    {
        internal readonly List<(string Path, string? Authorization, string? ContentType, byte[] Body)> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Assert.True(request.Headers.Contains("X-Signature"));
            Requests.Add((request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString(),
                request.Content?.Headers.ContentType?.ToString(), request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct)));
            return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }

    static (ManagedClient Client, PanelSession Session) Connect(Panel panel)
    {
        var client = new ManagedClient([new Uri("https://panel.example/")], Identity, new MemoryStore(), "scope", new HttpClient(panel));
        return (client, new PanelSession("a1", "r1", null, null, client.GatewayBinding));
    }

    static string Fields(byte[] body) =>
        string.Join(",", JsonDocument.Parse(body).RootElement.EnumerateObject().Select(p => p.Name + "=" + p.Value));

    [Fact]
    public async Task EachAccountJobIsOnePanelRequestWithTheFieldsItsSenderGives()
    {
        var panel = new Panel(HttpStatusCode.OK, """{"data":true,"message":"ok"}""");
        var (client, session) = Connect(panel);
        using var _ = client;
        var none = CancellationToken.None;
        await client.RegisterAsync(" new@example.com ", "pw", "123456", "INV", none);
        await client.ResetPasswordAsync("new@example.com", "pw2", "654321", none);
        await client.ChangePasswordAsync("pw", "pw2", session, none);
        await client.CreateInviteAsync(session, none);
        Assert.Equal("ok", Protocol.OptionalString(await client.CheckInAsync(session, none), "message"));
        await client.NewPeriodAsync(session, none);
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
        Assert.Equal(expected, panel.Requests.Select(r => (r.Path, r.Authorization, r.Body.Length == 0 ? "" : Fields(r.Body))).ToArray());
    }

    [Fact]
    public async Task ATicketImageGoesUpAsAMultipartFormAndOnlyAnHttpsAddressComesBack()
    {
        byte[] image = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        var panel = new Panel(HttpStatusCode.OK, """{"data":{"url":"https://img.wefans.org/a/b.jpg"}}""");
        var (client, session) = Connect(panel);
        using (client)
            Assert.Equal("https://img.wefans.org/a/b.jpg", await client.UploadTicketImageAsync(image, "image/jpeg", session, CancellationToken.None));
        var (path, authorization, contentType, body) = Assert.Single(panel.Requests);
        Assert.Equal(("/api_gw/user/ticket/upload", "Bearer a1"), (path, authorization));
        Assert.StartsWith("multipart/form-data; boundary=", contentType);
        var text = Encoding.Latin1.GetString(body);
        Assert.Contains("name=image; filename=image.jpg", text);
        Assert.Contains("Content-Type: image/jpeg", text);
        Assert.Contains(Encoding.Latin1.GetString(image), text);

        var plain = new Panel(HttpStatusCode.OK, """{"data":{"url":"http://img.wefans.org/a/b.jpg"}}""");
        (client, session) = Connect(plain);
        using (client)
            await Assert.ThrowsAsync<BackendException>(() => client.UploadTicketImageAsync(image, "image/png", session, CancellationToken.None));
    }

    [Fact]
    public async Task APanelRefusalIsThrownWithThePanelsOwnMessage()
    {
        var panel = new Panel(HttpStatusCode.OK, """{"error":{"code":"OLD_PASSWORD","message":"The old password is wrong"}}""");
        var (client, session) = Connect(panel);
        using var _ = client;
        var refused = await Assert.ThrowsAsync<BackendException>(() => client.ChangePasswordAsync("bad", "pw2", session, CancellationToken.None));
        Assert.Equal((BackendErrorKind.Response, "The old password is wrong", true), (refused.Kind, refused.Message, refused.ConfirmedRejection));
    }

    // Through the controller as a sign-in leaves it (its panel client and session in place, as
    // OrderPagingTests puts them, and the account scope the sign-in sets; the sign-in itself can't
    // run here, as its disconnect restores the proxy through the registry): each job's reply
    // reaches what its sender reads back.
    static ClientController SignedIn(PathPanel panel)
    {
        var client = new ManagedClient([new Uri("https://panel.example/")], Identity, new MemoryStore(), "scope", new HttpClient(panel));
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        void Put(string field, object value) =>
            typeof(ClientController).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(controller, value);
        var session = new PanelSession("a1", "r1", null, null, client.GatewayBinding);
        Put("backend", client);
        Put("accountSession", session);
        Put("CurrentAccountScope", ClientController.AccountScopeOf(session, "user@example.com"));
        return controller;
    }

    static Task Run(ClientController controller, ClientRequest request) => controller.ExecuteAsync(request, default).WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task TheJobsLeaveWhatTheirSendersReadBack()
    {
        var controller = SignedIn(new PathPanel());
        try
        {
            Task Run(ClientRequest request) => AccountJobTests.Run(controller, request);
            await Run(new ClientRequest(ClientAction.UploadTicketImage) { ImageData = [1, 2, 3], MimeType = "image/jpeg" });
            Assert.Equal("https://img.wefans.org/a/b.jpg", controller.Snapshot.LastUploadedTicketImage);
            // The gift card's account reread shows the account, which now allows a new period.
            await Run(new ClientRequest(ClientAction.RedeemGiftCard) { Secret = "GIFT-1" });
            Assert.True(controller.Snapshot.AllowNewPeriod);
            await Run(new ClientRequest(ClientAction.RenewPeriod));
            Assert.StartsWith("renewed", controller.Snapshot.Notice);
            string? receipt = null;
            await Run(new ClientRequest(ClientAction.CheckIn) { BackendMutationAccepted = (message, _) => receipt = message });
            Assert.Equal("+10 MB", receipt);
            // The order list reloads under a filter CommerceRules knows (its names are hidden tokens here).
            await Run(new ClientRequest(ClientAction.LoadOrders) { Page = 1, PageSize = 10, Text = Tokens.T1026 });
            await Run(new ClientRequest(ClientAction.CancelOrder) { Id = "T100" });
            Assert.Equal(("T100", (int?)2), (controller.Snapshot.OrderDetail!.Id, controller.Snapshot.OrderDetail.ServerStatus));
            // The deposit window: the context prepared for the account shown, then its order,
            // which the billing stand-in leaves unpaid.
            await Run(new ClientRequest(ClientAction.LoadDepositContext) { Id = controller.Snapshot.AutomationAccountIdentity });
            await Run(new ClientRequest(ClientAction.CreateDeposit) { Id = controller.Snapshot.DepositContext!.Id, Text = "12.50" });
            var deposit = controller.Snapshot.LastDepositMutation;
            Assert.Equal((1250L, DepositMutationOutcome.Success, "The deposit order awaits payment."), (deposit.AmountCents, deposit.Outcome, deposit.Message));
            Assert.Equal(controller.Snapshot.CreatedOrderId, deposit.TradeNo);
            // A refusal reaches the window as the thrown error (model.Error) with the panel's message.
            var refused = await Assert.ThrowsAsync<BackendException>(() => Run(new ClientRequest(ClientAction.ChangePassword) { Secret = "bad", SecondaryText = "pw2" }));
            Assert.Equal("The old password is wrong", refused.Message);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }

    // The purchase window's order after a coupon was checked for another period of the same plan:
    // the coupon is not taken for it, so the order is refused as holding an unchecked coupon, and
    // a period the plan list doesn't know is refused too.
    [Fact]
    public async Task ACheckedCouponIsTakenOnlyForItsOwnPeriod()
    {
        var controller = SignedIn(new PathPanel());
        try
        {
            await Run(controller, new ClientRequest(ClientAction.RedeemGiftCard) { Secret = "GIFT-1" });
            await Run(controller, new ClientRequest(ClientAction.VerifyCoupon) { Id = "1", Text = "SAVE", SecondaryText = "month_price" });
            Assert.Equal(("1", "month_price", "SAVE"), (controller.Snapshot.Coupon!.PlanId, controller.Snapshot.Coupon.Period, controller.Snapshot.Coupon.Code));
            await Assert.ThrowsAsync<PanelRequestException>(() => Run(controller, new ClientRequest(ClientAction.CreateOrder) { Id = "1", Text = "quarter_price", SecondaryText = "SAVE" }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Run(controller, new ClientRequest(ClientAction.CreateOrder) { Id = "1", Text = "weekly" }));
            Assert.Null(controller.Snapshot.CreatedOrderId);
            await Run(controller, new ClientRequest(ClientAction.CreateOrder) { Id = "1", Text = "month_price", SecondaryText = "SAVE" });
            Assert.NotNull(controller.Snapshot.CreatedOrderId);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }

    // The deposit window beside an unpaid order: the load publishes the order, which the window
    // offers to pay or cancel, and the deposit itself is refused while it stays unpaid.
    [Fact]
    public async Task ADepositLoadPublishesTheUnpaidOrderAndTheDepositWaitsForIt()
    {
        var panel = new PathPanel();
        panel.Replies["/api_gw/user/order/fetch"] = """{"data":[{"trade_no":"T9","status":0}],"total":1}""";
        var controller = SignedIn(panel);
        try
        {
            await Run(controller, new ClientRequest(ClientAction.RedeemGiftCard) { Secret = "GIFT-1" });
            await Run(controller, new ClientRequest(ClientAction.LoadDepositContext) { Id = controller.Snapshot.AutomationAccountIdentity });
            Assert.Equal(("T9", true), (controller.Snapshot.PendingOrder!.Id, controller.Snapshot.PendingOrder.CanCancel));
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Run(controller, new ClientRequest(ClientAction.CreateDeposit) { Id = controller.Snapshot.DepositContext!.Id, Text = "12.50" }));
            Assert.Contains("unpaid order", refused.Message);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }

    // The window's plans section with no one signed in: the panel's plan, with the fields the
    // client reads (its id and name under hidden-string keys here), is listed at its period's price.
    [Fact]
    public async Task APlanWithAPriceIsListed()
    {
        using var http = new HttpClient(new PathPanel());
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        typeof(ClientController).GetField("backend", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(controller, new ManagedClient([new Uri("https://panel.example/")], Identity, new MemoryStore(), "scope", http));
        try
        {
            await controller.ExecuteAsync(new ClientRequest(ClientAction.LoadAccountSection) { Id = baa.dli.aSR() }, default).WaitAsync(TimeSpan.FromSeconds(10));
            var plan = Assert.Single(controller.Snapshot.Plans);
            Assert.Equal(("7", "Basic", "month_price", 1000L, "月付"), (plan.Id, plan.Name, plan.PeriodCode, plan.PriceCents, plan.Period));
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }

    sealed class PathPanel : HttpMessageHandler
    {
        internal readonly Dictionary<string, string> Replies = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Replies.GetValueOrDefault(request.RequestUri!.AbsolutePath) ?? request.RequestUri!.AbsolutePath switch
            {
                "/api_gw/user/coupon/check" => """{"data":{"name":"SAVE","type":1,"value":100}}""",
                "/api_gw/passport/auth/refresh" => """{"data":{"access_token":"a2","refresh_token":"r2","expires_in":3600}}""",
                "/api_gw/user/info" => """{"data":{"email":"user@example.com","transfer_enable":0,"allow_new_period":true}}""",
                "/api_gw/user/getSubscribe" => """{"data":{"email":"user@example.com"}}""",
                "/api_gw/user/ticket/upload" => """{"data":{"url":"https://img.wefans.org/a/b.jpg"}}""",
                "/api_gw/user/checkin" => """{"data":true,"message":"+10 MB"}""",
                "/api_gw/user/newPeriod" => """{"data":true,"message":"renewed"}""",
                "/api_gw/user/order/fetch" => """{"data":[],"total":0}""",
                "/api_gw/user/order/detail" => """{"data":{"trade_no":"T100","status":2}}""",
                "/api_gw/guest/plan/fetch" => """{"data":[{"id":7,"Eb":7,"Og":"Basic","month_price":1000}]}""",
                "/api_gw/user/changePassword" => """{"error":{"code":"OLD_PASSWORD","message":"The old password is wrong"}}""",
                _ => """{"data":true}""",
            }, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task TheWindowsAccountActionsReachTheirJobsAndRenewalKeepsItsGate()
    {
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        try
        {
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
            Assert.Single(refusals.Distinct());
            // A new period is refused while the account doesn't allow one, before any panel is asked.
            var renewal = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new ClientRequest(ClientAction.RenewPeriod)));
            Assert.False(controller.Snapshot.AllowNewPeriod);
            Assert.NotEqual(refusals[0], renewal.Message);
            Assert.Contains("new period", renewal.Message);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(TimeSpan.FromSeconds(10)); }
    }
}

using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Dordator.Client.Backend;
using Dordator.Client.Runtime;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The orders page the window asks for (its paging buttons and page-size box send LoadOrders with
// Page, PageSize and the filter in Text) is the page the panel is asked for and the page the
// snapshot then holds. Signing in can't run here (ClearAccountDisplay closes a WPF window), so the
// panel client and its session are put in place as a sign-in leaves them (ClientController.36.cs:
// backend, accountSession); the panel on the other side answers by path.
public class OrderPagingTests
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    sealed class Panel : HttpMessageHandler
    {
        internal readonly List<Uri> Orders = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string json = request.RequestUri!.AbsolutePath switch
            {
                "/api_gw/passport/auth/refresh" => """{"data":{"access_token":"a2","refresh_token":"r2","expires_in":3600}}""",
                "/api_gw/user/getSubscribe" => """{"data":{"email":"user@example.com"}}""",
                "/api_gw/user/order/fetch" => """{"data":[],"total":120}""",
                _ => "{}",
            };
            if (request.RequestUri.AbsolutePath == "/api_gw/user/order/fetch") Orders.Add(request.RequestUri);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task TheRequestedOrdersPageAndSizeReachThePanelAndTheSnapshot()
    {
        var panel = new Panel();
        using var http = new HttpClient(panel);
        var client = new ManagedClient([new Uri("https://panel.example/")], new ClientIdentity("dordator", "desktop-app", "1.0.0", "100"),
            new MemoryStore(), "scope", http);
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        static void Put(ClientController controller, string field, object value) =>
            typeof(ClientController).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(controller, value);
        Put(controller, "backend", client);
        Put(controller, "accountSession", new PanelSession("a1", "r1", null, null, client.GatewayBinding));
        try
        {
            // The filter is the stand-in token CommerceRules reads as "all orders" (its names are a
            // hidden table's keys here).
            await controller.ExecuteAsync(new ClientRequest(ClientAction.LoadOrders) { Page = 3, PageSize = 50, Text = Tokens.T1026 }, default).WaitAsync(Bound);
            var asked = Assert.Single(panel.Orders);
            Assert.Contains("current=3", asked.Query);
            Assert.Contains("page_size=50", asked.Query);
            Assert.Equal((3, 50, 120L, Tokens.T1026), (controller.Snapshot.OrdersPage, controller.Snapshot.OrdersPageSize,
                controller.Snapshot.OrdersTotal, controller.Snapshot.OrdersFilter));
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }
}

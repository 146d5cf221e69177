using System.Net;
using System.Net.Http;
using System.Text;
using Dordator.Client.Backend;

namespace Dordator.Tests.Runtime;

// The orders page the window asks for (its paging buttons and page-size box send LoadOrders with
// Page and PageSize) is the page the panel client asks the panel for and the page it reads back.
// The controller's own load needs a sign-in, which can't run here (see README, Tests on Linux).
public class OrderPagingTests
{
    sealed class Panel : HttpMessageHandler
    {
        internal readonly List<Uri> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"data":[],"total":120}""", Encoding.UTF8, "application/json")
            });
        }
    }

    [Fact]
    public async Task TheRequestedOrdersPageAndSizeReachThePanel()
    {
        var panel = new Panel();
        using var client = new ManagedClient([new Uri("https://panel.example/")], new ClientIdentity("dordator", "desktop-app", "1.0.0", "100"),
            new MemoryStore(), "scope", new HttpClient(panel));
        var page = await client.OrdersAsync(3, 50, null, new PanelSession("a1", "r1", null, null, client.GatewayBinding), default);
        var asked = Assert.Single(panel.Requests);
        Assert.Equal("/api_gw/user/order/fetch", asked.AbsolutePath);
        Assert.Contains("current=3", asked.Query);
        Assert.Contains("page_size=50", asked.Query);
        Assert.Equal((3, 50, 120L), (page.Current, page.PageSize, page.Total));
    }
}

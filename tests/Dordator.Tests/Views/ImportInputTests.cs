using Dordator.Client.UI;

namespace Dordator.Tests.Views;

public class ImportInputTests
{
    [Fact]
    public void OnlyASingleAddressLineIsTakenAsASubscription()
    {
        Assert.True(ImportWindow.IsSubscriptionInput("  https://example.com/sub?token=1  "));
        Assert.False(ImportWindow.IsSubscriptionInput("https://example.com/a\nhttps://example.com/b"));
        Assert.False(ImportWindow.IsSubscriptionInput("proxies:\n  - {name: a, type: http, server: h, port: 1}"));
        Assert.False(ImportWindow.IsSubscriptionInput("not an address"));
    }
}

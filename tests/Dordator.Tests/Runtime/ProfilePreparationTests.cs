/*
 * Checks ProfilePreparation. An HTTP proxy-provider is downloaded through an injected fetch and
 * rewritten inline; bad providers are refused before any download; a vmess share link is read; and
 * a refresh downloads again while a ProviderMaterialCache batch holds a copy. The fetch delegate
 * stands in for network access and counts its calls, which shows exactly when downloads happen.
 */
using System.Text;
using System.Text.Json.Nodes;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Tests.Runtime;

public class ProfilePreparationTests
{
    /// <summary>
    /// A profile with a fresh id, an empty source address and a fixed timestamp; managed marks it
    /// as a managed profile.
    /// </summary>
    static StoredProfile Profile(string content, bool managed = false) =>
        new(Guid.NewGuid().ToString("N"), "test", content, "", managed, null!, DateTimeOffset.UnixEpoch);

    /// <summary>
    /// One HTTP provider with a custom header; other tests build their bad variants from it by
    /// string replacement.
    /// </summary>
    const string Provider = """
        proxy-providers:
          remote:
            type: http
            url: https://example.com/provider.yaml
            header:
              X-Client: [desktop]
        """;

    static Task<string> PrepareNodeSourcesAsync(StoredProfile profile, Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch) =>
        ProfilePreparation.PrepareAsync(profile, new ClientSettings(), fetch, null, default, null, new HashSet<ProviderSourceId>(), null);

    [Fact]
    public async Task HttpProviderIsFetchedWithItsHeadersAndInlined()
    {
        Uri? requested = null;
        IReadOnlyDictionary<string, string[]>? sent = null;
        var prepared = await PrepareNodeSourcesAsync(Profile(Provider), (uri, headers, _) =>
        {
            requested = uri; sent = headers;
            return Task.FromResult(Encoding.UTF8.GetBytes("payload:\n  - DOMAIN-SUFFIX,example.com\n"));
        });

        Assert.Equal("https://example.com/provider.yaml", requested!.AbsoluteUri);
        // The header arrives under a lowercased name: X-Client is sent as x-client.
        Assert.Equal(["desktop"], sent!["x-client"]);
        var remote = JsonNode.Parse(prepared)!["proxy-providers"]!["remote"]!.AsObject();
        // The provider becomes inline, with the downloaded payload copied in and its url and
        // header removed.
        Assert.Equal("inline", remote["type"]!.GetValue<string>());
        Assert.Equal("DOMAIN-SUFFIX,example.com", remote["payload"]![0]!.GetValue<string>());
        Assert.False(remote.ContainsKey("url"));
        Assert.False(remote.ContainsKey("header"));
    }

    [Fact]
    public async Task BadProvidersAreRefused()
    {
        var fetched = 0;
        Task<byte[]> Fetch(Uri uri, IReadOnlyDictionary<string, string[]>? headers, CancellationToken ct)
        {
            fetched++;
            // The entry 1 is a number, not text, so this payload always fails once it is
            // downloaded.
            return Task.FromResult(Encoding.UTF8.GetBytes("payload:\n  - 1\n"));
        }
        // A credential header, a non-HTTP address and the retired delivery field are refused before
        // anything is downloaded; so is plain HTTP for a managed profile.
        foreach (var (content, managed) in new[]
        {
            (Provider.Replace("X-Client", "Cookie"), false),
            (Provider.Replace("https://example.com/provider.yaml", "file:///etc/provider.yaml"), false),
            (Provider + "\n    delivery: push", false),
            (Provider.Replace("https://", "http://"), true),
            (Provider + "\n    format: mrs", false),
        })
            await Assert.ThrowsAsync<InvalidDataException>(() => PrepareNodeSourcesAsync(Profile(content, managed), Fetch));
        // None of the five variants reached fetch, including the one with format: mrs.
        Assert.Equal(0, fetched);
        // A downloaded payload whose entries are not all text is refused as a whole.
        await Assert.ThrowsAsync<InvalidDataException>(() => PrepareNodeSourcesAsync(Profile(Provider), Fetch));
        // The unchanged provider passes the checks and is fetched once; its numeric entry then
        // makes the whole preparation fail.
        Assert.Equal(1, fetched);
    }

    [Fact]
    public void AStandardVmessShareWithAWebSocketTransportIsRead()
    {
        var share = """{"v":"2","ps":"n","add":"example.com","port":"443","id":"b831381d-6324-4d53-ad4f-8cda48b30811","aid":"0","net":"ws","type":"none","host":"example.com","path":"/ws","tls":"tls"}""";
        var node = ProfilePreparation.ParseShareLink("vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(share)))!;

        Assert.Equal("ws", node["network"]!.GetValue<string>());
        Assert.Equal("/ws", node["ws-opts"]!["path"]!.GetValue<string>());
    }

    [Fact]
    public async Task ARefreshDownloadsAgainThoughAnEarlierPassHoldsACopy()
    {
        // The batch collects provider copies under "p"; it is disposed at the end of the test.
        using var batch = new ProviderMaterialCache.Batch(new ProviderMaterialCache(Path.GetTempPath(), null, null), "p", true);
        // The same provider serves as a rule-provider next to one inline proxy.
        var profile = Profile("proxies:\n  - {name: a, type: http, server: example.com, port: 1}\n" + Provider.Replace("proxy-providers", "rule-providers"));
        var fetched = 0;
        Task<byte[]> Fetch(Uri uri, IReadOnlyDictionary<string, string[]>? headers, CancellationToken ct)
        {
            fetched++;
            return Task.FromResult(Encoding.UTF8.GetBytes("rules: []\npayload:\n  - DOMAIN-SUFFIX,example.com\n"));
        }
        // Each pass keeps the provider's copy in the batch; the rendering after it meets the
        // configuration policy (a hidden-string stand-in), which refuses every key here.
        for (var pass = 1; pass <= 2; pass++)
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => ProfilePreparation.RefreshNodeSourcesAsync(profile, new ClientSettings(), "", Fetch, default, batch));
            Assert.Single(batch.Pending());
            // One pending copy after each pass, yet fetched equals the pass number: the copy held
            // from pass 1 did not stop the second download.
            Assert.Equal(pass, fetched);
        }
    }
}

using System.Reflection;
using System.Text.Json;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// Whether the selected profile has HTTP node sources, which the view needs before it offers a
// provider refresh. The controller is built as in ProfileNodePublishingTests (the profile store
// needs DPAPI, so the profiles are put where its load puts them).
public class NodeSourcePublishingTests
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    static StoredProfile Saved(string content) => ProfileOptionsCodec.ReadLocal(JsonSerializer.SerializeToNode(
        new StoredProfile(Guid.NewGuid().ToString(), "p", content, "", false, null!, DateTimeOffset.UtcNow))!.AsObject());

    [Fact]
    public async Task SelectionPublishesWhetherTheProfileHasHttpNodeSources()
    {
        const string Local = "proxies:\n  - {name: a, type: http, server: example.com, port: 1}\n";
        var local = Saved(Local);
        var remote = Saved(Local + "proxy-providers:\n  remote: {type: http, url: \"https://example.com/p.yaml\", path: ./p.yaml}\n");
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        typeof(ClientController).GetField("profiles", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(controller, new List<StoredProfile> { local, remote });
        try
        {
            await controller.ExecuteAsync(new ClientRequest(ClientAction.SelectProfile) { Id = remote.Id }, default).WaitAsync(Bound);
            Assert.True(controller.Snapshot.HasHttpNodeSources);
            await controller.ExecuteAsync(new ClientRequest(ClientAction.SelectProfile) { Id = local.Id }, default).WaitAsync(Bound);
            Assert.False(controller.Snapshot.HasHttpNodeSources);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }
}

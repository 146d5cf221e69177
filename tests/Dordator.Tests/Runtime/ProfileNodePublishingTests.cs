using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// What the controller publishes about the selected profile's nodes. The controller is built as in
// ClientControllerTests; since the profile store needs DPAPI, the profiles are put where the
// store's load puts them (the controller's profile list), each read back from its saved form as
// the store reads it. Deleting a profile saves the store first, so that test takes the rule it
// rests on.
public class ProfileNodePublishingTests
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static StoredProfile Saved(string name, string content) => ProfileOptionsCodec.ReadLocal(JsonSerializer.SerializeToNode(
        new StoredProfile(Guid.NewGuid().ToString(), name, content, "", false, null!, DateTimeOffset.UtcNow))!.AsObject());

    static string Nodes(params string[] names) =>
        "proxies:\n" + string.Concat(names.Select(n => $"  - {{name: {n}, type: http, server: example.com, port: 1}}\n"));

    static ClientController Controller(params StoredProfile[] profiles)
    {
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        typeof(ClientController).GetField("profiles", Private)!.SetValue(controller, profiles.ToList());
        return controller;
    }

    static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, Private | BindingFlags.Public)!.Invoke(target, args);

    static Task SelectAsync(ClientController controller, StoredProfile profile) =>
        controller.ExecuteAsync(new ClientRequest(ClientAction.SelectProfile) { Id = profile.Id }, default).WaitAsync(Bound);

    static Task DisposeAsync(ClientController controller) => Task.Run(controller.DisposeAsync).WaitAsync(Bound);

    [Fact]
    public async Task SelectionPublishesTheProfilesName()
    {
        var home = Saved("Home", Nodes("a"));
        var controller = Controller(home);
        try
        {
            await SelectAsync(controller, home);
            Assert.Equal("Home", controller.Snapshot.ProfileName);
            Assert.False(controller.Snapshot.IsManaged);
        }
        finally { await DisposeAsync(controller); }
    }

    [Fact]
    public async Task UnloadedInventoryIsTheSelectedProfiles()
    {
        var first = Saved("First", Nodes("a", "b"));
        var second = Saved("Second", Nodes("c") + "proxy-providers:\n  remote: {type: http, url: \"https://example.com/p.yaml\", path: ./p.yaml}\n");
        var controller = Controller(first, second);
        try
        {
            await SelectAsync(controller, first);
            Assert.Equal(OfflineNodeInventory.EffectiveRevision(first, controller.Snapshot.Settings), controller.Snapshot.NodeInventoryRevision);
            Assert.Equal(["a", "b"], controller.Snapshot.NodeInventoryTargets.Select(t => t.Name));
            // Without a connection the rows are the inventory's: its synthesized terminal group.
            Assert.Equal(["DIRECT", "REJECT", "a", "b"], controller.Snapshot.Nodes.Select(n => n.Name));
            Assert.Equal(Assert.Single(controller.Snapshot.NodeGrouping!.Groups).Name, controller.Snapshot.Nodes[2].Group);
            Assert.False(controller.Snapshot.HasHttpNodeSources);
            // Nothing of the profile selected before stays; whether it has HTTP node sources, which
            // the view needs before it offers a provider refresh, is the selected profile's.
            await SelectAsync(controller, second);
            Assert.Equal(OfflineNodeInventory.EffectiveRevision(second, controller.Snapshot.Settings), controller.Snapshot.NodeInventoryRevision);
            Assert.Equal(["c"], controller.Snapshot.NodeInventoryTargets.Select(t => t.Name));
            Assert.True(controller.Snapshot.HasHttpNodeSources);
        }
        finally { await DisposeAsync(controller); }
    }

    // The load the window's nodes page sends (MainViewModel.NodeInventoryRequest), on a loaded client.
    [Fact]
    public async Task AnInventoryLoadEndsWithLoadingOfferedAgain()
    {
        var home = Saved("Home", Nodes("a"));
        var controller = Controller(home);
        typeof(ClientController).GetField("loaded", Private)!.SetValue(controller, true);
        try
        {
            await SelectAsync(controller, home);
            var scope = QuickPanelScope.Capture(controller.Snapshot);
            await controller.ExecuteAsync(new ClientRequest(ClientAction.LoadNodeInventory)
            {
                Id = scope.Profile, ExpectedAccountIdentity = scope.Account,
                ExpectedProfileRevision = scope.ProfileRevision, ExpectedInventoryRevision = scope.InventoryRevision
            }, default).WaitAsync(Bound);
            Assert.Equal((false, true, false), (controller.Snapshot.IsLoadingNodeInventory, controller.Snapshot.CanLoadNodeInventory,
                controller.Snapshot.IsTestingLatency));
        }
        finally { await DisposeAsync(controller); }
    }

    [Fact]
    public async Task StoredReadingShowsAsTheNodesDelay()
    {
        var home = Saved("Home", Nodes("a", "b"));
        var controller = Controller(home);
        try
        {
            await SelectAsync(controller, home);
            var (a, b) = (controller.Snapshot.NodeInventoryTargets[0].Id, controller.Snapshot.NodeInventoryTargets[1].Id);
            // A reading as a test stores it, and a node still under test.
            var state = Call(controller, "LatencyFor", home)!;
            var url = (string)Call(state, "TestUrl", [null])!;
            var readings = (IDictionary)state.GetType().GetProperty("Readings")!.GetValue(state)!;
            readings[(a, url)] = (120, DateTimeOffset.UtcNow, false);
            ((HashSet<string>)typeof(ClientController).GetField("testingNodes", Private)!.GetValue(controller)!).Add(b);
            Call(controller, "RefreshSnapshot");

            var targets = controller.Snapshot.NodeInventoryTargets;
            Assert.Equal(((int?)120, (int?)120, false, false), (targets[0].DelayMs, targets[0].RawDelayMs, targets[0].IsLatencyStale, targets[0].IsTesting));
            Assert.Null(targets[1].DelayMs);
            Assert.True(targets[1].IsTesting);
        }
        finally { await DisposeAsync(controller); }
    }

    [Fact]
    public async Task NodeEditorListsTheProfilesNodes()
    {
        // The editor reads the profile's outbounds (see README, Known limits).
        var home = Saved("Home", Nodes("a") + "outbounds:\n  - {tag: b, type: http, server: example.com, server_port: 1}\n");
        var controller = Controller(home);
        try
        {
            await SelectAsync(controller, home);
            await controller.ExecuteAsync(new ClientRequest(ClientAction.LoadEditableNodes) { Id = home.Id }, default).WaitAsync(Bound);
            Assert.Null(controller.Snapshot.Notice);
            Assert.Equal(["b"], controller.Snapshot.EditableNodes.Select(n => n.Name));
        }
        finally { await DisposeAsync(controller); }
    }

    // Deleting saves the profile store first (DPAPI); this is what it then calls.
    [Fact]
    public async Task DeletedProfilesNodeSelectionsAreGone()
    {
        var gone = Saved("Gone", Nodes("a"));
        var kept = Saved("Kept", Nodes("b"));
        var controller = Controller(gone, kept);
        try
        {
            string Key(StoredProfile p) => JsonSerializer.Serialize(new[] { p.Id, p.AccountScope, "PROXY" });
            var field = typeof(ClientController).GetField("nodeSelections", Private)!;
            field.SetValue(controller, new Dictionary<string, string>(StringComparer.Ordinal) { [Key(gone)] = "a", [Key(kept)] = "b" });
            Call(controller, "RemoveProfileNodeSelections", gone);
            Assert.Equal([Key(kept)], ((Dictionary<string, string>)field.GetValue(controller)!).Keys);
        }
        finally { await DisposeAsync(controller); }
    }
}

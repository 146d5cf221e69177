using System.Text.Json;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The controller is built as the program builds it, over a directory of its own, except that the
// service is absent (every call fails as a closed pipe would) and the connection lifecycle is
// deferred, so disposal runs no disconnect (that restores the Windows per-user proxy setting).
// What doesn't run here: storing a profile (DPAPI), saving settings that change the ports, listeners
// or DNS (refused by CoreConfigurationPolicy, whose key list is a hidden-string stand-in) and any
// account change (ClearAccountDisplay closes the WPF support window).
public class ClientControllerTests
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);
    const string Yaml = "proxies:\n  - {name: a, type: http, server: 127.0.0.1, port: 1}\n";

    // Off the test's thread, so that even a shutdown that never yields ends in a timeout.
    static Task DisposeAsync(ClientController controller) => Task.Run(controller.DisposeAsync).WaitAsync(Bound);

    static Task RunAsync(ClientController controller, ClientRequest request) =>
        controller.ExecuteAsync(request, default).WaitAsync(Bound);

    [Fact]
    public async Task EditAndSelectionRefuseProfilesTheyDoNotHold()
    {
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        try
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(controller, new ClientRequest(ClientAction.EditProfile) { Id = "missing", Text = Yaml }));
            var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(controller,
                new ClientRequest(ClientAction.EditProfile) { Id = "missing", Text = Yaml, ExpectedAccountIdentity = "another" }));
            Assert.Equal("login_changed_retry", stale.Message);
            // A selection that names no stored profile is reported, not thrown, and selects nothing.
            await RunAsync(controller, new ClientRequest(ClientAction.SelectProfile) { Id = "missing" });
            Assert.Equal("", controller.Snapshot.ProfileId);
            Assert.NotNull(controller.Snapshot.Notice);
        }
        finally { await DisposeAsync(controller); }
    }

    // The user's Disconnect ends the intent to be connected: the launch resume record goes (the
    // proxy restore that follows reads the Windows registry and fails here).
    [Fact]
    public async Task UsersDisconnectClearsTheLaunchResumeRecord()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var record = Path.Combine(directory, ".connection-resume");
        File.WriteAllText(record, "");
        var controller = new ClientController(directory, new NoService(), deferConnectionInitialization: true);
        try
        {
            await Record.ExceptionAsync(() => RunAsync(controller, new ClientRequest(ClientAction.Disconnect)));
            Assert.False(File.Exists(record));
        }
        finally { await DisposeAsync(controller); }
    }

    // The startup load takes the saved preferences (TUN on) before its proxy restore, which reads
    // the Windows registry and fails here, as the disposal's restore does. With no connection up,
    // preferring the ordinary proxy leaves TUN off and the system proxy on.
    [Fact]
    public async Task PreferringTheOrdinaryProxyLeavesTunOff()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "preferences.json"),
            "{\"ProfileId\":\"\",\"IsGuest\":false,\"Settings\":{\"ConnectionRecoveryVersion\":1,\"TunEnabled\":true,\"SystemProxyEnabled\":false},\"UnifiedLatencyDefaults\":true,\"SchemaVersion\":1}");
        var controller = new ClientController(directory, new NoService(), deferConnectionInitialization: true);
        try
        {
            await Record.ExceptionAsync(() => controller.InitializeAsync().WaitAsync(Bound));
            Assert.True(controller.Snapshot.Settings.TunEnabled);
            await RunAsync(controller, new ClientRequest(ClientAction.PreferOrdinaryProxy));
            Assert.False(controller.Snapshot.Settings.TunEnabled);
            Assert.True(controller.Snapshot.Settings.SystemProxyEnabled);
        }
        finally { await Record.ExceptionAsync(() => DisposeAsync(controller)); }
    }

    // A session change can't be made here (see above); the refusal tried is the one every queued
    // request meets when the controller stops: it never runs.
    [Fact]
    public async Task QueuedRequestIsRefusedOnceTheControllerStops()
    {
        var fetch = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var directory = Directory.CreateTempSubdirectory().FullName;
        var controller = new ClientController(directory, new NoService(), new SystemProxyManager(directory),
            subscriptionFetcher: (_, _, _, ct) => fetch.Task.WaitAsync(ct), deferConnectionInitialization: true);
        Task holding, queued;
        try
        {
            // The download holds the gate; the import waits behind it. Had it run, the text would
            // have been refused with InvalidDataException (here by the policy stand-in).
            holding = controller.ExecuteAsync(new ClientRequest(ClientAction.ImportProfileUrl) { Text = "https://example.com/s.yaml" }, default);
            queued = controller.ExecuteAsync(new ClientRequest(ClientAction.ImportProfileText) { Text = Yaml }, default);
            Assert.False(holding.IsCompleted || queued.IsCompleted);
        }
        finally { await DisposeAsync(controller); }
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued.WaitAsync(Bound));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => holding.WaitAsync(Bound));
        Assert.Empty(controller.Snapshot.Profiles);
    }
}

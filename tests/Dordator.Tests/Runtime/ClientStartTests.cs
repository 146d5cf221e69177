/*
 * Checks start-up: MainViewModel.StartAsync must initialise the controller before its first
 * refresh, and a signed-out refresh failure must not escape. A real ClientController, once its
 * script notifications are started over a recording platform, must show a test notification.
 * SignedOutController records the calls it gets; ShownPlatform reports notifications as enabled
 * and records the ids it shows.
 */
using System.Text.Json;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The client's start as App and the main window's view model run it. The real controller's
// InitializeAsync reads the registry, so the view model's start is driven with a recording
// controller; the notification center is the project's own, over a platform that records.
public class ClientStartTests
{
    /// <summary>
    /// Caps each await so a hang fails the test instead of blocking it.
    /// </summary>
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    sealed class SignedOutController(ClientSnapshot? snapshot = null) : IClientController
    {
        public readonly List<string> Calls = [];
        public ClientSnapshot Snapshot { get; } = snapshot ?? new();
        /// <summary>
        /// The event accessors keep no handlers, so no change notice ever reaches the view model.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
        public Task InitializeAsync(CancellationToken cancellationToken = default) { Calls.Add("initialize"); return Task.CompletedTask; }
        // What the real controller's Refresh case answers a signed-out start.
        public Task RefreshAsync(CancellationToken cancellationToken = default) { Calls.Add("refresh"); throw new InvalidOperationException("not signed in"); }
        /// <summary>
        /// Any call the start path should not make throws NotSupportedException and fails the test.
        /// </summary>
        public Task ExecuteAsync(ClientRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<NodeGroupState> RefreshNodesAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<JsonElement> ReadActionAsync(long actionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    sealed class ShownPlatform : IScriptNotificationPlatform
    {
        public readonly List<Guid> Shown = [];
        /// <summary>
        /// Always Enabled, so the notification center goes ahead and shows records.
        /// </summary>
        public ScriptNotificationSystemState SystemState => ScriptNotificationSystemState.Enabled;
        public Task RefreshAsync(CancellationToken ct) => Task.CompletedTask;
        public Task ShowAsync(ScriptNotificationRecord record, string? localImagePath, DateTimeOffset? expiresAt, CancellationToken ct) { Shown.Add(record.Id); return Task.CompletedTask; }
        public Task RemoveAsync(Guid id, CancellationToken ct) => Task.CompletedTask;
        public Task RemoveAllAsync(CancellationToken ct) => Task.CompletedTask;
    }

    [Fact]
    public async Task StartInitialisesTheControllerBeforeItsFirstRefreshAndASignedOutStartIsNoError()
    {
        var controller = new SignedOutController();
        await MainViewModel.StartAsync(controller, default).WaitAsync(Bound);
        // Initialize came before refresh, and refresh's exception did not escape StartAsync.
        Assert.Equal(["initialize", "refresh"], controller.Calls);
    }

    [Fact]
    public async Task ControllerWithTheCenterAppAttachesAnswersANotificationAction()
    {
        var controller = new ClientController(Directory.CreateTempSubdirectory().FullName, new NoService(), deferConnectionInitialization: true);
        var platform = new ShownPlatform();
        try
        {
            // Notifications must be started over the platform before the test action; otherwise
            // nothing would reach ShownPlatform.
            await controller.StartScriptNotificationsAsync(platform).WaitAsync(Bound);
            await controller.ExecuteAsync(new ClientRequest(ClientAction.TestScriptNotification), default).WaitAsync(Bound);
            var record = Assert.Single(controller.Snapshot.ScriptNotifications.Records);
            // The snapshot holds exactly one record, and the platform showed that same id.
            Assert.Equal([record.Id], platform.Shown);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }
}

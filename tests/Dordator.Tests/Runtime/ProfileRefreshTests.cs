using System.Reflection;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Tests.Runtime;

// The controller is built as ClientControllerTests builds it, with a subscription fetcher. The
// profile store is encrypted with DPAPI (Windows only), so the stored profiles InitializeAsync would
// load are put in place, and a save is seen here as the store's refusal.
public class ProfileRefreshTests
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);
    const string Yaml = "proxies:\n  - {name: a, type: http, server: 127.0.0.1, port: 1}\n";
    const string Address = "https://example.com/sub.yaml";

    // Updated a day ago: due for an automatic refresh under the default interval (480 minutes).
    static readonly StoredProfile Subscription = new(Guid.NewGuid().ToString("N"), "sub", ProfilePreparation.Normalize(Yaml), Address, false, null!, DateTimeOffset.UtcNow.AddDays(-1));
    static readonly StoredProfile Local = new(Guid.NewGuid().ToString("N"), "local", ProfilePreparation.Normalize(Yaml), null!, false, null!, DateTimeOffset.UtcNow);

    static ClientController Loaded(List<(Uri, SubscriptionDownloadOptions)> fetched, string download)
        => Loaded((address, options, _) => { fetched.Add((address, options)); return Task.FromResult(download); });

    static ClientController Loaded(Func<Uri, SubscriptionDownloadOptions, CancellationToken, Task<string>> fetch, params List<StoredProfile> stored)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var controller = new ClientController(directory, new NoService(), new SystemProxyManager(directory),
            subscriptionFetcher: (address, options, _, ct) => fetch(address, options, ct),
            deferConnectionInitialization: true);
        foreach (var (name, value) in new (string, object)[] { ("profiles", stored.Count > 0 ? stored : [Subscription, Local]), ("loaded", true) })
            typeof(ClientController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(controller, value);
        return controller;
    }

    static Task RunAsync(ClientController controller, ClientRequest request) =>
        controller.ExecuteAsync(request, default).WaitAsync(Bound);

    [Fact]
    public async Task UpdateAllFetchesTheSubscriptionProfileAndSkipsTheLocalOne()
    {
        var fetched = new List<(Uri, SubscriptionDownloadOptions)>();
        var controller = Loaded(fetched, Yaml);
        try
        {
            await RunAsync(controller, new ClientRequest(ClientAction.UpdateAllProfiles));
            var (address, options) = Assert.Single(fetched);
            Assert.Equal(Address, address.AbsoluteUri);
            Assert.Same(Subscription.SubscriptionDownload, options);
            Assert.Equal(Subscription.Id, Assert.Single(controller.Snapshot.ProfileRefreshResults).ProfileId);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    [Fact]
    public async Task UpdateWithTheSameDownloadReportsUnchanged()
    {
        var controller = Loaded([], Yaml);
        try
        {
            await RunAsync(controller, new ClientRequest(ClientAction.UpdateProfile) { Id = Subscription.Id });
            Assert.Equal(new ProfileRefreshResult(Subscription.Id, ProfileRefreshOutcome.Unchanged),
                Assert.Single(controller.Snapshot.ProfileRefreshResults));
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    [Fact]
    public async Task ASecondUpdateOfTheProfileDownloadsItAgain()
    {
        var fetched = new List<(Uri, SubscriptionDownloadOptions)>();
        var controller = Loaded(fetched, Yaml);
        try
        {
            await RunAsync(controller, new ClientRequest(ClientAction.UpdateProfile) { Id = Subscription.Id });
            await RunAsync(controller, new ClientRequest(ClientAction.UpdateProfile) { Id = Subscription.Id });
            Assert.Equal(2, fetched.Count);
            Assert.Equal(ProfileRefreshOutcome.Unchanged, Assert.Single(controller.Snapshot.ProfileRefreshResults).Outcome);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    // The batch's automatic tick (every minute): an unchanged download is next due an interval on.
    [Fact]
    public async Task AnUnchangedAutomaticRefreshIsNotDueOnTheNextTick()
    {
        var fetched = new List<(Uri, SubscriptionDownloadOptions)>();
        var controller = Loaded(fetched, Yaml);
        try
        {
            await controller.RefreshDueSubscriptionsAsync().WaitAsync(Bound);
            await controller.RefreshDueSubscriptionsAsync().WaitAsync(Bound);
            Assert.Single(fetched);
            Assert.Equal(ProfileRefreshOutcome.Unchanged, Assert.Single(controller.Snapshot.ProfileRefreshResults).Outcome);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    // A subscription that answers 404: the failed refresh is next due an interval on, as an unchanged one.
    [Fact]
    public async Task AFailedAutomaticRefreshIsNotFetchedOnTheNextTick()
    {
        var fetched = 0;
        var controller = Loaded((_, _, _) => { fetched++; return Task.FromException<string>(new HttpRequestException("404")); });
        try
        {
            await controller.RefreshDueSubscriptionsAsync().WaitAsync(Bound);
            await controller.RefreshDueSubscriptionsAsync().WaitAsync(Bound);
            Assert.Equal(1, fetched);
            Assert.Equal(ProfileRefreshOutcome.Failed, Assert.Single(controller.Snapshot.ProfileRefreshResults).Outcome);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    // The window's Update button sends the cancel while the profile refreshes.
    [Fact]
    public async Task CancelReturnsBeforeASlowUpdateEndsAndCancelsIt()
    {
        var fetching = new TaskCompletionSource<CancellationToken>();
        var controller = Loaded(async (_, _, ct) => { fetching.SetResult(ct); await Task.Delay(TimeSpan.FromSeconds(6), ct); return Yaml; });
        try
        {
            var update = RunAsync(controller, new ClientRequest(ClientAction.UpdateProfile) { Id = Subscription.Id });
            var fetch = await fetching.Task.WaitAsync(Bound);
            await controller.ExecuteAsync(new ClientRequest(ClientAction.CancelProfileRefresh) { Id = Subscription.Id }, default)
                .WaitAsync(TimeSpan.FromSeconds(2));
            await update.WaitAsync(TimeSpan.FromSeconds(2));
            Assert.True(fetch.IsCancellationRequested);
            Assert.Empty(controller.Snapshot.ProfileRefreshResults);
            Assert.Empty(controller.Snapshot.RefreshingProfileIds);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    // The card's cancel of the profile being fetched in an "Update all" of three.
    [Fact]
    public async Task CancellingOneProfileOfUpdateAllLeavesItCancelledAndFetchesTheOthers()
    {
        var profiles = Enumerable.Range(0, 3).Select(n => Subscription with { Id = Guid.NewGuid().ToString("N"), SourceUrl = $"{Address}?{n}" }).ToList();
        var fetching = new TaskCompletionSource();
        var requests = new int[3];
        var controller = Loaded(async (address, _, ct) =>
        {
            var n = address.Query[^1] - '0';
            requests[n]++;
            if (n == 0) { fetching.SetResult(); await Task.Delay(Timeout.Infinite, ct); }
            return Yaml;
        }, profiles);
        try
        {
            var update = RunAsync(controller, new ClientRequest(ClientAction.UpdateAllProfiles));
            await fetching.Task.WaitAsync(Bound);
            await RunAsync(controller, new ClientRequest(ClientAction.CancelProfileRefresh) { Id = profiles[0].Id });
            await update;
            Assert.Equal([1, 1, 1], requests);
            Assert.Equal([ProfileRefreshOutcome.Cancelled, ProfileRefreshOutcome.Unchanged, ProfileRefreshOutcome.Unchanged],
                profiles.Select(p => controller.Snapshot.ProfileRefreshResults.Single(r => r.ProfileId == p.Id).Outcome));
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    [Fact]
    public async Task UpdateWhoseDownloadFailsReportsFailed()
    {
        var controller = Loaded((_, _, _) => Task.FromException<string>(new HttpRequestException("unreachable")));
        try
        {
            await RunAsync(controller, new ClientRequest(ClientAction.UpdateProfile) { Id = Subscription.Id });
            Assert.Equal(new ProfileRefreshResult(Subscription.Id, ProfileRefreshOutcome.Failed),
                Assert.Single(controller.Snapshot.ProfileRefreshResults));
            Assert.Equal("unreachable", controller.Snapshot.Notice);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    // The changed content goes to the profile store, whose DPAPI encryption doesn't run off Windows.
    [Fact]
    public async Task UpdateWithAChangedDownloadSavesIt()
    {
        var controller = Loaded([], Yaml + "  - {name: b, type: http, server: 127.0.0.1, port: 2}\n");
        try
        {
            var error = await Assert.ThrowsAnyAsync<Exception>(() =>
                RunAsync(controller, new ClientRequest(ClientAction.UpdateProfile) { Id = Subscription.Id }));
            Assert.Contains("ProfileRepository.SaveAsync", error.StackTrace);
            Assert.Empty(controller.Snapshot.ProfileRefreshResults);
        }
        finally { await Task.Run(controller.DisposeAsync).WaitAsync(Bound); }
    }

    // Another device's profile is matched to the decoded one by its id in any form, and goes on to
    // the save check, whose configuration policy (a hidden-string stand-in) refuses every key here.
    [Fact]
    public void FolderSyncMergeTakesAnotherDevicesProfileOnToTheSaveCheck()
    {
        var remote = FolderSyncArchive.Decode(System.Text.Encoding.UTF8.GetBytes($$"""
            {"version":2,"device_id":"{{Guid.NewGuid()}}","saved_at":0,"profiles":[{"dordator_record_uuid":"{{Guid.NewGuid()}}",
            "name":"remote","config_yaml":{{System.Text.Json.JsonSerializer.Serialize(Yaml)}},"modified_at_swift":1}]}
            """));
        var error = Assert.Throws<InvalidDataException>(() => FolderSyncArchive.Merge([], null, new ClientSettings(),
            new RewriteSettings(), [remote], Guid.NewGuid().ToString(), 0, false));
        Assert.Contains(nameof(ProfilePreparation.ValidateForSave), error.StackTrace);
    }
}

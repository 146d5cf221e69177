using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// The members the account refresh and the startup configuration load
// (ClientController.AccountRuntime: RefreshAccountCoreAsync, LoadStartupConfigurationAsync) call,
// on the controller's own stores, service and panel client.
public sealed partial class ClientController
{
    // ---- startup load ----

    /// <summary>The live settings (the snapshot's); setting them publishes them.</summary>
    private ClientSettings? Settings
    {
        get => Snapshot.Settings;
        set => Set(Snapshot with { Settings = value ?? Snapshot.Settings }, false);
    }

    /// <summary>The repair a locked startup preference needs, found by the startup load.</summary>
    private WindowsManagedPreferenceRepair? repair;

    /// <summary>The resume the store keeps for this run's connection.</summary>
    private ConnectionResumeRecord? durableRepositoryScope => recoveryScope;

    /// <summary>The connection resume saved by an earlier run; none when it can't be read.</summary>
    private ConnectionResumeRecord? PendingResume()
    {
        try { return ResumeStore.Load(); }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            RecordOperationFailure(error);
            return null;
        }
    }

    /// <summary>The profile store stages no update of its own, so a newer client leaves none to complete.</summary>
    private Task CompleteRepositoryUpdateAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>The profiles of this store carry no extension defaults to repair; false: nothing changed.</summary>
    private bool RepairNetEaseExtensionDefaultsOnce() => false;

    /// <summary>Takes the store's profiles in as the controller's.</summary>
    private async Task AdoptRepositoryAsync(ProfileRepository adopted, string activation, CancellationToken ct)
    {
        profiles = await adopted.LoadAsync(ct).ConfigureAwait(false);
        repository = adopted;
        UpdateProfiles();
    }

    /// <summary>
    /// Settles the startup preference lock: with no conflict the preference needs no repair, so the
    /// repair the start (.49) would run is asked only when a repair or relaxation is.
    /// </summary>
    private void LockWindowsManagedStartupPreference(bool repaired, bool relaxed)
    {
        repairStartupPreferenceLock = repaired || relaxed;
    }

    /// <summary>The text a locked preference's password starts with for a user (and machine) scope.</summary>
    private static string FormatLockedAdministratorPolicyForScope((string User, string Machine) scope) =>
        scope.User.Length == 0 ? "machine" : "user:" + scope.User + (scope.Machine.Length == 0 ? "" : "@" + scope.Machine);

    /// <summary>Writes the geo settings of the snapshot with the preferences.</summary>
    private void PersistGeoSettings() =>
        _ = IgnoreNonCriticalSyncAsync(SavePreferencesAsync(CancellationToken.None), "geo settings");

    // ---- account read ----

    private readonly SemaphoreSlim persistence = new(1, 1);
    private int testingNodeSessions;
    private readonly HashSet<string> presentedMessages = new(StringComparer.Ordinal);
    private readonly object presentedMessagesGate = new();
    private SemaphoreSlim? blocked;
    private readonly AccountRefreshWatchdog watchdog = new();
    private string? OperatorNotice { get; set; }

    /// <summary>Waits, up to <paramref name="runs"/> times, for the session operations under way to end.</summary>
    private async Task QuiesceSessionMutationsForAccountReadAsync(int runs, AuthenticationScope scope, CancellationToken ct)
    {
        for (int run = 0; run < runs; run++)
        {
            if (!await activeSessionOperations.WaitForIdleAsync(ct).ConfigureAwait(false)) return;
            CheckAuthentication(scope, ct);
        }
    }

    /// <summary>Runs work whose failure does not fail its caller: the failure is recorded.</summary>
    private async Task IgnoreNonCriticalSyncAsync(Task work, string what)
    {
        try { await work.ConfigureAwait(false); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            RecordOperationFailure(error);
        }
    }

    /// <summary>The panel keeps no password that an account read would repair.</summary>
    private Task ResetPasswordOnceAsync(PanelAccount account, CancellationToken ct) => Task.CompletedTask;

    /// <summary>The session's account is at the given traffic index (the account read last for it).</summary>
    private bool hasPolicyIndex(PanelSession session, long index) =>
        purchaseAccount is { Traffic: { } current } && ReferenceEquals(session, accountSession) && current == index;

    /// <summary>Begins a node-selection reset; latency tests started meanwhile see it running.</summary>
    private int TestingNodeSession(AuthenticationScope scope) => Interlocked.Increment(ref testingNodeSessions);

    private void EndTestingNodes(int order) => Interlocked.Decrement(ref testingNodeSessions);

    /// <summary>Shows a message as the client announcement, once for each key.</summary>
    private Task PresentMessageOnceAsync(string key, string source, string title, string body, bool persistent, AnnouncementSourceKind kind)
    {
        lock (presentedMessagesGate)
        {
            if (!presentedMessages.Add(key)) return Task.CompletedTask;
        }
        Publish(Snapshot with { ClientAnnouncement = new AnnouncementItem(title, body) });
        return Task.CompletedTask;
    }

    // ---- configuration download ----

    /// <summary>A header the account may ask its configuration to be fetched with: not one that frames or authorizes the request.</summary>
    private static bool IsSubscriptionHeader(string name) =>
        name.Length is > 0 and <= 128 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') &&
        !name.Equals("Host", StringComparison.OrdinalIgnoreCase) &&
        !name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
        !name.Equals("Connection", StringComparison.OrdinalIgnoreCase) &&
        !name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) &&
        !name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) &&
        !name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) &&
        !name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase);

    private static string ClientVersion => typeof(ClientController).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>The managed API version the operator's configuration names; none when it names none.</summary>
    private string? APIVersion => operatorConfiguration is { } configuration ? Protocol.OptionalString(configuration, "api_version") : null;

    /// <summary>The address families this machine offers.</summary>
    private static string IPMode => System.Net.Sockets.Socket.OSSupportsIPv6 ? "ipv6" : "ipv4";

    private string deviceId => Environment.MachineName;

    private static string DeviceName => Environment.MachineName;

    private static string DeviceModel => RuntimeInformation.OSArchitecture.ToString();

    private static string OperatingSystemDescription() => RuntimeInformation.OSDescription;

    /// <summary>Tells the service the client is alive.</summary>
    private Task RequestHeartbeatAsync() => service.SendAsync(new ServiceRequest(ServiceAction.Heartbeat), CancellationToken.None);

    /// <summary>Asks the service to take over queued work; it runs none, so nothing moves.</summary>
    private Task DemandServiceMigrationAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>Moves the work to the service and shows the notice the move leaves.</summary>
    private async Task PresentServiceMigrationAsync(Func<Action?, Action?, CancellationToken, Task> migrate, string adoptNotice, bool adjacentTools, CancellationToken ct)
    {
        await migrate(null, null, ct).ConfigureAwait(false);
        Publish(Snapshot with { Notice = adoptNotice });
    }

    /// <summary>Gives back the node-download lease held for the service.</summary>
    private void release() => ServiceBroker.Release(service);

    /// <summary>The saved profile rebuilt as it stands, beside the profile it replaces.</summary>
    private Task<OfflineProfileCandidate> BuildOfflineProfileCandidateAsync(StoredProfile saved, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        StoredProfile previous = profiles.FirstOrDefault(profile => profile.Id == saved.Id) ?? saved;
        return Task.FromResult(new OfflineProfileCandidate(previous, saved));
    }

    /// <summary>
    /// The account's managed profile built from the downloaded configuration, beside the profile it
    /// replaces (the same profile when there is none yet), as .33 RefreshManagedAfterSaveAsync builds it.
    /// </summary>
    private Task<(StoredProfile Previous, StoredProfile Candidate)> BuildConfigurationCandidateAsync(PanelSession session, string address,
        string source, string token, string? embeddedSecret, string overrideAccountName, CancellationToken ct, StoredProfile? downloaded)
    {
        ct.ThrowIfCancellationRequested();
        string profileId = ManagedProfileId(CurrentAccountScope);
        StoredProfile? existing = profiles.FirstOrDefault(profile => profile.Id == profileId);
        var candidate = new StoredProfile(profileId, existing?.Name ?? Snapshot.SubscriptionName, source, address, true, CurrentAccountScope, DateTimeOffset.UtcNow)
        {
            Chains = existing?.Chains ?? [],
            AccountState = downloaded?.AccountState,
            SourceViews = downloaded?.SourceViews ?? [],
            ObservedAccountName = downloaded?.ObservedAccountName,
            OpaqueToken = token.Length == 0 ? downloaded?.OpaqueToken : token,
            AccountName = overrideAccountName
        };
        return Task.FromResult((existing ?? candidate, candidate));
    }

    /// <summary>
    /// Publishes the account just read as the managed access (the account and the subscription its
    /// panel client read last) and its figures as the subscription summary the window shows.
    /// </summary>
    private void PublishAccessAndSnapshot()
    {
        if (purchaseAccount is { } account && backend?.LastSubscription is { } subscription &&
            ReferenceEquals(account.Owner, backend) && subscription.AccountName.Equals(account.Email, StringComparison.OrdinalIgnoreCase))
        {
            SetManagedAccess(account, subscription);
            ApplyAccountPresentation(account);
        }
        if (Snapshot.UploadBytes is { } uploaded && Snapshot.DownloadBytes is { } downloaded)
        {
            long used = uploaded + downloaded;
            long limit = Snapshot.TrafficTotalBytes ?? 0;
            var summary = new SubscriptionSummary(
                limit > 0 ? FormatBytes(used) + " / " + FormatBytes(limit) : FormatBytes(used),
                FormatBytes(uploaded), FormatBytes(downloaded), Snapshot.ExpiryTime ?? "Permanent", used, limit)
            {
                EstimatedResetStart = Snapshot.SubscriptionSummary?.EstimatedResetStart,
                TrafficResetDays = Snapshot.SubscriptionSummary?.TrafficResetDays
            };
            Snapshot = Snapshot with { SubscriptionUsage = summary.Usage, SubscriptionSummary = summary };
        }
        Publish(Snapshot);
    }

    private DateTimeOffset lastTrafficRefresh;

    /// <summary>The traffic was just read: the periodic refresh counts from now.</summary>
    private void ThrottlePeriodicTrafficRefresh()
    {
        lastTrafficRefresh = DateTimeOffset.UtcNow;
        EnsureManagedRefreshScheduled();
    }

    /// <summary>Marks the account as refreshed now.</summary>
    private Task onRefresh()
    {
        Set(Snapshot with { LastUpdated = DateTime.Now.ToString("HH:mm:ss") }, false);
        return Task.CompletedTask;
    }

    /// <summary>Refreshes the system proxy for the running connection after the account's configuration changed.</summary>
    private async Task RequestProxyRefreshAsync()
    {
        if (Snapshot.Phase != ConnectionPhase.Connected || !Snapshot.Settings.SystemProxyEnabled) return;
        try { _ = await EnsureFreshProxyAsync("account-refresh", CancellationToken.None, false).ConfigureAwait(false); }
        catch (Exception error) when (error is not OperationCanceledException) { RecordOperationFailure(error); }
    }

    /// <summary>Starts geo work as one of the running geo operations and keeps it in <paramref name="slot"/>.</summary>
    private Task GeoWork(HashSet<Task> operations, Func<Task> start, ref Task? slot)
    {
        Task work = start();
        Track(operations, work);
        return slot = work;
    }

    /// <summary>Starts geo work whose result is kept in <paramref name="slot"/> once it is ready.</summary>
    private Task GeoWork<T>(HashSet<Task> operations, Func<Task<T>> start, ref T? slot) where T : class
    {
        Task<T> work = start();
        Track(operations, work);
        if (work.IsCompletedSuccessfully) slot = work.Result;
        return work;
    }

    /// <summary>Keeps work among the running geo operations (under the disposal lock, as .44 does) until it ends.</summary>
    private void Track(HashSet<Task> operations, Task work)
    {
        lock (disposalLock) operations.Add(work);
        _ = work.ContinueWith(done => { lock (disposalLock) operations.Remove(done); }, TaskScheduler.Default);
    }

    /// <summary>Refreshes the geo resources the account's configuration asks for.</summary>
    private Task RunAutomaticGeoAsync(CancellationToken ct) => LoadGeoResourcesAsync(ct);

    private readonly Dictionary<string, Func<string>> pendingGeoChanges = new(StringComparer.Ordinal);

    /// <summary>Notes a geo input that changed, for the next geo refresh.</summary>
    private void PrepareGeoChange(string input, Func<string> value)
    {
        lock (pendingGeoChanges) pendingGeoChanges[input] = value;
    }

    /// <summary>Reloads the geo resources when the configuration changed a geo input.</summary>
    private async Task RequestGeoRefreshAfterConfigurationAsync()
    {
        lock (pendingGeoChanges)
        {
            if (pendingGeoChanges.Count == 0) return;
            pendingGeoChanges.Clear();
        }
        try { await LoadGeoResourcesAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception error) when (error is not OperationCanceledException) { RecordOperationFailure(error); }
    }

    /// <summary>Schedules the managed refresh again for the account's defaults.</summary>
    private Task RequestIniDefaultRefreshAsync()
    {
        EnsureManagedRefreshScheduled();
        return Task.CompletedTask;
    }

    /// <summary>Cancels the queued refreshes of the profiles the operator cancelled.</summary>
    private Task ReconcileProfileRefreshCancellationsAsync(IReadOnlyList<string> cancelled, bool preserveManualRefresh)
    {
        lock (profileRefreshSync)
        {
            foreach (string id in cancelled)
            {
                if (profileRefreshCancellations.Remove(id, out CancellationTokenSource? queued)) queued.Cancel();
                if (!preserveManualRefresh && manualProfileRefreshCancellations.Remove(id, out CancellationTokenSource? manual)) manual.Cancel();
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Saves the account's built profile and applies it (.33 RefreshManagedAfterSaveAsync).</summary>
    private async Task ApplyProfileRefreshPoliciesAsync(ManagedClient client, PanelSession session, StoredProfile candidate, string profileId,
        PanelSubscription subscription, CancellationToken ct, Task? download)
    {
        var scope = CaptureAuthentication(client);
        _ = await RefreshManagedAfterSaveAsync(false, false, () => CheckAuthentication(scope, ct), candidate.Content, subscription, ct, false).ConfigureAwait(false);
    }

    /// <summary>The profile is applied by ApplyProfileRefreshPoliciesAsync; a profile saved but not applied leaves no separate update.</summary>
    private Task ApplyIsolatedUpdateAsync(StoredProfile candidate, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>Lets the automatic subscription refresh run again after the account refresh held it.</summary>
    private Task RestoreAutomaticSubscriptionAsync(CancellationToken ct)
    {
        EnsureManagedRefreshScheduled();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks the account's nodes ready once its profile stands saved for the session still held, as
    /// .41 RefreshManagedAccountNodesAsync ends; <paramref name="started"/> receives the run.
    /// </summary>
    private Task EnsureAccountNodesAsync(Action<Task> started, PanelSession session, StoredProfile candidate, string profileId, bool ignoreInitialHelperCooldown)
    {
        Task run = Task.Run(() =>
        {
            if (!ReferenceEquals(session, accountSession) || !profiles.Any(profile => profile.Id == profileId)) return;
            Set(Snapshot with { IsAccountReady = true, AccountNodeSyncFailed = false, AccountNodeSyncIssue = null, AccountNodeSyncDetail = null }, false);
        });
        started(run);
        return run;
    }
}

/// <summary>A saved profile rebuilt without a download, and the profile it replaces.</summary>
internal sealed record OfflineProfileCandidate(StoredProfile Previous, StoredProfile Candidate);

/// <summary>
/// Told when an account refresh failed or was aborted while its panel client was current; it
/// records nothing and holds nothing, so both steps return at once.
/// </summary>
internal sealed class AccountRefreshWatchdog
{
    internal Task WriteFailureIfExpiredAsync(ManagedClient client, string reason, CancellationToken ct) => Task.CompletedTask;

    internal Task PauseWhileCurrentAsync(ManagedClient client, CancellationToken ct) => Task.CompletedTask;
}

using System.Buffers.Binary;
using System.Buffers;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading.Channels;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using IOPath = System.IO.Path;
using IONetworkInformation = System.Net.NetworkInformation;

namespace Dordator.Client.Runtime;

// Profile preparation and the MRS preparations that stop and cleanup cancel and drain.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    void CancelMrsPreparations()
    {
        CancellationTokenSource[] active;
        lock (mrsPreparationLock)
        {
            // Bumping the intent first lets work that captured the old intent see that it was
            // cancelled, even if it starts after this snapshot of sources.
            ++mrsPreparationIntent;
            // Copied under the lock so sources can be cancelled outside it. A source may already
            // be disposed by the time Cancel runs, which is why ObjectDisposedException is
            // swallowed below.
            active = [.. mrsPreparations.Keys];
        }
        foreach (CancellationTokenSource source in active)
        {
            try { source.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    async Task DrainMrsPreparationsAsync()
    {
        while (true)
        {
            Task completion;
            lock (mrsPreparationLock)
            {
                if (mrsPreparations.Count == 0)
                {
                    return;
                }
                // The dictionary is never empty here, so MinBy returns a value and the
                // null-forgiving operator holds.
                completion = mrsPreparations.Values.MinBy(pending => pending.Task.Id)!.Task;
            }
            // Waits for the pending entry with the lowest task id, then rescans, so entries added
            // while waiting are also drained. Each wait is capped at 15 seconds, and a timeout
            // throws.
            await completion.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        }
    }

    async Task StopMrsPreparationsAsync(CancellationToken ct)
    {
        // Cancel before taking the fence, so preparations holding or waiting on the fence can
        // finish and release it.
        CancelMrsPreparations();
        await profileMutationFence.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The whole drain is bounded to 15 seconds in total, on top of each per-task cap, and
            // it also stops when the caller cancels.
            bounded.CancelAfter(TimeSpan.FromSeconds(15));
            await DrainMrsPreparationsAsync().WaitAsync(bounded.Token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a drain timeout cannot leave profile mutations blocked.
            profileMutationFence.Release();
        }
        PublishMrsCleanupPending();
    }

    void PublishMrsCleanupPending()
    {
        lock (rewriteCacheStateLock)
        {
            Set(Snapshot, false);
        }
    }

    static InvalidOperationException MrsCleanupPending() =>
        new(Strings.MihomoCleanupPending);

    /// <summary>
    /// Preparation runs through WithMrsPreparationAsync so that stop and cleanup can cancel and
    /// drain it. Injected fetchers switch it to the byte-based path.
    /// </summary>
    Task<string> PrepareRuntimeAsync(StoredProfile profile, ClientSettings settings, CancellationToken ct, ProviderMaterialCache.Batch? cache = null)
        => WithMrsPreparationAsync(ct => providerBytesFetcher is null && providerFetcher is null
            ? ProfilePreparation.PrepareAsync(profile, settings, ProfilePreparation.DownloadProviderBytesAsync, mrsRuleConverter, ct, cache, routedFetch: ProviderTransport)
            : PrepareProviderBytesAsync(profile, settings, ct, cache, false), ct);

    Task<string> PrepareProviderBytesAsync(StoredProfile profile, ClientSettings settings, CancellationToken ct, ProviderMaterialCache.Batch? cache, bool nodeSourcesOnly)
    {
        // providerBytesFetcher comes first. A string fetcher is wrapped so its text is encoded as
        // UTF-8 bytes.
        Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>> fetch = providerBytesFetcher
            ?? (providerFetcher is null
                ? ProfilePreparation.DownloadProviderBytesAsync
                : async (uri, headers, caller) => System.Text.Encoding.UTF8.GetBytes(await providerFetcher(uri, headers, caller).ConfigureAwait(false)));
        return ProfilePreparation.PrepareBytesAsync(
            profile,
            settings,
            fetch,
            nodeSourcesOnly ? null : mrsRuleConverter,
            ct,
            cache,
            null,
            nodeSourcesOnly,
            ProviderTransport);
    }

    async Task<string> WithMrsPreparationAsync(Func<CancellationToken, Task<string>> prepare, CancellationToken ct)
    {
        TaskCompletionSource<string>? announce;
        CancellationTokenSource source;
        lock (mrsPreparationLock)
        {
            // While the connection is stopping, disconnecting or faulted, no announcement is made,
            // so a preparation started then does not reuse the announced profile.
            announce = Snapshot.Phase is ConnectionPhase.Disconnecting or ConnectionPhase.Faulted ? null : mrsPreparationLease.Announce;
            source = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Registering under the same lock as CancelMrsPreparations means any source added
            // after a cancel sweep is not missed by a later drain, because the drain reads this
            // dictionary.
            mrsPreparations[source] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            if (announce is not null) { TryPublishCommitted(announce, ReuseAnnouncedProfile); }
            return await prepare(source.Token).ConfigureAwait(false);
        }
        finally
        {
            TaskCompletionSource? idle;
            lock (mrsPreparationLock)
            {
                // Removed before the completion is signalled, so a drainer that wakes always sees
                // the entry gone and does not wait on it again.
                mrsPreparations.Remove(source, out idle);
            }
            // TrySetResult runs outside the lock. Continuations run asynchronously, because the
            // source was created with RunContinuationsAsynchronously, so drainers never run inline
            // while holding state.
            idle?.TrySetResult();
            source.Dispose();
        }
    }
}

using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Task = System.Threading.Tasks.Task;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : Dordator.Client.UI.IClientController, IAsyncDisposable
{
    private async Task<ProxyRecoveryInfo> RunProxyRecoveryAsync(string? ticket, bool forExit, CancellationToken caller)
    {
        using var lifetime = forExit
            ? CancellationTokenSource.CreateLinkedTokenSource(caller)
            : OperationLifetime(caller, false);
        var token = lifetime.Token;
        await proxyRecoveryGate.WaitAsync(token);
        try
        {
            lock (disposalLock)
            {
                // On exit, recovery proceeds only while disposal is under way and has faulted;
                // otherwise any disposal in progress blocks it.
                var blocked = forExit
                    ? !disposing || disposal is not { IsFaulted: true }
                    : disposing;
                if (blocked)
                    throw new InvalidOperationException("The client is shutting down.");
                proxyRecoveryCancellation = lifetime;
            }
            PublishProxyRecovery(null, true);
            ProxyRecoveryInfo result;
            if (ticket is null)
            {
                result = await Task.Run(() => proxy.InspectRecovery(), token);
                token.ThrowIfCancellationRequested();
            }
            else
            {
                // The ticket must be exactly 32 hex digits with no hyphens, the "N" Guid format.
                if (ticket.Length != 32 || !Guid.TryParseExact(ticket, "N", out _))
                    throw new InvalidOperationException("The recovery ticket is not valid.");
                proxyRecoveryMutation = true;
                // The intent counter is bumped on entry and again on exit, so any work that read
                // it before or during the recovery can see that it changed.
                System.Threading.Interlocked.Increment(ref proxyRecoveryIntent);
                CancellationTokenSource commands;
                lock (disposalLock)
                    commands = proxyRecoveryCommands;
                var needsStopRetry = Snapshot.NeedsStopRetry;
                try
                {
                    commands.Cancel();
                    result = await EndProxyRecoveryCoreAsync(ticket, forExit, token);
                }
                finally
                {
                    // A fresh command source is installed before the old one is disposed, so
                    // readers under the lock never pick up a disposed source.
                    lock (disposalLock)
                        proxyRecoveryCommands = new CancellationTokenSource();
                    commands.Dispose();
                    proxyRecoveryMutation = false;
                    System.Threading.Interlocked.Increment(ref proxyRecoveryIntent);
                    // The stop-retry flag captured before the recovery is put back afterwards, so
                    // the recovery does not clear a pending retry.
                    if (needsStopRetry)
                    {
                        lock (rewriteCacheStateLock)
                            Snapshot = Snapshot with { NeedsStopRetry = true };
                    }
                }
            }
            PublishProxyRecovery(result, true);
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            var blocked = new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked, "Proxy recovery could not be completed.", null, null);
            PublishProxyRecovery(blocked, true);
            return blocked;
        }
        finally
        {
            try
            {
                lock (disposalLock)
                {
                    if (ReferenceEquals(proxyRecoveryCancellation, lifetime))
                        proxyRecoveryCancellation = null;
                }
                // This runs even after failure or cancellation, so the published state always
                // stops showing recovery in progress.
                PublishProxyRecovery(Snapshot.ProxyRecovery, false);
            }
            finally
            {
                proxyRecoveryGate.Release();
            }
        }
    }

    private async Task accountSubscription(bool subscriptionReceived, CancellationToken ct)
    {
        if (backend is null || accountSession is not { } session || managedAccess is not { } access ||
            operatorConfiguration is not { } raw)
            return;
        var source = CaptureAuthentication(backend);
        var saved = profiles.FirstOrDefault(p => p.IsManaged && p.AccountScope == CurrentAccountScope)?.SavedSource();
        // A proof is written only when the saved managed profile is bound to this account and
        // subscription, with the binding and subscription id joined by a unit separator.
        if (saved is null || saved.AccountScope != session.AccountBinding + '\u001F' + access.Subscription.Id)
            return;
        // Without a newly received subscription, an existing proof is only renewed when it still
        // matches the session and saved profile.
        if (!subscriptionReceived &&
            (managedAccessProof is null || !managedAccessProof.Matches(AccessServiceScope, session, saved)))
            return;
        var proof = new ManagedAccessProof(1, AccessServiceScope, session.AccountBinding,
            ManagedAccessProof.SessionStampFor(session), access, saved.Id, ManagedAccessProof.Stamp(saved.Content), raw);
        await new ManagedAccessStore(directory).SaveAsync(proof, () => CheckAuthentication(source, ct), ct);
    }

    public async Task SaveNodeDetectionOptionsAsync(ClientRequest request, CancellationToken ct)
    {
        var requested = request.NodeDetectionOptions
            ?? throw new InvalidOperationException("Node detection options are required.");
        var options = ValidateNodeDetectionOptions(requested);
        await operation.WaitAsync(ct);
        try
        {
            CheckNodeDetectionRequest(request, false);
            // The intent is read before saving so the commit check can reject the write if
            // authentication changed meanwhile.
            var intent = System.Threading.Volatile.Read(ref authenticationIntent);
            var source = Snapshot with { NodeDetectionOptions = options };
            await SavePreferencesAsync(ct, null, source, null, () => CheckNodeDetectionCommit(request, intent, ct));
            // The in-memory snapshot is updated only after the preferences have been saved.
            Set(Snapshot with { NodeDetectionOptions = options }, false);
        }
        finally
        {
            operation.Release();
        }
    }

    private async Task WritePortableRecoveryAsync(PortableRecoveryRecord record, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var plain = JsonSerializer.SerializeToUtf8Bytes(record);
        byte[]? protectedBytes = null;
        try
        {
            protectedBytes = Dpapi.Transform(plain, true);
            await PortableProfileArchive.WriteAsync(PortableRecoveryPath, protectedBytes, ct, null);
        }
        finally
        {
            // Both buffers are zeroed even when protection or the write fails, so plaintext does
            // not stay in memory longer than needed.
            CryptographicOperations.ZeroMemory(plain);
            if (protectedBytes is not null)
                CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private async Task<StoredProfile> SaveProfileAsync(
        StoredProfile? existing,
        StoredProfile candidate,
        Action check,
        CancellationToken ct)
    {
        check();
        StoredProfile saved;
        // When this profile's connection is active and its content changed, the running content is
        // kept and the new content is held as pending.
        if (existing is null || !ownsConnection || existing.Id != Snapshot.ProfileId ||
            existing.Content == candidate.Content)
        {
            saved = candidate;
        }
        else
        {
            saved = candidate with { Content = existing.Content, PendingSubscriptionContent = candidate.Content };
        }
        var next = profiles.ToList();
        if (existing is null)
            next.Add(saved);
        else
            next[next.IndexOf(existing)] = saved;
        await repository.SaveAsync(next, ct, check);
        // The in-memory list is replaced only after the repository save succeeds, so a failed save
        // leaves it unchanged.
        profiles = next;
        UpdateProfiles();
        return saved;
    }
}

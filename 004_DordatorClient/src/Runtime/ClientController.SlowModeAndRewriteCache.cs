/*
 * Handles four client tasks: starting a slow-mode connection, clearing the rewrite-script cache,
 * checking the current device report, and refreshing the signed-in account's profile. Cache-clear
 * state is read and written only under rewriteCacheStateLock, and each change is published through
 * Set(Snapshot). Profile refresh runs one at a time behind the operation semaphore. Releasing an
 * authentication scope tries both of its steps even if the first one fails.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    public async Task BeginVerySlowModeAsync(CancellationToken ct)
    {
        // Slow mode may only start from a fully stopped controller, so that it does not change
        // settings under a connection this controller already owns.
        if (ownsConnection || cleanupPending)
        {
            throw new InvalidOperationException(SlowModeRequiresStopMessage);
        }

        ClientSettings settings = Snapshot.Settings;
        // The user's TUN and system-proxy choices are saved before being overridden with
        // proxy-only, so that EndOrdinaryOverride can restore them.
        ordinaryPreference = (settings.TunEnabled, settings.SystemProxyEnabled);
        Set(Snapshot with
        {
            Settings = settings with
            {
                TunEnabled = false,
                SystemProxyEnabled = true
            }
        });
        try
        {
            await ConnectAsync(ct, null, null, 0, null, null, null, null, true);
        }
        catch
        {
            // If the connect fails, the saved preferences are restored before the error is
            // rethrown, so that the temporary override does not stay in effect.
            EndOrdinaryOverride();
            throw;
        }
    }

    public async Task ClearRewriteScriptCacheAsync(
        bool propagate = true,
        long? expectedIntent = null)
    {
        lock (rewriteCacheStateLock)
        {
            WithRewriteCache(Snapshot);
            // The clear is skipped if nothing is queued, a clear is already running, a rewrite
            // session is owned, a stop is pending or being retried, or the connection is changing
            // state. It is also skipped when a caller's expectedIntent no longer matches the
            // current intent, which means the request is stale.
            if (!rewriteCachePending
                || rewriteCacheClearing
                || rewrite.HasOwnedSession
                || (cleanupPending && Snapshot.Phase != ConnectionPhase.Connected)
                || Snapshot.NeedsStopRetry
                || Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting
                || (expectedIntent.HasValue && expectedIntent.Value != rewriteCacheIntent))
            {
                return;
            }

            rewriteCachePending = false;
            // The clearing flag is set under the lock, and the awaited clear runs outside it, so a
            // second call that arrives in the meantime returns early instead of running the clear
            // again.
            rewriteCacheClearing = true;
            rewriteCacheMessage = Strings.RewriteScriptClearingMessage;
            Set(Snapshot);
        }

        try
        {
            // CancellationToken.None lets the clear finish once it has started, so the pending and
            // clearing flags end in a consistent state.
            int count = await rewrite.ClearScriptCacheAsync(CancellationToken.None);
            lock (rewriteCacheStateLock)
            {
                rewriteCacheMessage = $"{Strings.ScriptCacheClearedFormatPrefix}{count}{Strings.ScriptCacheClearedFormatSuffix}";
            }
        }
        catch (Exception ex)
        {
            lock (rewriteCacheStateLock)
            {
                // The pending flag is set again on failure, so a later call can retry the clear.
                rewriteCachePending = true;
                rewriteCacheMessage = ex is RewriteCacheClearException cacheEx
                    ? cacheEx.Message
                    : Strings.RewriteScriptCacheClearFailed;
            }
            if (propagate)
            {
                throw new IOException(rewriteCacheMessage, ex);
            }
        }
        finally
        {
            lock (rewriteCacheStateLock)
            {
                rewriteCacheClearing = false;
                // The finally block always drops the clearing flag and publishes the snapshot,
                // whether the clear succeeded or failed.
                Set(Snapshot);
            }
        }
    }

    private async Task<bool> ReportCurrentDeviceAsync(
        long generation,
        CancellationToken ct,
        bool requireReply = false)
    {
        if (!IsCurrentConnection(generation))
        {
            return false;
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 3-second limit is tied to the caller's token, so either one can cancel the report.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            // The service has no operation that takes the device report (DeviceClientInfo).
            ServiceReply reply = await RefuseServiceOperationAsync("DeviceClientInfo");
            // The reply counts as valid only if it succeeded, reports a Stopped state, and carries
            // a non-blank string device id. Anything else throws.
            if (!reply.Success || reply.State != CoreState.Stopped)
            {
                throw new InvalidOperationException(Strings.CurrentDeviceReportMalformedMessage);
            }
            using JsonDocument data = JsonDocument.Parse(reply.Data ?? "{}");
            if (!data.RootElement.TryGetProperty(AppIdentity.DeviceIdPropertyName, out JsonElement value)
                || value.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(value.GetString()))
            {
                throw new InvalidOperationException(Strings.CurrentDeviceReportMalformedMessage);
            }
            return false;
        }
        catch (OperationCanceledException) when (!timeout.IsCancellationRequested)
        {
            // Cancellation that neither the timeout nor the caller requested returns true only
            // when a reply was required and the connection generation is still current.
            return requireReply && IsCurrentConnection(generation);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Other failures, including the timeout expiring, are absorbed unless the caller
            // cancelled, and the result becomes whether this generation is still the active
            // connection.
            return IsCurrentConnection(generation);
        }
    }

    private async Task<string?> RefreshProfilesAsync(
        ClientRequest request,
        long authenticationTicket,
        CancellationToken ct)
    {
        await operation.WaitAsync(ct);
        try
        {
            CheckAuthenticationIntent(ClientAction.RefreshSubscription, authenticationTicket, ct);
            EnsurePortableOperationAllowed(ClientAction.RefreshSubscription);
            CheckProfileRequestIdentity(request);
            Set(Snapshot with
            {
                AccountNodeUpdateOutcome = null,
                AccountNodeSyncDetail = null
            });
            // A profile is chosen only when the client is connected, authenticated and not a
            // guest, configuration apply is not in an unknown state, and a profile's AccountScope
            // matches the current scope by ordinal comparison. Otherwise null is returned without
            // refreshing.
            StoredProfile? current = !configurationApplyUnknown
                && Snapshot.Phase == ConnectionPhase.Connected
                && Snapshot.IsAuthenticated
                && !Snapshot.IsGuest
                && CurrentAccountScope is { } scope
                    ? profiles.FirstOrDefault(profile => string.Equals(profile.AccountScope, scope, StringComparison.Ordinal))
                    : null;
            if (current is null)
                return null;
            await RefreshAccountCoreAsync(ct, null, false, true, true);
            string? managedBlock = ManagedWorkspaceBlockReason();
            if (managedBlock is not null) throw new InvalidOperationException(managedBlock);
            return current.Id;
        }
        finally
        {
            operation.Release();
        }
    }

    private static async Task<bool> TryReleaseAuthenticationScopeAsync(
        AuthenticationScope scope,
        ManagedClient credentialClient)
    {
        // The result is true if either the policy save or the logout succeeded. Only
        // credential-storage failures are swallowed, and any other exception propagates.
        bool released = false;
        try
        {
            await scope.Policy.SaveAsync(false, CancellationToken.None);
            released = true;
        }
        catch (Exception ex) when (CredentialStorageFailure(ex)) { }

        try
        {
            await credentialClient.LogoutAsync(CancellationToken.None);
            released = true;
        }
        catch (Exception ex) when (CredentialStorageFailure(ex)) { }

        return released;
    }
}

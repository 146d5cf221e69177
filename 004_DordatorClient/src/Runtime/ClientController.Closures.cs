/*
 * Small capture classes hold the values a ClientController operation needs and expose them as
 * methods that serve as predicates, delegates and guard checks. Lookup predicates pick stored
 * profiles by id and account scope. Refresh filters decide which profiles a subscription refresh
 * covers and which queued ids or results survive it. Guard objects throw cancellation or
 * invalid-operation errors when the account, session, settings or intent counters have moved since
 * an operation began. Provider closures choose a byte fetcher and material cache for provider
 * refresh, and record closures turn backend pages into rows. Members that hold an owner read its
 * Snapshot and fields at call time, not at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : Dordator.Client.UI.IClientController, IAsyncDisposable
{
    /// <summary>
    /// Captures the arguments of a configuration download so it can be started later as a
    /// parameterless Task factory; all four fields must be set before DownloadAsync runs.
    /// </summary>
    private sealed class ConfigurationDownloadClosure
    {
        public ManagedClient client;
        public PanelSubscription subscription;
        public PanelSession session;
        public CancellationToken ct;
        internal Task<string> DownloadAsync()
        {
            return client.DownloadConfigurationAsync(subscription.Id, session, ct);
        }
    }

    private sealed class RequestProfileMatch
    {
        public ClientRequest request;
        public ClientController owner;
        /// <summary>
        /// A local profile matches on id alone, while a managed one must also carry the current
        /// account scope; when both scopes are null a managed profile still matches, unlike
        /// ProfileIdMatch.
        /// </summary>
        internal bool Matches(StoredProfile p)
        {
            return p.Id == request.Id && (!p.IsManaged || p.AccountScope == owner.CurrentAccountScope);
        }
    }

    private sealed class ProfileIdMatch
    {
        public string id;
        public ClientController owner;
        internal bool Matches(StoredProfile p)
        {
            // Stricter than RequestProfileMatch: a managed profile with a null scope never
            // matches, even when CurrentAccountScope is also null.
            return p.Id == id && (!p.IsManaged || p.AccountScope != null && p.AccountScope == owner.CurrentAccountScope);
        }
    }

    private sealed class ManagedProfileSyncClosure
    {
        public string profileId;
        public ClientController owner;
        public StoredProfile existing;
        public StoredProfile candidate;
        public CancellationToken ct;
        internal bool MatchesProfile(StoredProfile p)
        {
            // Matches regardless of IsManaged, so a local profile with the same id matches only
            // when the current scope equals its scope.
            return p.Id == profileId && p.AccountScope == owner.CurrentAccountScope;
        }
        /// <summary>
        /// Publishes a sync progress message and may mark the account ready early when the existing
        /// managed profile already belongs to the current scope, the workspace is not blocked and
        /// it has usable nodes.
        /// </summary>
        internal void ReportSyncDetail(string detail)
        {
            // Example: existing is in scope, nothing blocks and nodes are usable, so ready is
            // true; the notice is replaced, and ProfileId is filled with existing.Id only if it
            // was empty.
            bool ready = existing != null && existing.AccountScope == owner.CurrentAccountScope
                && owner.ManagedWorkspaceBlockReason() == null && owner.HasUsableManagedNodes(existing);
            owner.Set(owner.Snapshot with {
                AccountNodeSyncDetail = detail,
                IsAccountReady = ready || (existing != null && owner.Snapshot.IsAccountReady),
                Notice = ready ? L.T(baa.dli.BEB()) : owner.Snapshot.Notice,
                ProfileId = ready && string.IsNullOrEmpty(owner.Snapshot.ProfileId) ? existing.Id : owner.Snapshot.ProfileId
            }, false);
            // The profile list is refreshed after every detail update so it reflects the snapshot
            // just set.
            owner.UpdateProfiles();
        }
        internal Task<OfflineNodeInventory.Metadata> ResolveNodeSourcesAsync()
        {
            // Reads Settings from the current snapshot at call time, so a settings change between
            // creation and call is picked up.
            return owner.CaptureDownloadedSourceMetadataAsync(candidate, owner.Snapshot.Settings, ct);
        }
        internal Task<string> PrepareRuntimeAsync(StoredProfile p)
        {
            return owner.PrepareRuntimeAsync(p, owner.Snapshot.Settings, ct);
        }
        internal Task<string> PrepareRuntimeAgainAsync(StoredProfile p)
        {
            return owner.PrepareRuntimeAsync(p, owner.Snapshot.Settings, ct);
        }
    }

    private sealed class LocalProfileMatch
    {
        public ClientRequest request;
        internal bool Matches(StoredProfile p)
        {
            // Only unmanaged profiles with no account scope match, so an id shared with a managed
            // profile is never selected here.
            return p.Id == request.Id && !p.IsManaged && p.AccountScope == null;
        }
    }

    private sealed class ManagedScopeMatch
    {
        public string scope;
        internal bool Matches(StoredProfile p)
        {
            // Selects every managed profile of one scope; a null scope matches managed profiles
            // whose scope is null.
            return p.IsManaged && p.AccountScope == scope;
        }
    }

    /// <summary>
    /// Wraps one profile id for filtering result lists and id lists, keeping either the matching or
    /// the non-matching entries.
    /// </summary>
    private sealed class RefreshIdFilter
    {
        public string id;
        internal bool IsOtherResult(ProfileRefreshResult result)
        {
            return result.ProfileId != id;
        }
        internal bool IsResult(ProfileRefreshResult result)
        {
            return result.ProfileId == id;
        }
        internal bool IsOtherId(string value)
        {
            return value != id;
        }
        internal bool DiffersFromId(string value)
        {
            return value != id;
        }
    }

    private sealed class SingleRefreshFilter
    {
        public bool authenticated;
        public bool guest;
        public string accountScope;
        public RefreshIdFilter ids;
        /// <summary>
        /// A managed profile qualifies only for a non-guest authenticated session whose scope
        /// equals its own; local profiles need only the id and the refresh policy.
        /// </summary>
        internal bool CanRefresh(StoredProfile p)
        {
            return p.Id == ids.id && SubscriptionRefreshPolicy.CanRefresh(p) && (!p.IsManaged || authenticated && !guest && p.AccountScope == accountScope);
        }
    }

    private sealed class AuthenticationCheck
    {
        public AuthenticationScope authentication;
        public ClientController owner;
        public CancellationToken ct;
        public PanelSession expectedSession;
        /// <summary>
        /// Runs the authentication check first, then treats a changed account session as
        /// cancellation; a null expectedSession skips the session comparison.
        /// </summary>
        internal void Check()
        {
            if (authentication != null) owner.CheckAuthentication(authentication, ct);
            if (expectedSession != null && owner.accountSession != expectedSession)
                throw new OperationCanceledException(baa.dli.BEb(), ct);
        }
    }

    /// <summary>
    /// Shared request parameters read by RefreshSelection, RefreshTicketFilter and
    /// CompletedRefreshFilter.
    /// </summary>
    private sealed class RefreshRequestState
    {
        public bool all;
        public string profileId;
        public ClientController owner;
        public bool automatic;
        public bool authenticated;
        public bool guest;
        public string accountScope;
    }

    private sealed class RefreshSelection
    {
        public int? managedSeconds;
        public DateTimeOffset now;
        public HashSet<string> selectedIds;
        public RefreshRequestState request;
        /// <summary>
        /// Filters run in order: scope eligibility, refresh policy, target id, then due time.
        /// </summary>
        internal bool IsSelected(StoredProfile p)
        {
            // Managed profiles are dropped for guests, signed-out sessions or another account
            // scope.
            if (p.IsManaged && (!request.authenticated || request.guest || p.AccountScope != request.accountScope)) return false;
            if (!SubscriptionRefreshPolicy.CanRefresh(p)) return false;
            // A single-profile request with no profileId falls back to the snapshot's current
            // ProfileId, so a null id refreshes the active profile.
            if (!request.all && p.Id != (request.profileId ?? request.owner.Snapshot.ProfileId)) return false;
            // Manual requests ignore due times; automatic ones refresh only profiles the policy
            // reports due at now, given managedSeconds.
            return !request.automatic || SubscriptionRefreshPolicy.IsDue(p, request.owner.Snapshot.Settings, managedSeconds, now);
        }
        internal bool IsUnselectedId(string id)
        {
            return !selectedIds.Contains(id);
        }
        internal bool IsUnselectedResult(ProfileRefreshResult result)
        {
            return !selectedIds.Contains(result.ProfileId);
        }
    }

    private sealed class RefreshTicketFilter
    {
        public (StoredProfile, CancellationTokenSource) ticket;
        public RefreshRequestState request;
        /// <summary>
        /// Keeps every id except the ticket's own, which stays only if it was queued again while
        /// the refresh ran.
        /// </summary>
        internal bool KeepsId(string id)
        {
            return id != ticket.Item1.Id || request.owner.Snapshot.QueuedProfileRefreshIds.Contains(id);
        }
        internal bool IsOtherResult(ProfileRefreshResult result)
        {
            return result.ProfileId != ticket.Item1.Id;
        }
    }

    private sealed class CompletedRefreshFilter
    {
        public HashSet<string> completedIds;
        public RefreshRequestState request;
        internal bool KeepsId(string id)
        {
            // Removes finished ids from the queue unless the snapshot shows them queued again.
            return !completedIds.Contains(id) || request.owner.Snapshot.QueuedProfileRefreshIds.Contains(id);
        }
    }

    private sealed class ProviderSectionCheck
    {
        public JsonObject source;
        /// <summary>
        /// Returns false when the section is missing or is not a JSON object; otherwise true if any
        /// entry is an object whose marker property string equals the expected value.
        /// </summary>
        internal bool HasMarkedProvider(string section)
        {
            JsonObject jsonObject = source[section] as JsonObject;
            if (jsonObject != null)
            {
                return jsonObject.Any(delegate (KeyValuePair<string, JsonNode> pair)
                {
                    JsonObject jsonObject2 = pair.Value as JsonObject;
                    return jsonObject2 != null && jsonObject2[baa.dli.OR()]?.ToString() == baa.dli.Bc();
                });
            }
            return false;
        }
    }

    private sealed class DueProviderFilter
    {
        public DateTimeOffset now;
        internal bool IsIntervalDue(KeyValuePair<ProviderSourceId, ProviderIntervalEntry> pair)
        {
            // Uses less-than-or-equal, so an entry scheduled exactly at now is already due.
            return pair.Value.NextAttempt <= now;
        }
        internal bool IsAttemptDue(KeyValuePair<ProviderSourceId, DateTimeOffset> pair)
        {
            return pair.Value <= now;
        }
    }

    private sealed class AuthenticationValidity
    {
        public bool identityValid;
        public ClientController owner;
        public AuthenticationScope scope;
        internal bool IsValid()
        {
            // The identity flag is fixed at creation, while the authentication currency is
            // re-evaluated on every call.
            return identityValid && owner.AuthenticationIsCurrent(scope);
        }
    }

    private sealed class OwnedProviderFilter
    {
        public HashSet<ProviderSourceId> owned;
        internal bool IsOwned(KeyValuePair<string, JsonNode> p)
        {
            // Keeps a provider entry either when it carries the marker value or when its key,
            // paired with a fixed source kind, appears in the owned set.
            return p.Value?[baa.dli.OR()]?.ToString() == baa.dli.Bc() || owned.Contains(new ProviderSourceId(baa.dli.aaj(), p.Key));
        }
    }

    private sealed class ProviderFetchScope
    {
        public NodeSourceScope scope;
        public ClientController owner;
        public Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>> bytesFetcher;
        /// <summary>
        /// Adapts the owner's string fetcher to the byte-fetcher shape by encoding the text as
        /// UTF-8 without a byte order mark.
        /// </summary>
        internal async Task<byte[]> FetchBytesAsync(Uri uri, IReadOnlyDictionary<string, string[]> headers, CancellationToken caller)
        {
            // throwOnInvalidBytes makes encoding fail on a lone surrogate instead of substituting
            // a replacement character.
            Encoding utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            string text = await owner.providerFetcher(uri, headers, caller);
            return utf8Strict.GetBytes(text);
        }
    }

    private sealed class ProviderRefreshClosure
    {
        public ProviderCacheOperation providerCache;
        public ProviderMaterialCache.Batch managedConsumption;
        public ProviderFetchScope fetch;
        /// <summary>
        /// Fetcher precedence: the owner's byte fetcher, else the adapted string fetcher, else the
        /// default provider download.
        /// </summary>
        internal Task<string> RefreshAsync(CancellationToken token)
        {
            StoredProfile profile = fetch.scope.Profile;
            ClientSettings settings = fetch.scope.Settings;
            string configuration = fetch.scope.Configuration;
            Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>> fetcher = fetch.owner.providerBytesFetcher
                ?? (fetch.owner.providerFetcher != null ? (fetch.bytesFetcher ??= fetch.FetchBytesAsync)
                : ProfilePreparation.DownloadProviderBytesAsync);
            return ProfilePreparation.RefreshProviderSourcesAsync(profile, settings, configuration, fetcher,
                fetch.owner.mrsRuleConverter, token, providerCache?.Materials ?? managedConsumption, fetch.scope.Names, fetch.owner.ProviderTransport);
        }
    }

    private sealed class RebuiltConfiguration
    {
        public string rebuilt;
        /// <summary>
        /// Ignores the profile argument and returns the prebuilt configuration as an already
        /// completed task.
        /// </summary>
        internal Task<string> GetAsync(StoredProfile a)
        {
            return Task.FromResult(rebuilt);
        }
    }

    private sealed class ProviderDownload
    {
        public ClientController owner;
        public Uri url;
        public IReadOnlyDictionary<string, string[]> headers;
        public CancellationToken ct;
        internal RequestRouteMemory RequestRoutesFirst()
        {
            return owner.requestRoutes;
        }
        internal RequestRouteMemory RequestRoutesSecond()
        {
            return owner.requestRoutes;
        }
        internal RequestRouteMemory RequestRoutesThird()
        {
            return owner.requestRoutes;
        }
        /// <summary>
        /// Builds a client around a caller-owned handler; disposeHandler false leaves that handler
        /// usable after the client is disposed.
        /// </summary>
        internal async Task<byte[]> DownloadAsync(HttpMessageHandler handler)
        {
            using HttpClient http = new HttpClient(handler, disposeHandler: false) {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            HttpSender sender = new HttpSender { http = http };
            // The client is disposed only after the awaited download finishes, because the using
            // declaration ends with the method.
            return await ProfilePreparation.DownloadProviderBytesAsync(url, sender.SendAsync, ct, headers);
        }
    }

    private sealed class CoreProxyPort
    {
        public INodeDetectionCore core;
        internal int? GetProxyPort()
        {
            return core.ProxyPort;
        }
    }

    private sealed class HttpSender
    {
        public HttpClient http;
        internal Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // ResponseHeadersRead completes the send once headers arrive, so the body is read
            // later from the response stream.
            return http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        }
    }

    private sealed class TicketMatch
    {
        public string ticketId;
        internal bool Matches(TicketItem x)
        {
            return x.Id == ticketId;
        }
    }

    private sealed class ProxyRecoveryEnd
    {
        public ClientController owner;
        public string ticket;
        public CancellationToken ct;
        public Action revokeResume;
        /// <summary>
        /// Passes RevokeResume as the callback, caching the delegate in revokeResume on first use.
        /// </summary>
        internal ProxyRecoveryInfo EndRecovery()
        {
            return owner.proxy.EndRecovery(ticket, revokeResume ??= RevokeResume, ct);
        }
        /// <summary>
        /// Cancellation is checked before taking recoveryGate; inside the lock a configured revoke
        /// hook replaces the default store clear.
        /// </summary>
        internal void RevokeResume()
        {
            ct.ThrowIfCancellationRequested();
            lock (owner.recoveryGate)
            {
                Action proxyRecoveryRevokeResume = owner.ProxyRecoveryRevokeResume;
                if (proxyRecoveryRevokeResume != null)
                {
                    proxyRecoveryRevokeResume();
                }
                else
                {
                    owner.ResumeStore.Clear();
                }
                // Reached only when the hook or Clear returns normally; an exception leaves the
                // previous failure in place.
                owner.resumeClearFailure = null;
            }
        }
    }

    private sealed class PaymentMethodMatch
    {
        public long? method;
        internal bool Matches(PaymentMethodItem x)
        {
            // Compares the id against the method's invariant-culture text, for example 42 becomes
            // "42"; a null method throws when Value is read.
            return x.Id == method!.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    private sealed class OrderDetails
    {
        public string period;
        public JsonElement order;
        internal bool MatchesPeriod((string, string, string) x)
        {
            // Only the first tuple element is compared with the period.
            return x.Item1 == period;
        }
        internal bool MatchesMethod(PaymentMethodItem x)
        {
            return x.Id == Protocol.RequiredInt64(order, baa.dli.avX()).ToString(CultureInfo.InvariantCulture);
        }
        internal bool HasProperty(string x)
        {
            return order.TryGetProperty(x, out var _);
        }
        internal decimal AmountOf(string x)
        {
            // An absent or null amount yields 0 through GetValueOrDefault.
            return ClientController.OptionalMoney(order, x).GetValueOrDefault();
        }
    }

    private sealed class RecoveryLaunch
    {
        public ClientController owner;
        public long version;
        public bool interrupt;
        public bool checkOrdinaryListener;
        public CancellationTokenSource cancellation;
        /// <summary>
        /// Starts the recovery loop with the captured cancellation source, version and flags.
        /// </summary>
        internal Task RecoverAsync()
        {
            return owner.ConnectionRecoveryLoopAsync(cancellation, version, interrupt,
                checkOrdinaryListener);
        }
        /// <summary>
        /// Intended as a continuation: removes the finished task from the owner's list under
        /// recoveryGate so concurrent starts and removals don't race.
        /// </summary>
        internal void Forget(Task done)
        {
            lock (owner.recoveryGate)
            {
                owner.recoveryTasks.Remove(done);
            }
        }
    }

    private sealed class AutomationAccountCheck
    {
        public CancellationToken ct;
        public bool scoped;
        public ClientRequest request;
        public ClientController owner;
        public long accountIntent;
        /// <summary>
        /// Cancellation is always checked; the identity check applies only to scoped requests that
        /// name an expected account.
        /// </summary>
        internal void Check()
        {
            ct.ThrowIfCancellationRequested();
            if (!scoped || request.ExpectedAccountIdentity == null) return;
            // Fails when the automation account changed or authenticationIntent moved since the
            // request was accepted; Volatile.Read gives the latest value written by other threads.
            if (request.ExpectedAccountIdentity != owner.Snapshot.AutomationAccountIdentity
                || accountIntent != System.Threading.Volatile.Read(in owner.authenticationIntent))
                throw new InvalidOperationException(baa.dli.aXd());
        }
    }

    private sealed class OrderPropertyCheck
    {
        public JsonElement order;
        internal bool HasProperty(string key)
        {
            return order.TryGetProperty(key, out var _);
        }
    }

    private sealed class SemanticValidationScope
    {
        public ClientController owner;
        public CancellationToken token;
        public string account;
        public long authentication;
        public long intent;
        public long geoGeneration;
        public long utility;
        public ClientController.GeoSaveScope resources;
        public Action checkScope;
        public CancellationTokenSource cancellation;
        /// <summary>
        /// Order matters: cancellation, profile identity, the three intent counters and disposal,
        /// then the geo resources; any mismatch aborts the validation.
        /// </summary>
        internal void Check()
        {
            token.ThrowIfCancellationRequested();
            owner.CheckProfileIdentity(account, authentication, token);
            // Interlocked.Read gives an atomic 64-bit read; a bump of any counter since capture
            // means a newer operation superseded this one.
            if (intent != Interlocked.Read(in owner.semanticValidationIntent) || geoGeneration != Interlocked.Read(in owner.geoIntent)
                || utility != Interlocked.Read(in owner.utilityIntent) || owner.disposing)
                throw new OperationCanceledException(L.T(baa.dli.BEC()), token);
            resources.Validate();
        }
        internal void CheckAll()
        {
            // Runs the caller's extra scope check before the shared checks.
            checkScope();
            Check();
        }
        /// <summary>
        /// Disposes the held geo resources, unregisters the cancellation source from
        /// semanticValidations, then disposes that source.
        /// </summary>
        internal void Release()
        {
            resources.Dispose();
            owner.semanticValidations.TryRemove(cancellation, out _);
            cancellation.Dispose();
        }
    }

    private sealed class GeoFileCheck
    {
        public ClientController owner;
        public GeoResourceStore.HeldFile metadata;
        public string path;
        internal void CheckStoreAbsent()
        {
            // Throws when a geo store already exists.
            if (owner.HasGeoStore()) throw new InvalidOperationException(L.T(baa.dli.BEc()));
        }
        internal void CheckMetadata()
        {
            // With no held metadata the path must not exist: a missing file or directory passes,
            // and any existing entry fails.
            if (metadata is null)
            {
                try { File.GetAttributes(path); }
                catch (FileNotFoundException) { return; }
                catch (DirectoryNotFoundException) { return; }
                throw new InvalidOperationException(L.T(baa.dli.BEc()));
            }
            // With held metadata the file's identity is re-verified instead.
            metadata.VerifyIdentity();
        }
    }

    private sealed class CurrentProfileMatch
    {
        public ClientController owner;
        public CancellationToken ct;
        internal bool Matches(StoredProfile p)
        {
            return p.Id == owner.Snapshot.ProfileId && (!p.IsManaged || p.AccountScope == owner.CurrentAccountScope);
        }
    }

    private sealed class SettingsCommitCheck
    {
        public SaveConfigurationValidation validation;
        public ClientSettings next;
        public CurrentProfileMatch profile;
        internal void Check()
        {
            validation?.CheckGeoCommit();
            // The save is cancelled if the snapshot's settings no longer equal the settings being
            // committed.
            if (profile.owner.Snapshot.Settings != next) throw new OperationCanceledException(baa.dli.BED(), profile.ct);
        }
    }

    private sealed class ProxyTakeover
    {
        public ClientController owner;
        public int port;
        public CancellationToken ct;
        /// <summary>
        /// TakeOver and Enable pass the same captured port and token to the proxy.
        /// </summary>
        internal void TakeOver()
        {
            owner.proxy.TakeOver(port, ct);
        }
        internal void Enable()
        {
            owner.proxy.Enable(port, ct);
        }
    }

    private sealed class TrafficRecords
    {
        public ClientController owner;
        public int pageSize;
        public PanelSession session;
        public CancellationToken ct;
        public RecordPage page;
        internal Task<RecordPage> LoadPageAsync(int page)
        {
            return owner.backend.TrafficPageAsync(page, pageSize, session, ct);
        }
        internal RecordRow ToRow(JsonElement x, int index)
        {
            // Row ids combine the current page and the row index, for example page 3, row 0 gives
            // "3", the separator, then "0", so rows stay distinct across pages.
            return new RecordRow($"{page.Current}{baa.dli.av()}{index}", [
                    new DetailItem(baa.dli.BEd(), ClientController.RecordTime(x, baa.dli.BEE(), false)),
                    new DetailItem(baa.dli.BEe(), ClientController.FormatBytes(Protocol.RequiredInt64(x, baa.dli.Bq()))),
                    new DetailItem(baa.dli.BEF(), ClientController.FormatBytes(Protocol.RequiredInt64(x, baa.dli.BCD()))),
                    new DetailItem(baa.dli.BEf(), ClientController.FormatBytes(Protocol.RequiredInt64(x, baa.dli.BbQ()))),
                    new DetailItem(baa.dli.BEG(), Protocol.RequiredString(x, baa.dli.BEg()))
                ]);
        }
    }

    private sealed class SavedProfileMatch
    {
        public StoredProfile previous;
        public string saved;
        internal bool Matches(StoredProfile p)
        {
            // Matches the same id and scope only while the saved source content still equals the
            // captured text.
            return p.Id == previous.Id && p.AccountScope == previous.AccountScope && p.SavedSource().Content == saved;
        }
    }

    private sealed class InviteRecords
    {
        public ClientController owner;
        public int pageSize;
        public PanelSession session;
        public CancellationToken ct;
        internal Task<RecordPage> LoadPageAsync(int page)
        {
            return owner.backend.InviteRecordsAsync(page, pageSize, session, ct);
        }
        internal RecordRow ToRow(JsonElement x)
        {
            // The row id comes from a required string field; both amounts are read through
            // Protocol.Cents and formatted with the owner's Money.
            return new RecordRow(Protocol.RequiredString(x, baa.dli.Eb()), [
                    new DetailItem(baa.dli.BEH(), ClientController.RecordTime(x, baa.dli.aEg(), true)),
                    new DetailItem(baa.dli.BEh(), Protocol.RequiredString(x, baa.dli.BEI())),
                    new DetailItem(baa.dli.BEi(), owner.Money(Protocol.Cents(x.GetProperty(baa.dli.BEJ())))),
                    new DetailItem(baa.dli.BEj(), owner.Money(Protocol.Cents(x.GetProperty(baa.dli.HA()))))
                ]);
        }
    }

    private sealed class SubscriptionScopeCheck
    {
        public CancellationToken ct;
        public ClientController owner;
        public SubscriptionRefreshScope scope;
        /// <summary>
        /// Throws on cancellation, requires a known configuration, then cancels if the subscription
        /// scope no longer matches.
        /// </summary>
        internal void Check()
        {
            ct.ThrowIfCancellationRequested();
            owner.RequireKnownConfiguration();
            if (!owner.SubscriptionScopeMatches(scope))
                throw new OperationCanceledException(baa.dli.aXw(), ct);
        }
    }

    private sealed partial class ManagedRebuild
    {
        /// <summary>
        /// Pairs the download's cancellation source with the scope check used during a managed
        /// rebuild.
        /// </summary>
        public CancellationTokenSource download;
        public SubscriptionScopeCheck check;
    }
}

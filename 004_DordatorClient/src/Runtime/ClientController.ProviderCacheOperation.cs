/*
 * Declares the client controller's nested types for provider cache work, recovery state and
 * node-source refresh scope. ProviderCacheOperation records the account, identity, authentication
 * and intent counters, profile and settings when it is created. Before each step or publish it
 * compares them with the controller's current state under providerCacheCommitLock, and throws
 * OperationCanceledException on any mismatch. Token cancellation sets a flag under that same lock.
 * Dispose releases the registration and the material batch.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Later members have defaults, so records created without folder publication or node detection
    /// data still construct.
    /// </summary>
    private sealed record PortableRecoveryRecord(
        bool Committed,
        List<StoredProfile> Profiles,
        ClientSettings Settings,
        RewriteSettings Rewrite,
        string ProfileId,
        bool IsGuest,
        bool QuickStartCompleted,
        bool HasFolderPublication = false,
        byte[]? PreviousFolderPublication = null,
        NodeDetectionOptions? NodeDetectionOptions = null);

    private sealed class ProviderCacheOperation : IDisposable
    {
        private readonly ClientController owner;
        private readonly string account;
        private readonly string identity;
        /// <summary>
        /// Compared with owner.authenticationIntent on every check, so a new authentication after
        /// creation cancels the operation.
        /// </summary>
        private readonly long authentication;
        /// <summary>
        /// Must still equal owner.providerCacheIntent, so a newer provider cache intent makes this
        /// operation stale.
        /// </summary>
        private readonly long intent;
        private readonly StoredProfile profile;
        private readonly ClientSettings settings;
        private readonly CancellationToken token;
        private readonly CancellationTokenRegistration registration;
        /// <summary>
        /// Written only by the token callback and read only in CheckLocked, both under
        /// providerCacheCommitLock.
        /// </summary>
        private bool cancelled;
        private bool disposed;
        internal ProviderMaterialCache.Batch Materials { get; }
        internal ProviderCacheOperation(
            ClientController owner,
            ProviderMaterialCache.Batch materials,
            string account,
            string identity,
            long authentication,
            long intent,
            StoredProfile profile,
            ClientSettings settings,
            CancellationToken token)
        {
            this.owner = owner;
            Materials = materials;
            this.account = account;
            this.identity = identity;
            this.authentication = authentication;
            this.intent = intent;
            this.profile = profile;
            this.settings = settings;
            this.token = token;
            // The callback takes the commit lock, so cancellation cannot land between a passed
            // check and the rename inside Publish.
            registration = token.UnsafeRegister(_ =>
                {
                    lock (owner.providerCacheCommitLock) { cancelled = true; }
                },
                null);
        }
        /// <summary>
        /// Lets a step that publishes nothing stop early when its context has gone stale.
        /// </summary>
        internal void Check()
        {
            lock (owner.providerCacheCommitLock) { CheckLocked(); }
        }
        private void CheckLocked()
        {
            // The caller's own cancellation is tested first, so that exception carries its real
            // cause.
            token.ThrowIfCancellationRequested();
            // The snapshot is read once, so identity, profile id and settings are all checked
            // against the same state.
            var snapshot = owner.Snapshot;
            // Removing the profile, changing core settings, or switching account or identity also
            // cancels the work.
            if (disposed || cancelled || owner.disposing ||
                owner.stopping.IsCancellationRequested ||
                intent != owner.providerCacheIntent ||
                authentication != Volatile.Read(ref owner.authenticationIntent) ||
                identity != snapshot.AutomationAccountIdentity ||
                account != owner.ProviderCacheAccount() ||
                snapshot.ProfileId != profile.Id ||
                !SettingsChangePolicy.SameCoreInputs(settings, snapshot.Settings) ||
                !owner.profiles.Contains(profile))
                throw new OperationCanceledException(
                    L.T(Strings.OperationCanceled),
                    token);
        }
        // A mutation is published only if the operation is still current:
        // the check and the rename share one critical section.
        internal void Publish(Action rename)
        {
            lock (owner.providerCacheCommitLock)
            {
                CheckLocked();
                rename();
            }
        }
        public void Dispose()
        {
            lock (owner.providerCacheCommitLock)
            {
                // A repeated Dispose returns here. Setting the flag under the lock makes any later
                // Publish or Check throw.
                if (disposed) return;
                disposed = true;
            }
            // This runs outside the lock because disposing a registration waits for a running
            // callback, and that callback needs the lock.
            registration.Dispose();
            Materials.Dispose();
        }
    }

    /// <summary>
    /// FetchedAt is null until the source has been fetched. NextAttempt is when its next refresh is
    /// due.
    /// </summary>
    private sealed record ProviderIntervalEntry(
        JsonObject Declaration,
        TimeSpan Interval,
        DateTimeOffset? FetchedAt,
        DateTimeOffset NextAttempt)
    {
        /// <summary>Whether a refresh of this source is running; nothing marks an entry in flight yet (false).</summary>
        public bool InFlight { get; init; }
    }

    // Owns a named profile's immutable protocol inputs.
    private sealed partial record NodeSourceScope(
        StoredProfile Profile,
        string AccountScope,
        object? Backend,
        object? Session,
        bool Authenticated,
        bool Guest,
        string Email,
        ClientSettings Settings,
        RewriteSettings Rewrite,
        string Configuration,
        string RuntimeRevision,
        long Generation,
        long Intent,
        int SourceCount,
        NodeItem[] Selections,
        long SelectionTicket,
        IReadOnlySet<ProviderSourceId>? Names,
        string AccountIdentity,
        long Authentication)
    {
        /// <summary>
        /// Null Names means all sources, so nodes refresh but rules do not. For example, {rules
        /// entry} gives nodes false and rules true.
        /// </summary>
        internal bool RefreshesNodes => Names is null || Names.Any(static id => id.Section == "nodes");
        internal bool RefreshesRules => Names is not null &&
                                        Names.Any(static id => id.Section == "rules");
    }

}

/*
 * Decides when a lost connection is retried, and keeps a protected record for resuming a
 * connection at launch. PhysicalNetworkSnapshot reduces network adapters to one identity string.
 * ConnectionRecoveryPolicy hands out generation tickets: a caller reads NextTicket, then calls
 * Claim, then BeginRecoveryAttempt, then a finish call, and any interruption in between bumps the
 * generation so older tickets fail. ConnectionResumeRecord fingerprints a profile and its
 * connection settings. ConnectionResumeStore saves that record, revokes it with a marker file and
 * reads it once through Consume.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using Dordator.Client.Storage;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

internal sealed record PhysicalNetworkSnapshot(bool Available, string Identity)
{
    /// <summary>
    /// Drops adapters whose name starts with the virtual prefix, and loopback adapters, then keeps
    /// one adapter per address family: the lowest Metric, with ties broken by ordinal Identity. For
    /// example, two IPv4 candidates with metrics 25 and 10 leave only the metric-10 one. Families
    /// are sorted by key, so the result does not depend on enumeration order.
    /// </summary>
    internal static PhysicalNetworkSnapshot Create(IEnumerable<PhysicalNetworkCandidate> candidates)
    {
        PhysicalNetworkCandidate[] selected = candidates
            .Where(x => !x.Name.StartsWith(ConnectionRecoveryRules.VirtualAdapterPrefix, StringComparison.OrdinalIgnoreCase) &&
                !x.Type.Equals(System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
            .GroupBy(x => x.Family)
            .OrderBy(x => x.Key)
            .Select(g => g.OrderBy(x => x.Metric).ThenBy(x => x.Identity, StringComparer.Ordinal).First())
            .ToArray();
        // Each record is family, identity, gateway and addresses joined by IdentitySeparator, and
        // records are joined by IdentityRecordSeparator.
        return new(selected.Length > 0, string.Join(ConnectionRecoveryRules.IdentityRecordSeparator,
            selected.Select(x => $"{x.Family}{ConnectionRecoveryRules.IdentitySeparator}{x.Identity}{ConnectionRecoveryRules.IdentitySeparator}{x.Gateway}{ConnectionRecoveryRules.IdentitySeparator}{x.Addresses}")));
    }
}

internal sealed class ConnectionRecoveryPolicy
{
    private sealed class DownloadInterruptedException : Exception { }
    private readonly TimeProvider clock;
    /// <summary>
    /// Start timestamps of recovery attempts, read and pruned by CanRecover.
    /// </summary>
    private readonly Queue<long> attempts = new();
    /// <summary>
    /// pending marks an interruption that no ticket has claimed yet. retryInitialNetworkFailure
    /// arms recovery before any connection has succeeded.
    /// </summary>
    private bool pending, retryInitialNetworkFailure;
    /// <summary>
    /// The current ticket value, raised by Invalidate so that tickets handed out earlier stop
    /// matching.
    /// </summary>
    private long generation;
    private long? claimedTicket, activeAttemptTicket;
    public ConnectionRecoveryPolicy(TimeProvider? timeProvider = null)
        => clock = timeProvider ?? TimeProvider.System;
    public bool Enabled { get; private set; }
    public bool HasConnectionIntent { get; private set; }
    public bool HasConnected { get; private set; }
    public bool Sleeping { get; private set; }
    public bool NetworkAvailable { get; private set; }
    public int RecoveryAttemptCount { get; private set; }
    public bool Armed => Enabled && HasConnectionIntent && (HasConnected || retryInitialNetworkFailure);
    private bool CanRecover
    {
        get
        {
            // Reading this property drops timestamps older than ten minutes before counting, so it
            // changes the queue.
            while (attempts.TryPeek(out long timestamp) &&
                clock.GetElapsedTime(timestamp) >= TimeSpan.FromMinutes(10))
                attempts.Dequeue();
            // For example, after three started attempts RecoveryAttemptCount is 3, and recovery
            // stays off until a success, a different network or ClearIntent resets the count. Six
            // starts within ten minutes block recovery even across such resets.
            return Armed &&
                RecoveryAttemptCount < 3 &&
                attempts.Count < 6;
        }
    }
    private bool Ready => Armed && !Sleeping && NetworkAvailable;
    /// <summary>
    /// Null while nothing is pending, the policy is not Ready, or an attempt is running.
    /// </summary>
    public long? NextTicket => pending && Ready && !activeAttemptTicket.HasValue ? generation : null;
    public bool HasPendingRecovery =>
        Armed && (activeAttemptTicket.HasValue || claimedTicket.HasValue || (pending && CanRecover));
    /// <summary>
    /// True when armed recovery has run out of attempts rather than merely waiting.
    /// </summary>
    public bool RecoveryAttemptsExhausted => Armed && !activeAttemptTicket.HasValue && !CanRecover;
    /// <summary>
    /// The wait grows with attempts already made: 3 seconds before the first, 5 before the second,
    /// 10 after that.
    /// </summary>
    public TimeSpan RecoveryDelay => TimeSpan.FromSeconds(RecoveryAttemptCount switch
    {
        0 => 3,
        1 => 5,
        _ => 10
    });
    public void SetEnabled(bool enabled, bool running)
    {
        // Re-sending the same value leaves intent and counters untouched.
        if (Enabled == enabled) return;
        Enabled = enabled;
        ClearIntent();
        // Enabling while a connection already runs treats it as connected, so it is armed at once.
        if (enabled && running)
        {
            HasConnectionIntent = true; HasConnected = true;
        }
    }
    public void ConnectionRequested()
    {
        ClearIntent();
        HasConnectionIntent = true;
    }
    internal static bool IsTransientNetworkFailure(Exception error) => error switch
    {
        InvalidDataException { InnerException: DownloadInterruptedException } => true,
        HttpRequestException { StatusCode: null, HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError or HttpRequestError.ResponseEnded } => true,
        HttpIOException { HttpRequestError: HttpRequestError.ResponseEnded } => true,
        SocketException { SocketErrorCode: SocketError.NetworkDown or SocketError.NetworkUnreachable or
            SocketError.ConnectionAborted or SocketError.ConnectionReset or
            SocketError.TimedOut or SocketError.HostUnreachable or
            SocketError.HostNotFound or SocketError.TryAgain } => true,
        TaskCanceledException { InnerException: TimeoutException } => true,
        _ => false
    };
    internal static InvalidDataException SourceFailure(string message, Exception error, bool timedOut = false)
    {
        // Because && binds tighter than ||, a cancellation counts only when timedOut is set.
        bool transient = timedOut && error is OperationCanceledException ||
            IsTransientNetworkFailure(error);
        return new InvalidDataException(message, transient ? new DownloadInterruptedException() : null);
    }
    public void InitialNetworkFailed()
    {
        // Without an enabled policy and an explicit connect request, the failure ends the intent
        // instead of arming a retry.
        if (!Enabled || !HasConnectionIntent) { ClearIntent(); return; }
        retryInitialNetworkFailure = true; Interrupted();
    }
    public void ConnectionSucceeded()
    {
        // The ten-minute attempts queue is not cleared here, so the rate limit spans successful
        // reconnects.
        Invalidate(); ResetAttempts(); retryInitialNetworkFailure = false;
        HasConnectionIntent = true; HasConnected = true;
    }
    public void ClearIntent()
    {
        Invalidate(); ResetAttempts(); attempts.Clear();
        retryInitialNetworkFailure = false;
        HasConnectionIntent = HasConnected = false;
    }
    public void EnvironmentChanged(ConnectionEnvironmentEvent value)
    {
        if (value.Kind == ConnectionEnvironmentKind.Network)
        {
            NetworkAvailable = value.Available;
            // Joining a different network resets the attempt count but not the ten-minute window.
            if (value.Available && value.DifferentNetwork) RecoveryAttemptCount = 0;
        }
        else Sleeping = value.Kind == ConnectionEnvironmentKind.Sleep;
        // Every environment event invalidates outstanding tickets and re-evaluates whether
        // recovery is pending.
        Interrupted();
    }
    public void Interrupted()
    {
        Invalidate();
        activeAttemptTicket = null;
        // pending is recomputed, so an exhausted policy stays idle.
        pending = CanRecover;
    }
    public bool Claim(long ticket)
    {
        // Claim moves the ticket from pending to claimed, and only BeginRecoveryAttempt accepts a
        // claimed ticket.
        if (NextTicket != ticket) return false;
        pending = false; claimedTicket = ticket; return true;
    }
    public bool BeginRecoveryAttempt(long ticket)
    {
        // The ticket is rechecked because sleep, network loss or a new generation may have come
        // between Claim and this call.
        if (claimedTicket != ticket || !IsCurrent(ticket) || !CanRecover || activeAttemptTicket.HasValue)
            return false;
        claimedTicket = null;
        activeAttemptTicket = ticket;
        // The attempt counts towards both limits only once it actually starts.
        attempts.Enqueue(clock.GetTimestamp());
        RecoveryAttemptCount++;
        return true;
    }
    public bool RecoveryAttemptFailed(long ticket, bool retryable)
    {
        if (activeAttemptTicket != ticket) return false;
        activeAttemptTicket = null;
        // A failure that cannot be retried drops the whole intent. The false result tells the
        // caller that nothing follows.
        if (!retryable)
        {
            ClearIntent();
            return false;
        }
        Interrupted();
        return HasPendingRecovery;
    }
    public bool IsCurrent(long ticket) => Ready && generation == ticket;
    /// <summary>
    /// Ends the running attempt in <paramref name="state"/>, <paramref name="message"/> being its
    /// status text; true when it was running and recovery now lets the connection go (a released
    /// runtime is not retried).
    /// </summary>
    public bool FinishTriggeredAttempt(RuntimeReconnectState state, string? message)
    {
        if (activeAttemptTicket is not { } ticket) return false;
        // Released passes retryable false, which clears the intent and yields true. Other states
        // yield true only when no further recovery is pending.
        return !RecoveryAttemptFailed(ticket, state != RuntimeReconnectState.Released);
    }
    /// <summary>
    /// Starts a manual connect on the ordinary route as the running attempt; refused while another
    /// attempt runs. A client that does not own a connection asks for one first.
    /// </summary>
    public bool BeginManualOrdinary(bool ownsConnection)
    {
        if (activeAttemptTicket.HasValue) return false;
        // ConnectionRequested raises the generation, so the manual attempt takes the new value.
        if (!ownsConnection) ConnectionRequested();
        // A running manual attempt hides NextTicket, so automatic recovery waits for it. It does
        // not count towards the limits.
        activeAttemptTicket = generation;
        return true;
    }
    /// <summary>The attempt that is running now.</summary>
    public ConnectionRecoveryScope AttemptScope => new(activeAttemptTicket ?? -1);
    /// <summary>Ends the attempt of <paramref name="scope"/> if it is still the running one.</summary>
    public void Finish(ConnectionRecoveryScope scope)
    {
        if (activeAttemptTicket == scope.Ticket) activeAttemptTicket = null;
    }
    private void Invalidate()
    {
        // Bumping the generation also drops any pending or claimed ticket, leaving only a running
        // attempt.
        generation++;
        pending = false;
        claimedTicket = null;
    }
    private void ResetAttempts()
    {
        RecoveryAttemptCount = 0;
        activeAttemptTicket = null;
    }
}

internal readonly record struct ConnectionEnvironmentEvent(
    ConnectionEnvironmentKind Kind,
    bool Available = false,
    bool DifferentNetwork = false);

/// <summary>
/// Two records are equal when profile id and fingerprint match. The in-memory Profile, Settings and
/// Rewrite do not take part.
/// </summary>
internal sealed record ConnectionResumeRecord(string ProfileId, string Fingerprint)
{
    public static ConnectionResumeRecord Create(
        StoredProfile profile,
        ClientSettings settings,
        RewriteSettings rewrite)
    {
        // The hash covers the profile content, its flags and chains, the transform for unmanaged
        // profiles only, the connection-relevant settings and the rewrite settings.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            profile.Content,
            profile.IsManaged,
            profile.AccountScope,
            chains = profile.Chains,
            transform = profile.IsManaged ? null : profile.ProfileTransform,
            settings = SettingsChangePolicy.ConnectionSettings(settings),
            rewrite
        });
        // The fingerprint is the hex SHA-256 of that JSON. The plaintext buffer is zeroed even if
        // hashing throws.
        try { return new(profile.Id, Convert.ToHexString(SHA256.HashData(payload))) { Profile = profile, Settings = settings, Rewrite = rewrite }; }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
    public bool Matches(
        StoredProfile? profile,
        ClientSettings settings,
        RewriteSettings rewrite)
        => settings.RestoreConnectionOnLaunch &&
           profile is not null &&
           this == Create(profile, settings, rewrite);
    /// <summary>
    /// The text holds only the type name, not the id or fingerprint.
    /// </summary>
    public override string ToString() => nameof(ConnectionResumeRecord);
    // What the record was created from, while this run holds it; neither saved nor compared.
    [System.Text.Json.Serialization.JsonIgnore] public StoredProfile? Profile { get; init; }
    [System.Text.Json.Serialization.JsonIgnore] public ClientSettings? Settings { get; init; }
    [System.Text.Json.Serialization.JsonIgnore] public RewriteSettings? Rewrite { get; init; }
    public bool Equals(ConnectionResumeRecord? other) =>
        other is not null && ProfileId == other.ProfileId && Fingerprint == other.Fingerprint;
    public override int GetHashCode() => HashCode.Combine(ProfileId, Fingerprint);
}

internal sealed class ConnectionResumeStore
{
    private readonly string directory, path, revoked;
    public ConnectionResumeStore(string directory)
    {
        this.directory = directory;
        path = Path.Combine(directory, ".connection-resume");
        revoked = Path.Combine(directory, ".connection-resume-revoked");
    }
    public ConnectionResumeRecord? Load()
    {
        // A revocation marker hides the record even when the file still exists.
        if (File.Exists(revoked) || !File.Exists(path)) return null;
        // Files over 16 KiB are rejected before they are read.
        if (new FileInfo(path).Length > 16 * 1024)
            throw new InvalidDataException("连接恢复记录无效。");
        byte[] protectedPayload = File.ReadAllBytes(path),
            payload = Dpapi.Transform(protectedPayload, false);
        try
        {
            return JsonSerializer.Deserialize<ConnectionResumeRecord>(payload) ??
                throw new InvalidDataException("连接恢复记录无效。");
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
    public void Save(ConnectionResumeRecord record)
    {
        Directory.CreateDirectory(directory);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(record);
        try
        {
            // The record is written to a side file and flushed to disk, then moved over the old
            // one, so a crash leaves either the old file or the new one.
            using (var output = new FileStream(
                path + ".new", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(Dpapi.Transform(payload, true));
                output.Flush(true);
            }
            File.Move(path + ".new", path, true);
            // Deleting the marker makes the new record loadable again.
            File.Delete(revoked);
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
    public void Clear()
    {
        if (!Directory.Exists(directory)) return;
        // The marker is written before the delete, so if deleting fails the record still counts as
        // revoked. The IO and access errors of the delete are ignored.
        if (!File.Exists(revoked) && File.Exists(path))
        {
            using var marker = new FileStream(
                revoked, FileMode.Create, FileAccess.Write, FileShare.Read);
            marker.Flush(true);
        }
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    public ConnectionResumeRecord? Consume()
    {
        // If Load throws, Clear is not reached and the record stays in place.
        ConnectionResumeRecord? record = Load();
        Clear();
        return record;
    }
}

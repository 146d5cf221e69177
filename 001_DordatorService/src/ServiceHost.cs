/*
 * Runs the privileged end of a named-pipe control channel for a proxy core. RunAsync accepts
 * connections up to a concurrency limit. ServeAsync ties each client to its Windows SID and reads
 * one request, and HandleAsync validates that request and dispatches it against a single owned
 * core session. The owner SID, connection id, probe id, runtime revision and configuration-apply
 * state are shared fields that change under one semaphore. Long controller calls and configuration
 * applies start under it, run after it is released, and are then checked again against the session
 * they began in. Start or ProbeStart claims ownership, heartbeats keep the lease alive, and
 * StopOwnedAsync resets it all; it is called from Stop, from failed starts and from the watchdog.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Dordator.Shared;

namespace Dordator.Service;

/// <summary>
/// Holds at most one owned session at a time. The session fields below change only while gate is
/// held; ServeAsync also reads owner without the gate as an early filter.
/// </summary>
internal sealed class ServiceHost : IDisposable
{
    /// <summary>
    /// Lets the geo input send a reply on this connection's pipe. Its single fixed reply has
    /// success true, the state text "rejected", and every other field empty.
    /// </summary>
    private sealed class ReplyWriter
    {
        public required NamedPipeServerStream pipe;
        public Task WriteReplyAsync(CancellationToken token) => ServiceProtocol.WriteAsync(pipe, new ServiceReply(true, "rejected", null, null, default, null, null, null, null, null, null, null, null, null, null, null, null), token);
    }
    /// <summary>
    /// Per-connection state shared by ServeAsync and the geo callback. timeout is the request's
    /// cancellation source, fired by the time limit, by service stop or by a client disconnect.
    /// observation ends the disconnect watcher once serving is over.
    /// </summary>
    private sealed class ConnectionContext
    {
        public CancellationTokenSource? timeout;
        public CancellationTokenSource? observation;
        public bool connecting;
        public Task? disconnectObservation;
        public required ReplyWriter replyWriter;
        public void StartDisconnectObservation()
        {
            // Watches for a disconnect only on Start and ClearTunFallback connections, and starts
            // at most once. If the client goes away, timeout is cancelled, which aborts the core
            // call in flight. It is reached either directly or through the geo input's callback.
            if (connecting && disconnectObservation == null) disconnectObservation = ServiceHost.ObserveClientDisconnectAsync(replyWriter.pipe, timeout!, observation!.Token);
        }
    }
    private readonly IServiceCore core;
    private readonly TimeProvider probeClock;
    /// <summary>
    /// How long a stopped (owner, probe id) pair keeps blocking a new ProbeStart for the same pair,
    /// measured on probeClock.
    /// </summary>
    internal static readonly TimeSpan StoppedProbeRetention = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Cap on remembered stopped probes. At the cap, ProbeStart is refused and RememberStoppedProbe
    /// throws for a new key.
    /// </summary>
    internal const int MaximumStoppedProbes = 1024;
    /// <summary>
    /// The running configuration apply. While it is non-null, SetLogLevel, ClearTunFallback,
    /// controller writes and further transfers are refused, until ApplyConfigurationAsync or
    /// StopOwnedAsync clears it.
    /// </summary>
    private Task<Exception?>? configurationApply;
    /// <summary>
    /// Set when an apply ended without a confirmed outcome. State then reports Stopped unless the
    /// core still forwards traffic; only StopOwnedAsync clears it.
    /// </summary>
    private bool configurationApplyUnknown;
    /// <summary>
    /// Number of Write and Rewrite controller calls in flight for the current session. Transfers
    /// and TUN activation are refused while it is non-zero.
    /// </summary>
    private int activeCoreWrites;
    /// <summary>
    /// Cancelled by Stop. It ends the accept loop and the watchdog, and through the linked timeouts
    /// every open connection.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Keys are (owner SID, probe id); values are probeClock timestamps of when each probe was
    /// stopped.
    /// </summary>
    private readonly Dictionary<(string Owner, string Id), long> stoppedProbes = new();
    /// <summary>
    /// Serializes every change to session state. It is held across core start, stop and TUN
    /// activation, but released while controller requests and configuration applies run, so those
    /// do not block other clients.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// runtimeRevision is a GUID issued at each normal start and at each confirmed apply. logOwner
    /// and logSession are not cleared by StopOwnedAsync, so a caller can still read its logs after
    /// its session stops.
    /// </summary>
    private string? owner, connectionId, runtimeRevision, activeCoreVersion, logOwner, logSession, probeId;
    /// <summary>
    /// Per-session token source, created at each start and cancelled by StopOwnedAsync. In-flight
    /// work compares it by reference to detect that its session was replaced.
    /// </summary>
    private CancellationTokenSource? sessionCancellation;
    /// <summary>
    /// Stopwatch timestamp of the owner's last start, heartbeat or TUN activation; CheckLeaseAsync
    /// compares it with the lease age.
    /// </summary>
    private long lastHeartbeat;
    /// <summary>
    /// True when Start asked for TUN to be deferred; ClearTunFallback requires it.
    /// </summary>
    private bool deferredTun;
    /// <summary>The geo resources the owned core or probe was started with.</summary>
    private IReadOnlyList<GeoResourceDescriptor>? startedGeo;
    /// <summary>
    /// probeClock only drives stopped-probe retention; heartbeat ages are measured with Stopwatch
    /// directly.
    /// </summary>
    internal ServiceHost(IServiceCore core, TimeProvider? probeClock = null) { this.core = core; this.probeClock = probeClock ?? TimeProvider.System; }
    public ServiceHost() : this(new CoreSupervisor()) { }
    /// <summary>
    /// Reports Stopped in two cases: an unconfirmed apply while the core is not forwarding, or an
    /// owned session whose core has stopped or whose session was cancelled. Otherwise a running
    /// core with a probe id reports Probing, and in all other cases the core's own state is passed
    /// through.
    /// </summary>
    private string State => configurationApplyUnknown && !core.ForwardingAfterUnconfirmedApply
        || owner is not null && (core.State == CoreState.Stopped || sessionCancellation?.IsCancellationRequested == true)
            ? CoreState.Stopped
            : probeId is not null && core.State == CoreState.Running
                ? CoreState.Probing
                : core.State;
    /// <summary>
    /// Only signals shutdown; RunAsync does the shutdown work after its loop sees the cancellation.
    /// </summary>
    public void Stop() => stopping.Cancel();
    public async Task RunAsync()
    {
        // A global named mutex, with a distinct name for the TUN and non-TUN service, keeps a
        // second host process from serving the same pipe.
        using var singleton = new Mutex(false, InstallationLayout.IsTunService ? "Global\\DORDATOR_TUN_HOST" : "Global\\DORDATOR_H_CHANNEL",
            out bool created);
        if (!created) throw new InvalidOperationException("Another instance owns this service pipe.");
        TrustedRuntimeDirectory.CleanupOrphanSessions();
        // The lease watchdog runs for as long as the accept loop does.
        Task watchdog = WatchAsync(stopping.Token);
        var clients = new List<Task>();
        Exception? failure = null;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                // Finished connections are dropped first. At the limit, the loop waits for one
                // connection to end, so it never creates more pipe instances than CreatePipe
                // allows.
                clients.RemoveAll(t => t.IsCompleted);
                if (clients.Count >= Product.ConcurrentServiceRequests)
                { await Task.WhenAny(clients); continue; }
                NamedPipeServerStream pipe = CreatePipe();
                // If the wait fails or is cancelled, the unconnected instance is disposed before
                // the exception leaves the loop.
                try { await pipe.WaitForConnectionAsync(stopping.Token);}
                catch { pipe.Dispose(); throw; }
                // ServeAsync is not awaited here, so a slow client does not delay accepting the
                // next one.
                clients.Add(ServeAsync(pipe));
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        catch (Exception ex) { failure = ex; }
        // Shutdown runs in this order: stop new work, let every connection finish, end the
        // watchdog, then stop the core. A loop failure is rethrown afterwards with its original
        // stack trace.
        stopping.Cancel(); await Task.WhenAll(clients); await watchdog; await core.StopAsync();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        var writer = new ReplyWriter { pipe = pipe };
        // The pipe is disposed when ServeAsync returns, after the finally block below has awaited
        // the disconnect watcher.
        using var _pipe = writer.pipe;
        var connection = new ConnectionContext
        {
            replyWriter = writer,
            timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token)
        };
        using var _timeout = connection.timeout;
        connection.observation = new CancellationTokenSource();
        using var _observation = connection.observation;
        // Default 20-second limit for the whole exchange, which is also cancelled by service stop;
        // it is widened below for long-running actions.
        connection.timeout.CancelAfter(TimeSpan.FromSeconds(20));
        ServiceGeoInput? geo = null;
        bool readingConfiguration = false;
        connection.connecting = false;
        connection.disconnectObservation = null;
        try
        {
            Exception? failure = null;
            try
            {
                // The client SID comes from the pipe handle before anything is read, so a
                // non-owner is refused without its request being parsed.
                string? expectedSid = PipeClientIdentity.GetSid(connection.replyWriter.pipe.SafePipeHandle);
                // owner is read without the gate here; HandleAsync repeats the ownership check
                // while holding it.
                if (!PipeClientIdentity.MayReadRequest(Volatile.Read(in owner), expectedSid))
                {
                    using (var window = CancellationTokenSource.CreateLinkedTokenSource(connection.timeout.Token))
                    {
                        // The refusal gets at most one second, so an unresponsive client cannot
                        // hold the connection open.
                        window.CancelAfter(TimeSpan.FromSeconds(1));
                        await ServiceProtocol.WriteAsync(connection.replyWriter.pipe,
                            new ServiceReply(false, CoreState.Stopped, null, "the service is already owned by another identity", default, null, null, null, null, null, null, null, null, null, null, null, null), window.Token);
                    }
                    return;
                }
                var request = await ReadRequestAsync(connection.replyWriter.pipe, connection.timeout.Token);
                // Because && binds tighter than ||, the limit is widened for Start and
                // ClearTunFallback always, and for Stream or ProbeStream only when the path
                // carries a delay timeout that the policy recognizes.
                connection.connecting = request.Action is ServiceAction.Start or ServiceAction.ClearTunFallback;
                if (connection.connecting || request.Action is ServiceAction.Stream or ServiceAction.ProbeStream
                    && CoreConfigurationPolicy.TryGetDelayTimeoutMilliseconds(request.Path ?? "", out _))
                    connection.timeout.CancelAfter(ServiceTimeouts.ForRequest(request));
                string sid = null!;
                // The SID is read again while impersonating the client, and VerifyAfterRead
                // compares it with the SID taken from the handle. HandleAsync receives this
                // impersonated SID.
                connection.replyWriter.pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    using var identity = WindowsIdentity.GetCurrent(true);
                    sid = identity?.User?.Value!;
                }));
                PipeClientIdentity.VerifyAfterRead(expectedSid, sid);
                // A large configuration arrives in two steps. The descriptor is validated and
                // "ready" is sent; then the body is read and the identity checked again before the
                // body replaces ConfigurationBody, which HandleAsync requires to be null.
                if (request.ConfigurationBody is not null)
                {
                    var descriptor = ConfigurationTransfer.ValidateDescriptor(request);
                    await ServiceProtocol.WriteAsync(connection.replyWriter.pipe,
                        new ServiceReply(true, "ready", null, null, default, null, null, null, null, null, null, null, null, null, null, null, null), connection.timeout.Token);
                    // While this is true, a failure means the client is partway through sending
                    // the body, so no failure reply is written.
                    readingConfiguration = true;
                    var body = await ConfigurationTransfer.ReadAsync(connection.replyWriter.pipe, descriptor, connection.timeout.Token);
                    string? actual = null;
                    connection.replyWriter.pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                    {
                        using var identity = WindowsIdentity.GetCurrent(true);
                        actual = identity?.User?.Value;
                    }));
                    PipeClientIdentity.VerifyAfterRead(expectedSid, actual);
                    request = request with { Configuration = body, ConfigurationBody = null };
                    readingConfiguration = false;
                }
                if (request.GeoResources is not null)
                {
                    if (request.Action is not (ServiceAction.Start or ServiceAction.ProbeStart))
                        throw new InvalidDataException("GeoX resources are not valid for this service request.");
                    // Called by the geo input. It checks the impersonated identity again and only
                    // then starts the disconnect watcher, which reads from the same pipe. Requests
                    // without geo resources start the watcher straight away in the else branch.
                    var retainGeoStream = new Action(() =>
                    {
                        string? actual = null;
                        connection.replyWriter.pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                        {
                            using var identity = WindowsIdentity.GetCurrent(true);
                            actual = identity?.User?.Value;
                        }));
                        PipeClientIdentity.VerifyAfterRead(expectedSid, actual);
                        connection.StartDisconnectObservation();
                    });
                    // The geo input receives the pipe, the fixed reply writer, the callback above
                    // and the pipe's Dispose.
                    geo = new ServiceGeoInput(request.GeoResources, connection.replyWriter.pipe, connection.replyWriter.WriteReplyAsync,
                        retainGeoStream, connection.replyWriter.pipe.Dispose);
                }
                else connection.StartDisconnectObservation();
                var stream = connection.replyWriter.pipe;
                var reply = await HandleAsync(sid, request, connection.timeout.Token, geo);
                await ServiceProtocol.WriteAsync(stream, reply, connection.timeout.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                failure = ex;
            }
            if (failure is not null)
            {
                // No failure reply is sent while a configuration body is being read, or while a
                // geo payload that was announced as ready is incomplete; the connection simply
                // closes. Cancellations also end without any reply.
                if (readingConfiguration || geo is not null && geo.ReadySent && !geo.PayloadComplete) return;
                // Errors while writing the failure reply are ignored, because the client may
                // already be gone.
                try { await ServiceProtocol.WriteAsync(connection.replyWriter.pipe, FailureReply(failure), connection.timeout.Token); } catch { }
            }
        }
        finally
        {
            // Stops the watcher's pending read and waits for it, so the pipe is not disposed while
            // a read is still active.
            connection.observation.Cancel();
            if (connection.disconnectObservation is { } observation) await observation;
        }
    }
    /// <summary>
    /// Reads a single byte. A zero-length read (end of stream) or an IOException counts as a
    /// disconnect and cancels request, unless stop was already signalled. If the client sends a
    /// byte instead, watching ends without cancelling.
    /// </summary>
    internal static async Task ObserveClientDisconnectAsync(Stream pipe, CancellationTokenSource request, CancellationToken stop)
    {
        try
        {
            if (await pipe.ReadAsync(new byte[1], stop) == 0 && !stop.IsCancellationRequested) request.Cancel();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (IOException) { if (!stop.IsCancellationRequested) request.Cancel(); }
    }
    internal static async Task<ServiceRequest> ReadRequestAsync(Stream stream, CancellationToken ct)
    {
        using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the request read at two seconds within the caller's limit, so a client that
        // connects and sends nothing is dropped quickly.
        readCancellation.CancelAfter(TimeSpan.FromSeconds(2));
        return await ServiceProtocol.ReadAsync<ServiceRequest>(stream, readCancellation.Token);
    }
    private static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        // Inherited rules are discarded. Network logons are denied outright, even for
        // administrators, because the deny entry matches any network token. LocalSystem and
        // Administrators get full control; interactive users get read and write only.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Uses the same instance limit as the accept loop, with 4096-byte input and output
        // buffers, byte mode and asynchronous I/O.
        return NamedPipeServerStreamAcl.Create(InstallationLayout.IsTunService ? NamedPipeServiceProtocol.TunPipePath : NamedPipeServiceProtocol.FChannelPipePath,
            PipeDirection.InOut, Product.ConcurrentServiceRequests, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
    }
    /// <summary>
    /// Checks field combinations before taking the gate, then checks ownership and dispatches while
    /// holding it. Controller requests start under the gate, are awaited after it is released, and
    /// are then checked against the session they started in.
    /// </summary>
    internal async Task<ServiceReply> HandleAsync(string sid, ServiceRequest request, CancellationToken ct,
        ServiceGeoInput? geo = null)
    {
        // Examples: a ConnectionId of "abc" on Start fails the "D" GUID format; any ConnectionId
        // on Stream fails the action check; Disconnect or ClearTunFallback without one is also
        // rejected.
        if (request.ConnectionId is not null &&
            (request.Action is not (ServiceAction.Start or ServiceAction.Disconnect or ServiceAction.ClearTunFallback) ||
             !Guid.TryParseExact(request.ConnectionId, "D", out _)) ||
            request.ConnectionId is null && request.Action is ServiceAction.Disconnect or ServiceAction.ClearTunFallback)
            throw new InvalidDataException("The supplied connection identifier is malformed.");
        // DeferTun needs Start together with a connection id. ClearTunFallback must carry no
        // configuration, body, path or rewrite.
        if (request.DeferTun && (request.Action != ServiceAction.Start || request.ConnectionId is null) ||
            request.Action == ServiceAction.ClearTunFallback && (request.Configuration is not null || request.Body is not null || request.Path is not null || request.Rewrite is not null))
            throw new InvalidDataException("The requested TUN operation is not valid for this service request.");
        string? requestedVersion = request.CoreVersion;
        if (requestedVersion is not null &&
            ((request.Action is not (ServiceAction.Start or ServiceAction.ProbeStart)) || !MihomoDistribution.ValidVersion(requestedVersion)))
            throw new InvalidDataException("The requested Mihomo version is malformed.");
        if (request.AllowMixedPortFallback is not null && request.Action != ServiceAction.Start)
            throw new InvalidDataException("Mixed-port fallback can accompany only Start.");
        if (request.AcceptRawJsonResponse && request.Action is not (ServiceAction.Stream or ServiceAction.ProbeStream))
            throw new InvalidDataException("Raw JSON response acceptance is only valid for core streams.");
        // ServeAsync has already moved an accepted body into Configuration, so a body still
        // present here was never accepted through the transfer.
        if (request.ConfigurationBody is not null)
            throw new InvalidDataException("A transferred configuration body must be accepted before service dispatch.");
        // A port of 0 or 65536 is rejected, as is any port sent with an action other than Start.
        if (request.ControllerPort is { } expectedControllerPort &&
            (request.Action != ServiceAction.Start || expectedControllerPort is < 1 or > 65535))
            throw new InvalidDataException("The requested controller port is outside the service-owned range.");
        // These two actions have their own handlers and are the only ones that reach them carrying
        // ExpectedRuntimeRevision; every other action with it is rejected below.
        if (request.Action == ServiceAction.ConfigurationTransfer)
            return await ApplyConfigurationAsync(sid, request, ct, geo);
        if (request.Action == ServiceAction.ValidateConfiguration)
            return await ProbeGeoResourcesAsync(sid, request, ct, geo);
        if (request.ExpectedRuntimeRevision is not null) throw new InvalidDataException("Only a service-confirmed configuration transfer may expect a runtime revision.");
        if (request.CoreLogSessionId is not null &&
            (request.Action is not (ServiceAction.Start or ServiceAction.ReadLogs or ServiceAction.ClearLogs)
            || !(Guid.TryParseExact(request.CoreLogSessionId, "D", out _))))
            throw new InvalidDataException("The supplied core log session identifier is malformed.");
        // Log requests may carry only a log session id, plus a valid level in Body for
        // SetLogLevel.
        if ((request.Action is ServiceAction.ReadLogs or ServiceAction.ClearLogs or ServiceAction.SetLogLevel) &&
            (request.Configuration is not null || request.Path is not null || request.Rewrite is not null ||
             request.ProbeId is not null || request.GeoResources is not null || geo is not null ||
             request.ControllerPort is not null ||
             (request.Action == ServiceAction.SetLogLevel
                ? !CoreLogPrivacy.IsValidLevel(request.Body)
                : request.Body is not null)))
            throw new InvalidDataException("A core log request contains endpoint or configuration fields.");
        Task<string>? pendingRequest = null;
        CancellationTokenSource? stop = null;
        CancellationTokenSource? requestStopping = null;
        string? requestProbeId = null;
        // Write and Rewrite change the running core and are counted in activeCoreWrites.
        bool mutatesActiveCore = request.Action is ServiceAction.Write or ServiceAction.Rewrite;
        await gate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            // The binding ownership check, now made while holding the gate.
            if (owner is not null && owner != sid)
                return new(false, CoreState.Stopped, null, "the service is already owned by another identity", default, null, null, null, null, null, null, null, null, null, null, null, null);
            // A geo input must come with a Start or ProbeStart and match the resources that
            // request declares.
            if (request.GeoResources is not null || geo is not null)
            {
                if (request.Action is not (ServiceAction.Start or ServiceAction.ProbeStart) || geo?.Matches(request.GeoResources!) != true)
                    throw new InvalidDataException("The GeoX payload does not match the service request.");
            }
            bool probeRequest = request.Action is ServiceAction.ProbeStart or ServiceAction.ProbeStop or ServiceAction.ProbeStream or ServiceAction.ProbeHeartbeat;
            // A Disconnect naming a connection id that no longer owns the session succeeds without
            // touching the current session.
            if (request.Action == ServiceAction.Disconnect && request.ConnectionId != connectionId)
                return new(true, CoreState.Stopped, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
            // Probe actions other than ProbeStart must name the current probe id when a session
            // exists. Outside this branch, a ProbeId on a normal request, or any action except
            // Status while a probe owns the service, is refused.
            if (probeRequest)
            {
                // Probe requests never carry rewrite or body. Only ProbeStart may carry a
                // configuration, and only ProbeStream a path.
                if (!ProbeConfigurationPolicy.IsValidId(request.ProbeId) || request.Rewrite is not null || request.Body is not null ||
                    request.Action != ServiceAction.ProbeStart && request.Configuration is not null ||
                    request.Action != ServiceAction.ProbeStream && request.Path is not null)
                    throw new InvalidDataException("A probe request contains unsupported or conflicting fields.");
                if (request.Action != ServiceAction.ProbeStart && owner is not null && (probeId is null || probeId != request.ProbeId))
                    return new(false, State, null, "another service controller is active", default, null, null, null, null, null, null, null, null, null, null, null, null);
            }
            else if (request.ProbeId is not null || probeId is not null && request.Action != ServiceAction.Status)
                return new(false, State, null, "an isolated probe is owned by this service", default, null, null, null, null, null, null, null, null, null, null, null, null);
            switch (request.Action)
            {
                case ServiceAction.Status:
                    // Ports, core process, connection id and version go only to the owner of a
                    // normal, non-probe session. The revision is also withheld while an apply's
                    // outcome is unknown.
                    return new(true, State, null, null, default, null,
                        owner == sid && probeId == null && !configurationApplyUnknown ? runtimeRevision : null,
                        owner == sid && probeId == null ? core.ActiveControllerPort : null, null,
                        owner == sid && probeId == null ? core.ActiveMixedPort : null,
                        owner == sid && probeId == null ? core.DnsListenerIssue : null, 4, 1, null,
                        owner == sid && probeId == null ? core.ActiveCoreProcess : null,
                        owner == sid && probeId == null ? connectionId : null,
                        owner == sid && probeId == null ? activeCoreVersion : null);
                case ServiceAction.Heartbeat:
                    if (owner == sid)
                    {
                        // Refreshes the lease. If the last apply was unconfirmed but the core
                        // reports forwarding, forwarding is verified; a failed check replies
                        // Stopped without ending the session.
                        lastHeartbeat = Stopwatch.GetTimestamp();
                        if (configurationApplyUnknown && core.ForwardingAfterUnconfirmedApply && !await core.VerifyForwardingAsync(ct))
                            return new(true, CoreState.Stopped, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                    }
                    return new(true, State, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                case ServiceAction.Start:
                case ServiceAction.ProbeStart:
                    // Any non-null owner here is the caller itself, so even the owner must stop
                    // before starting again.
                    if (owner is not null)
                        return new(false, State, null, "another service controller is active", default, null, null, null, null, null, null, null, null, null, null, null, null);
                    if (request.Action == ServiceAction.ProbeStart)
                    {
                        // A ProbeStart for a pair stopped within the last 60 seconds is refused,
                        // so a start that arrives after its own stop does not bring the probe
                        // back.
                        PruneStoppedProbes();
                        if (stoppedProbes.ContainsKey((sid, request.ProbeId!)))
                            return new(false, State, null, "the isolated probe was already stopped", default, null, null, null, null, null, null, null, null, null, null, null, null);
                        if (stoppedProbes.Count >= MaximumStoppedProbes)
                            return new(false, State, null, "too many recent isolated probes were stopped", default, null, null, null, null, null, null, null, null, null, null, null, null);
                    }
                    // Version selection applies only when the core is the concrete supervisor.
                    if (core is CoreSupervisor compatibleCore) compatibleCore.SelectedVersion = request.CoreVersion;
                    // Session fields are set before the core starts, so clients connecting during
                    // a slow start already see the owner in ServeAsync's early check.
                    owner = sid;
                    connectionId = request.ConnectionId;
                    deferredTun = request.DeferTun;
                    activeCoreVersion = request.CoreVersion ?? MihomoDistribution.EmbeddedVersion;
                    // Logs carry over between starts only when the same SID reuses the same log
                    // session id.
                    if (logOwner != sid || logSession != request.CoreLogSessionId) core.ClearLogs();
                    logOwner = sid;
                    logSession = request.CoreLogSessionId;
                    probeId = request.Action == ServiceAction.ProbeStart ? request.ProbeId : null;
                    startedGeo = geo?.Resources;
                    sessionCancellation = new();
                    // Set before the start and refreshed after it, because the start holds the
                    // gate and may take longer than the 30-second lease.
                    lastHeartbeat = Stopwatch.GetTimestamp();
                    try
                    {
                        if (probeId is null)
                            await core.StartAsync(request.Configuration ?? "", ct, request.Rewrite, geo, request.ControllerPort,
                                request.AllowMixedPortFallback, request.DeferTun);
                        else if (geo is not null)
                            await core.StartProbeAsync(request.Configuration ?? "", ct, geo);
                        else await core.StartProbeAsync(request.Configuration ?? "", ct);
                        // Each normal start issues a fresh revision, which the next configuration
                        // transfer must quote.
                        if (probeId is null) runtimeRevision = Guid.NewGuid().ToString("D");
                        lastHeartbeat = Stopwatch.GetTimestamp();
                        return new(true, State, null, null, default, null, runtimeRevision, probeId is null ? core.ActiveControllerPort : null,
                            null, probeId is null ? core.ActiveMixedPort : null, probeId is null ? core.DnsListenerIssue : null,
                            null, null, null, null, connectionId, activeCoreVersion);
                    }
                    catch
                    {
                        // Any start failure tears down the half-built session before the error
                        // reaches ServeAsync.
                        await StopOwnedAsync();
                        throw;
                    }
                case ServiceAction.ClearTunFallback:
                    // TUN is activated only for the deferring owner on its own connection, and
                    // only while no apply or controller write is in flight.
                    if (!deferredTun || owner != sid || request.ConnectionId != connectionId ||
                        configurationApply is not null || configurationApplyUnknown || activeCoreWrites != 0)
                        return new(false, State, null, "TUN cannot be activated in the current service state", default, null, null, null, null, null, null, null, null, null, null, null, null);
                    try
                    {
                        await core.ActivateTunAsync(ct);
                        lastHeartbeat = Stopwatch.GetTimestamp();
                        return new(true, State, null, null, default, null, null, null, null, null, core.DnsListenerIssue, null,
                            null, null, null, connectionId, null);
                    }
                    catch
                    {
                        await StopOwnedAsync();
                        throw;
                    }
                case ServiceAction.Stop:
                case ServiceAction.Disconnect:
                    // When a session exists, only its owner gets here, and only for a non-probe
                    // session. With no session, this just asks the core to stop.
                    await StopOwnedAsync();
                    return new(true, State, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                case ServiceAction.ProbeStop:
                    // With nothing running, the probe id is still recorded, so a ProbeStart that
                    // arrives later is refused.
                    if (owner is null)
                    {
                        RememberStoppedProbe(sid, request.ProbeId!);
                        return new(true, CoreState.Stopped, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                    }
                    // Reached only by the owner of this same probe, because of the probe-id check
                    // earlier; StopOwnedAsync records the stop.
                    await StopOwnedAsync();
                    return new(true, State, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                case ServiceAction.ProbeHeartbeat:
                    if (owner != sid) return new(false, State, null, "the probe is owned by another identity", default, null, null, null, null, null, null, null, null, null, null, null, null);
                    lastHeartbeat = Stopwatch.GetTimestamp();
                    return new(true, State, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                case ServiceAction.ReadLogs:
                    // Logs are returned only for the SID and log session that started them; a
                    // different session id gets an empty list, not an error.
                    IReadOnlyList<CoreLogEntry> logs = logOwner == sid && logSession is not null && logSession == request.CoreLogSessionId
                        ? core.ReadLogs()
                        : Array.Empty<CoreLogEntry>();
                    return new(true, State, JsonSerializer.Serialize(logs), null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                case ServiceAction.ClearLogs:
                    if (logOwner == sid && logSession is not null && logSession == request.CoreLogSessionId) core.ClearLogs();
                    return new(true, State, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                case ServiceAction.SetLogLevel:
                    // Level changes are limited to the owner's normal session while no apply is
                    // pending or unconfirmed.
                    if (owner != sid || probeId is not null || configurationApply is not null || configurationApplyUnknown)
                        return new(false, State, null, "the log level cannot be changed in the current service state", default, null, null, null, null, null, null, null, null, null, null, null, null);
                    await core.SetLogLevelAsync(request.Body, ct);
                    return new(true, State, null, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                default:
                    // The remaining actions are controller calls. Mutating ones are refused during
                    // a transfer, and an unknown transfer outcome gets its own failure code.
                    if (mutatesActiveCore && (configurationApply is not null || configurationApplyUnknown))
                        return new(false, State, null, "another configuration transfer is in progress",
                            configurationApplyUnknown ? DiagnosticFailureCode.TransferOutcomeUnknown : DiagnosticFailureCode.CoreFailed,
                            null, null, null, null, null, null, null, null, null, null, null, null);
                    // The path is checked against the probe allow-list for ProbeStream and against
                    // the normal allow-list for every other action.
                    if (owner != sid || sessionCancellation is null || !(request.Action == ServiceAction.ProbeStream
                            ? ProbeConfigurationPolicy.IsAllowedApi(request.Path ?? "")
                            : CoreConfigurationPolicy.IsAllowedApi(request.Action, request.Path ?? "")))
                        throw new UnauthorizedAccessException("The service denied the requested controller API.");
                    // The session source and probe id are captured so the response can be matched
                    // to the same session later.
                    requestStopping = sessionCancellation;
                    requestProbeId = probeId;
                    // Linked so that StopOwnedAsync cancelling the session also cancels this call.
                    stop = CancellationTokenSource.CreateLinkedTokenSource(ct, requestStopping.Token);
                    try
                    {
                        // ProbeStream reaches the core as an ordinary Stream. The call starts here
                        // but is awaited only after the gate is released.
                        pendingRequest = core.RequestAsync(request.Action == ServiceAction.ProbeStream ? ServiceAction.Stream : request.Action,
                            request.Path, request.Body, stop.Token);
                    }
                    catch
                    {
                        // If the call throws before returning a task, the linked source is
                        // disposed here, since the later finally is never reached.
                        stop.Dispose();
                        throw;
                    }
                    // Counted only once the call has started, which matches the decrement in the
                    // final finally block.
                    if (mutatesActiveCore) activeCoreWrites++;
                    break;
            }
        }
        finally { gate.Release(); }
        try
        {
            // The gate is free while the controller responds, so heartbeats and status requests
            // can proceed meanwhile.
            string response = await pendingRequest;
            await gate.WaitAsync(ct);
            try
            {
                // If the session was stopped or replaced, or its probe changed, while waiting, the
                // response is discarded. The request ends as cancelled, which ServeAsync closes
                // without a reply.
                if (owner != sid || !ReferenceEquals(requestStopping, sessionCancellation) || requestProbeId != probeId || requestStopping.IsCancellationRequested)
                    throw new OperationCanceledException("The controller request was superseded by another service session.", ct);
                // In raw mode the response is wrapped as CoreJsonResponse instead of being
                // returned as text.
                if (!request.AcceptRawJsonResponse) return new(true, State, response, null, default, null, null, null, null, null, null, null, null, null, null, null, null);
                return new(true, State, null, null, default, null, null, null,
                    new CoreJsonResponse(response), null, null, null, null, null, null, null, null);
            }
            finally { gate.Release(); }
        }
        finally
        {
            stop?.Dispose();
            if (mutatesActiveCore)
            {
                // Waits without a token so the count is always corrected. A write from a stopped
                // session is not decremented, because StopOwnedAsync already reset the count to
                // zero.
                await gate.WaitAsync(CancellationToken.None);
                try { if (ReferenceEquals(requestStopping, sessionCancellation)) activeCoreWrites--; }
                finally { gate.Release(); }
            }
        }
    }
    /// <summary>
    /// Applies a new configuration to the running owned core as an optimistic update. The client
    /// quotes the current runtimeRevision, the work runs outside the gate, and the session and core
    /// state afterwards decide the reply: a new revision, an unchanged-configuration rejection, or
    /// an unknown outcome. Example: Start returned R1, a transfer quoting R1 succeeds and returns
    /// R2, and a second transfer still quoting R1 gets the unknown reply.
    /// </summary>
    private async Task<ServiceReply> ApplyConfigurationAsync(string sid, ServiceRequest request, CancellationToken ct, ServiceGeoInput? geo)
    {
        CancellationTokenSource ownedSession;
        CancellationTokenSource cancellation;
        Task<Exception?> work;
        string revision;
        await gate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            if (owner != sid) return new(false, CoreState.Stopped, null, "the transfer owner changed", default, null, null, null, null, null, null, null, null, null, null, null, null);
            // A transfer carries only a non-empty configuration and a 36-character revision, which
            // is the length of a "D" GUID as issued at start.
            if (probeId is not null || geo is not null || request.GeoResources is not null || request.ProbeId is not null || request.Path is not null || request.Body is not null || request.Rewrite is not null || string.IsNullOrEmpty(request.Configuration) ||
                request.ExpectedRuntimeRevision?.Length != 36)
                throw new InvalidDataException("The configuration transfer request is malformed.");
            if (configurationApplyUnknown) return ApplyUnknownReply();
            // A transfer already running, a core that is not running, or a stale revision all get
            // the unknown reply rather than a plain refusal.
            if (configurationApply is not null || State != CoreState.Running || sessionCancellation is null ||
                !string.Equals(runtimeRevision, request.ExpectedRuntimeRevision, StringComparison.Ordinal))
                return ApplyUnknownReply();
            // A controller write in flight blocks the transfer with the InvalidRequest code.
            if (activeCoreWrites != 0)
                return new(false, State, null, "the active core is serving a controller write", DiagnosticFailureCode.InvalidRequest, null, null, null, null, null, null, null, null, null, null, null, null);
            ownedSession = sessionCancellation;
            revision = Guid.NewGuid().ToString("D");
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, ownedSession.Token);
            // Published before the gate is released, so other requests see the transfer as in
            // progress.
            work = ApplyWorkerAsync(request.Configuration, cancellation.Token);
            configurationApply = work;
        }
        finally { gate.Release(); }
        using (cancellation)
        {
            // ApplyWorkerAsync returns its error instead of throwing, and the gate is retaken
            // without a token, so the bookkeeping below always runs.
            Exception? workError = await work;
            await gate.WaitAsync(CancellationToken.None);
            try
            {
                // If StopOwnedAsync ran meanwhile, the session is gone and the outcome cannot be
                // confirmed.
                if (!ReferenceEquals(sessionCancellation, ownedSession) || owner != sid || probeId is not null) return ApplyUnknownReply();
                // Cleared only if no later transfer has replaced it.
                if (ReferenceEquals(configurationApply, work)) configurationApply = null;
                // A cancelled session, or a core that stopped during the apply, leaves the running
                // configuration unknown.
                if (ownedSession.IsCancellationRequested || core.State != CoreState.Running)
                { configurationApplyUnknown = true; return ApplyUnknownReply(); }
                if (workError is null) { runtimeRevision = revision; return new(true, State, null, null, default, null, runtimeRevision, null, null, null,
                    core.DnsListenerIssue, null, null, null, null, null, null); }
                // An InvalidRequest rejection while the core still runs means the previous
                // configuration stays active. The old revision is returned and the state remains
                // known.
                if (workError is ConnectionFailureException { FailureCode: DiagnosticFailureCode.InvalidRequest } rejected &&
                    !ownedSession.IsCancellationRequested && core.State == CoreState.Running)
                    return new(false, State, null, "Mihomo rejected the unchanged running configuration", DiagnosticFailureCode.InvalidRequest,
                        rejected.NativeCode, runtimeRevision, null, null, null, null, null, null, null, null, null, null);
                // Any other failure marks the outcome unknown. A core that still forwards reports
                // its state and connection id with TransferOutcomeUnknown; otherwise the generic
                // unknown reply is returned.
                configurationApplyUnknown = true;
                return core.ForwardingAfterUnconfirmedApply && State == CoreState.Running
                    ? new(false, State, null, null, DiagnosticFailureCode.TransferOutcomeUnknown,
                        null, null, null, null, null, null, null, null, null, null, connectionId, null)
                    : ApplyUnknownReply();
            }
            finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Replies with the geo resources the caller's isolated probe was started with, as
    /// {"geo-resources": {file name: SHA-256}}; an empty object when it was started without any.
    /// </summary>
    private async Task<ServiceReply> ProbeGeoResourcesAsync(string sid, ServiceRequest request, CancellationToken ct, ServiceGeoInput? geo)
    {
        // Serves ValidateConfiguration as a read-only query: the request names a probe id and
        // carries no payload.
        if (!ProbeConfigurationPolicy.IsValidId(request.ProbeId) || geo is not null || request.GeoResources is not null ||
            request.Configuration is not null || request.Body is not null || request.Rewrite is not null)
            throw new InvalidDataException("The probe geo request is malformed.");
        await gate.WaitAsync(ct);
        try
        {
            // Answers only the caller's own probe with the named id.
            if (owner != sid || probeId is null || probeId != request.ProbeId)
                return new(false, State, null, "the isolated probe is not owned by this caller", default, null, null, null, null, null, null, null, null, null, null, null, null);
            var resources = new System.Text.Json.Nodes.JsonObject();
            // startedGeo is null for a probe started without resources, which yields an empty
            // object.
            foreach (var descriptor in startedGeo ?? [])
                resources[GeoResourceTransfer.FileName(descriptor)] = descriptor.Sha256;
            return new(true, State, new System.Text.Json.Nodes.JsonObject { ["geo-resources"] = resources }.ToJsonString(),
                null, default, null, null, null, null, null, null, null, null, null, null, null, null);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Turns a failed apply into a returned exception. ApplyConfigurationAsync and StopOwnedAsync
    /// both await it without a catch.
    /// </summary>
    private async Task<Exception?> ApplyWorkerAsync(string configuration, CancellationToken ct)
    {
        try
        {
            await core.ApplyConfigurationAsync(configuration, ct);
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }
    /// <summary>
    /// Replies Stopped with TransferOutcomeUnknown, for every case where the active configuration
    /// cannot be confirmed.
    /// </summary>
    private static ServiceReply ApplyUnknownReply() => new(false, CoreState.Stopped, null, "the configuration transfer outcome is not yet verified",
        DiagnosticFailureCode.TransferOutcomeUnknown, null, null, null, null, null, null, null, null, null, null, null, null);
    /// <summary>
    /// Called only while the gate is held. It cancels the session so in-flight controller calls and
    /// the apply stop, and waits for the apply worker; the worker never throws and needs no gate,
    /// so waiting here cannot deadlock with ApplyConfigurationAsync retaking the gate later. It
    /// then stops the core and resets the session fields, leaving log ownership in place.
    /// </summary>
    private async Task StopOwnedAsync()
    {
        // A stopped probe is recorded, so a delayed ProbeStart for the same id is refused.
        if (owner is not null && probeId is not null) RememberStoppedProbe(owner, probeId);
        sessionCancellation?.Cancel();
        if (configurationApply is { } applyWork) _ = await applyWork;
        await core.StopAsync();
        owner = probeId = connectionId = activeCoreVersion = null;
        deferredTun = false;
        startedGeo = null;
        runtimeRevision = null;
        configurationApply = null;
        configurationApplyUnknown = false;
        // In-flight writes find a different sessionCancellation afterwards and skip their
        // decrement, so zero stays correct.
        activeCoreWrites = 0;
        sessionCancellation?.Dispose();
        sessionCancellation = null;
    }
    private void PruneStoppedProbes()
    {
        // The snapshot from ToArray lets entries be removed while iterating. An entry exactly 60
        // seconds old is removed.
        long now = probeClock.GetTimestamp();
        foreach (var entry in stoppedProbes.Where(p => probeClock.GetElapsedTime(p.Value, now) >= StoppedProbeRetention).ToArray())
            stoppedProbes.Remove(entry.Key);
    }
    /// <summary>
    /// Stopping the same pair again only refreshes its timestamp. A new pair at the 1024 cap
    /// throws, and the exception propagates to the caller.
    /// </summary>
    private void RememberStoppedProbe(string sid, string id)
    {
        PruneStoppedProbes();
        var key = (sid, id);
        if (!stoppedProbes.ContainsKey(key) && stoppedProbes.Count >= MaximumStoppedProbes)
            throw new InvalidOperationException("Too many recent isolated probe-stop records are retained.");
        stoppedProbes[key] = probeClock.GetTimestamp();
    }
    /// <summary>
    /// Checks the lease every five seconds with a 30-second limit, so an abandoned session stops
    /// roughly 30 to 35 seconds after its last heartbeat, plus any wait for the gate. It ends when
    /// Stop cancels ct.
    /// </summary>
    private async Task WatchAsync(CancellationToken ct)
    {
        try {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(ct)) await CheckLeaseAsync(TimeSpan.FromSeconds(30), ct);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
    /// <summary>
    /// Stops the owned session when its core is no longer running, its session was cancelled, or no
    /// heartbeat arrived within maximumAge. Example: with maximumAge of 30 s, a heartbeat 31 s old
    /// stops the session and one 29 s old does not.
    /// </summary>
    internal async Task CheckLeaseAsync(TimeSpan maximumAge, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Cleanup and data errors from the stop are swallowed, so the watchdog keeps running;
            // other exceptions propagate.
            if (owner is not null && (core.State != CoreState.Running || sessionCancellation?.IsCancellationRequested == true ||
                Stopwatch.GetElapsedTime(lastHeartbeat) > maximumAge))
                try { await StopOwnedAsync(); } catch (Exception ex) when (ex is RuntimeCleanupException or InvalidDataException) { }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A ConnectionFailureException supplies its own code and native code. Otherwise cleanup errors
    /// map to CleanupUnresolved, data errors to InvalidRequest, and everything else to CoreFailed.
    /// The reported state is always Stopped.
    /// </summary>
    internal static ServiceReply FailureReply(Exception error)
    {
        var connection = error as ConnectionFailureException;
        var code = connection?.FailureCode ?? error switch
        {
            RuntimeCleanupException => DiagnosticFailureCode.CleanupUnresolved,
            InvalidDataException => DiagnosticFailureCode.InvalidRequest,
            _ => DiagnosticFailureCode.CoreFailed
        };
        return new(false, CoreState.Stopped, null, PublicError(error), code, connection?.NativeCode, null,
            null, null, null, null, null, null, null, null, null, null);
    }
    /// <summary>
    /// Only messages from the service's own exception types reach the client; every other exception
    /// is replaced with fixed text.
    /// </summary>
    private static string PublicError(Exception ex) => ex switch
    {
        ConnectionFailureException or InvalidDataException or RuntimeCleanupException => ex.Message,
        UnauthorizedAccessException => "the client identity is not authorized",
        FileNotFoundException => "the verified native controller is unavailable",
        TimeoutException => "the requested core operation did not complete within the service quota",
        _ => "the requested core operation failed"
    };
    /// <summary>
    /// Also disposes the core, which the host received at construction.
    /// </summary>
    public void Dispose()
    {
        stopping.Dispose();
        sessionCancellation?.Dispose();
        core.Dispose();
        gate.Dispose();
    }
}

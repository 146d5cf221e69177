using System.IO.Pipes;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Dordator.Shared;
using System.Text.Json;
using System.Net.Sockets;

namespace Dordator.Service;

/// <summary>The only owner of Mihomo. Controller traffic stays on the loopback management interface.</summary>
internal sealed class CoreSupervisor : IServiceCore, IDisposable
{
    /// <summary>
    /// Administrative configuration as validated at start, before runtime rewriting, or as last
    /// applied. ApplyConfigurationAsync compares new candidates against it. It is null while idle,
    /// for probes and after StopAsync.
    /// </summary>
    private JsonObject? acceptedLogicalConfiguration;
    /// <summary>
    /// The configuration the core actually runs, including the forced controller, secret, ports and
    /// TUN device. The mixed port and TUN state are read from here. It is null for probes and when
    /// stopped.
    /// </summary>
    private JsonObject? acceptedRuntimeConfiguration;
    /// <summary>
    /// Set when a controller apply failed after the request may have reached the core, so the
    /// running configuration is not known. Only StopAsync clears it, and while it is set State
    /// reports Faulted unless forwarding was verified.
    /// </summary>
    private bool configurationApplyUnknown = false;
    /// <summary>
    /// Result of the forwarding check taken right after an unconfirmed apply. True keeps State out
    /// of Faulted despite the unknown configuration.
    /// </summary>
    public bool ForwardingAfterUnconfirmedApply { get; private set; } = false;
    /// <summary>
    /// Removes a session directory during StopAsync. The public constructor supplies
    /// TrustedRuntimeDirectory.CleanupOwnedSessionAsync.
    /// </summary>
    private readonly Func<string, Task> cleanupSession;
    /// <summary>
    /// Waits during StopAsync for a process that has no job attached. It defaults to a ten-second
    /// owned-handle wait.
    /// </summary>
    private readonly Func<Process, Task> waitForExit;
    /// <summary>
    /// When true, TUN may not be enabled at start and GUID-named sessions under the root are
    /// cleaned first. The desktop distribution is opened, ActivateTunAsync is refused, and
    /// readiness also verifies mixed-proxy ownership when TUN is off.
    /// </summary>
    private readonly bool ordinary;
    /// <summary>
    /// Version passed to the distribution lookup. On the desktop path a null falls back to
    /// MihomoPin.SelectedVersion.
    /// </summary>
    internal string? SelectedVersion { get; set; }
    /// <summary>
    /// The port comes from the HttpClient base address, so it is reported only after start has
    /// published the client and State is Active.
    /// </summary>
    public int? ActiveControllerPort =>
        State == CoreState.Active ? http?.BaseAddress?.Port : null;
    /// <summary>
    /// Replaced by every inbound readiness wait with the result of InboundReadiness.WaitAsync, and
    /// cleared by StopAsync.
    /// </summary>
    public DnsListenerIssue? DnsListenerIssue { get; private set; }
    /// <summary>
    /// Read from the accepted runtime configuration, which holds the port the core was really
    /// started with. For example, it is 7890 when the configuration omitted mixed-port and no
    /// fallback was requested.
    /// </summary>
    public int? ActiveMixedPort =>
        State == CoreState.Active
            ? acceptedRuntimeConfiguration?["mixed-port"]?.GetValue<int>() : null;
    /// <summary>
    /// Identifies the child by process id plus UTC start-time ticks, so a reused id with a
    /// different start time gives a different identity. It is null unless the core is Active with a
    /// mixed port and a process.
    /// </summary>
    public CoreProcessIdentity? ActiveCoreProcess =>
        ActiveMixedPort is not null && process is { } live
            ? new CoreProcessIdentity(
                live.Id, live.StartTime.ToUniversalTime().Ticks)
            : null;
    /// <summary>
    /// Holds the named mutex handle for the whole core lifetime. StartAsync refuses to run when
    /// another handle had already created it.
    /// </summary>
    private Mutex? coreLifetime;
    private Process? process;
    /// <summary>
    /// Job that launches and stops the child. A job that still owns a process while process is null
    /// makes State report Faulted.
    /// </summary>
    private ChildProcessJob? job;
    /// <summary>
    /// Authenticated controller client. Assigning it is the last start step, which moves State from
    /// Preparing to Active.
    /// </summary>
    private HttpClient? http;
    /// <summary>
    /// DiagnosticFailureCode of the first TUN failure seen in the child's log, with 0 meaning none.
    /// It is accessed through Volatile and Interlocked because the log callback writes it.
    /// </summary>
    private int tunStartupFailure;
    /// <summary>
    /// Per-session log buffer. Each appended line carries the generation returned by
    /// ConfigurePrivacy.
    /// </summary>
    private readonly CoreLogBuffer logs = new();
    /// <summary>
    /// Random per-start directory under the runtime root. It holds runtime.json, the Geo files and
    /// the child's TEMP, and is removed through cleanupSession.
    /// </summary>
    private string? sessionDirectory;
    /// <summary>
    /// Bundled native tree. It holds the core distribution and the geo subfolder that
    /// WriteRuntimeAsync copies from.
    /// </summary>
    private readonly string nativeDirectory = Path.Combine(AppContext.BaseDirectory, "third_party");
    /// <summary>
    /// Called at each start to obtain the runtime root before any session directory is created.
    /// </summary>
    private readonly Func<string> runtimeRoot = TrustedRuntimeDirectory.VerifyForStart;

    public CoreSupervisor() : this(TrustedRuntimeDirectory.CleanupOwnedSessionAsync)
    {
    }

    /// <summary>
    /// Lets the session cleanup and the wait for a job-less process be replaced. A null waitForExit
    /// uses WaitForOwnedProcessExitAsync with a ten-second budget.
    /// </summary>
    internal CoreSupervisor(Func<string, Task> cleanupSession,
        Func<Process, Task>? waitForExit = null)
    {
        this.cleanupSession = cleanupSession;
        this.waitForExit = waitForExit ?? (process =>
            WaitForOwnedProcessExitAsync(process, TimeSpan.FromSeconds(10)));
    }

    public IReadOnlyList<CoreLogEntry> ReadLogs() => logs.Snapshot();
    public void ClearLogs() => logs.Clear();
    /// <summary>
    /// Derived on every read, in priority order. An unconfirmed apply without proven forwarding is
    /// Faulted. No process is Idle, unless the job still owns one, which is Faulted. An exited
    /// process is Faulted, and a live process without a published client is Preparing; otherwise
    /// the state is Active. For example, a live child whose readiness wait is still running has
    /// http null and reads Preparing.
    /// </summary>
    public string State =>
        configurationApplyUnknown && !ForwardingAfterUnconfirmedApply ? CoreState.Faulted
        : process is null
            ? (job?.HasOwnedProcess == true ? CoreState.Faulted : CoreState.Idle)
            : process.HasExited ? CoreState.Faulted
            : http is null ? CoreState.Preparing : CoreState.Active;

    /// <summary>
    /// All public overloads route to the private StartAsync. StartProbeAsync sets probe, so the
    /// probe policy, silent logging and probe readiness apply.
    /// </summary>
    public Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite = null) =>
        StartAsync(configuration, ct, rewrite, false, null);

    public Task StartProbeAsync(string configuration, CancellationToken ct) =>
        StartAsync(configuration, ct, null, true, null);

    /// <summary>Starts a core with a verified Geo input bound into its staging directory.</summary>
    public Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite, ServiceGeoInput? geo) =>
        StartAsync(configuration, ct, rewrite, false, geo);

    public Task StartProbeAsync(string configuration, CancellationToken ct,
        ServiceGeoInput? geo) =>
        StartAsync(configuration, ct, null, true, geo);

    public Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite, ServiceGeoInput? geo,
        int? controllerPort) =>
        StartAsync(configuration, ct, rewrite, false, geo, controllerPort);

    /// <summary>
    /// A null allowMixedPortFallback keeps the configured mixed port, while a value lets
    /// MixedPortSelection choose one. deferTun requires a TUN-enabled configuration and starts the
    /// core with TUN off until ActivateTunAsync.
    /// </summary>
    public Task StartAsync(
        string configuration, CancellationToken ct, RewriteRoute? rewrite,
        ServiceGeoInput? geo, int? controllerPort,
        bool? allowMixedPortFallback, bool deferTun = false) =>
        StartAsync(
            configuration, ct, rewrite, false, geo, controllerPort,
            allowMixedPortFallback, deferTun);

    /// <summary>Checks that the running core still forwards through its own mixed port.</summary>
    public async Task<bool> VerifyForwardingAsync(CancellationToken ct)
    {
        // Snapshots the process so that a stop or restart during the await is caught by the
        // reference check afterwards.
        var owner = process;
        // With no live process, or no mixed-port value in the accepted runtime configuration,
        // there is nothing to verify.
        if (owner is null || owner.HasExited ||
            acceptedRuntimeConfiguration?["mixed-port"] is not JsonValue mixedPort)
            return false;
        try
        {
            // Verification is tied to the child's process id, not just to the port accepting
            // connections.
            await LocalProxyConnection.VerifyAsync(
                mixedPort.GetValue<int>(), owner.Id, ct);
            return ReferenceEquals(process, owner) && !owner.HasExited;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Any failure other than caller cancellation reads as not forwarding. Caller
            // cancellation propagates.
            return false;
        }
    }

    /// <summary>Replaces the running configuration through the controller and waits for readiness.</summary>
    internal static async Task ApplyRuntimeAsync(HttpClient client, JsonObject runtime,
        Func<bool> sameProcessAlive, Func<CancellationToken, Task> readiness,
        CancellationToken ct)
    {
        // Cancellation before this point surfaces as OperationCanceledException. After it, every
        // failure inside the try is wrapped as a ConfigurationApply failure.
        ct.ThrowIfCancellationRequested();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 15-second budget covers the request, the body read and the readiness wait together.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var payload = CoreRuntimeJson.Serialize(runtime);
        // The runtime JSON is serialized once and then nested as the string value of a
        // single-property object, so the body carries it as text rather than as an object.
        var body = CoreRuntimeJson.Serialize(new JsonObject { [Messages.Dv()] = payload });
        // Set only for a well-formed 400 rejection. It is acted on after the try block so that the
        // rejection is not wrapped as an apply failure.
        var rejected = false;
        try
        {
            // Liveness is checked before sending, after the response and after readiness. A child
            // that was replaced or exited at any of these points turns the call into an apply
            // failure.
            if (!sameProcessAlive()) throw ApplyFailure();
            using var request = new HttpRequestMessage(HttpMethod.Put, Messages.DW());
            request.Content = new StringContent(
                body, new UTF8Encoding(false, true), "application/json");
            using var response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var output = new MemoryStream();
            var buffer = new byte[4096]; int count;
            while ((count = await stream.ReadAsync(buffer, timeout.Token)) != 0)
            {
                // Caps the response body at 65536 bytes. A core that keeps streaming fails the
                // apply rather than growing the buffer.
                if (output.Length + count > 65536) throw ApplyFailure();
                output.Write(buffer, 0, count);
            }
            // A 400 counts as a rejection only when the body is an object with exactly one string
            // property of the expected name. Any other 400 body, including invalid JSON or depth
            // over 4, is an apply failure.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                using var error = JsonDocument.Parse(
                    output.ToArray(), new JsonDocumentOptions { MaxDepth = 4 });
                rejected = error.RootElement.ValueKind == JsonValueKind.Object &&
                    error.RootElement.EnumerateObject().Count() == 1 &&
                    error.RootElement.TryGetProperty(Messages.Dw(), out var message) &&
                    message.ValueKind == JsonValueKind.String;
                if (!rejected) throw ApplyFailure();
            }
            else if (response.StatusCode != HttpStatusCode.NoContent || output.Length != 0)
                throw ApplyFailure();
            // Success otherwise requires exactly 204 with an empty body. Even after a rejection
            // the liveness checks and the readiness wait still run, so a rejection is reported
            // only when the core stayed alive and ready.
            if (!sameProcessAlive()) throw ApplyFailure();
            // Readiness receives the shared timeout token. The explicit check after it catches a
            // readiness delegate that returns after the budget expired.
            await readiness(timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            if (!sameProcessAlive()) throw ApplyFailure();
        }
        catch (Exception e)
        {
            // Everything thrown inside, including ApplyFailure itself and cancellation, is
            // rethrown as a new ConfigurationApply failure with the original as inner exception.
            throw ApplyFailure(e);
        }
        // A rejected configuration leaves as ConfigurationRewrite with status 400.
        // ApplyConfigurationAsync treats that code as the core having kept its configuration.
        if (rejected)
            throw new ConnectionFailureException(DiagnosticFailureCode.ConfigurationRewrite,
                Messages.DX(), 400);
    }

    private static ConnectionFailureException ApplyFailure(Exception? inner = null) =>
        new(DiagnosticFailureCode.ConfigurationApply, Messages.CD(), innerException: inner);

    /// <summary>
    /// Switches the running core to a configuration that differs from the accepted one only in its
    /// routing, keeping every owned runtime value. Any other change is refused as a rewrite and the
    /// core keeps its configuration; a switch that fails later leaves the outcome unknown.
    /// </summary>
    public async Task ApplyConfigurationAsync(string configuration, CancellationToken ct)
    {
        // Requires a fully started non-probe core. Probes leave both accepted configurations null
        // and are refused here.
        if (http is not { } controller || process is not { } owner ||
            acceptedLogicalConfiguration is not { } logical || acceptedRuntimeConfiguration is not { } accepted)
            throw new InvalidOperationException("No accepted Mihomo core is active.");
        // Works on a deep clone, so the accepted runtime configuration is untouched unless the
        // apply succeeds.
        var runtime = accepted.DeepClone().AsObject();
        JsonObject candidate;
        try
        {
            candidate = CoreConfigurationPolicy.Validate(configuration);
            // A false result refuses the candidate. On success, the cloned runtime object carrying
            // the copied routing is what gets applied.
            if (!CoreConfigurationPolicy.TryCopyRoutingUpdate(logical, candidate, runtime))
                throw new InvalidDataException("Only a routing change can be applied to the running core.");
        }
        catch (InvalidDataException e)
        { throw new ConnectionFailureException(DiagnosticFailureCode.ConfigurationRewrite, "The administrative configuration cannot replace the running one.", innerException: e); }
        // TUN state comes from the runtime copy, so a deferred core that was never activated
        // applies and checks with TUN off.
        var tunEnabled = runtime["tun"]?["enable"]?.GetValue<bool>() == true;
        try
        {
            // Readiness checks the cloned runtime values against this owner's process. The
            // ordinary mixed-proxy ownership check runs only when TUN is off.
            await ApplyRuntimeAsync(controller, runtime, () => ReferenceEquals(process, owner) && !owner.HasExited,
                token => WaitForInboundReadinessAsync(controller, runtime, tunEnabled ? WindowsTunPolicy.RequiredDevice : null,
                    owner.Id, () => owner.HasExited, ServiceTimeouts.CoreReadiness(tunEnabled), token, ordinary && !tunEnabled), ct);
        }
        catch (ConnectionFailureException e) when (e.FailureCode != DiagnosticFailureCode.ConfigurationRewrite)
        {
            // The core may now run either configuration; heartbeats keep the session only while it
            // still forwards.
            configurationApplyUnknown = true;
            // The forwarding check ignores the caller's token, so a cancelled apply still records
            // whether the core forwards.
            ForwardingAfterUnconfirmedApply = await VerifyForwardingAsync(CancellationToken.None);
            throw;
        }
        // Both accepted configurations are replaced only after a confirmed apply.
        // configurationApplyUnknown is not reset here.
        acceptedLogicalConfiguration = candidate;
        acceptedRuntimeConfiguration = runtime;
    }

    private async Task StartAsync(string configuration, CancellationToken ct,
        RewriteRoute? rewrite, bool probe, ServiceGeoInput? geo,
        int? requestedControllerPort = null,
        bool? allowMixedPortFallback = null,
        bool deferTun = false)
    {
        // A live process blocks a second start. Leftovers without a process, such as a session
        // directory or job from a failed start, are torn down first.
        if (process is not null) throw new InvalidOperationException("The Mihomo core is already active.");
        if (sessionDirectory is not null || job is not null) await StopAsync();

        JsonObject parsed;
        try
        {
            // Probes validate under the probe policy and may not request a controller port. Every
            // validation failure except cancellation becomes ConfigurationRewrite before any
            // resource is acquired.
            parsed = probe ? ProbeConfigurationPolicy.Validate(configuration)
                       : CoreConfigurationPolicy.Validate(configuration);
            if (probe && requestedControllerPort is not null)
                throw new InvalidDataException("Probe configuration cannot request a controller port.");
            CoreConfigurationPolicy.ValidateControllerPort(
                parsed, requestedControllerPort, rewrite);
            if (ordinary && parsed["tun"]?["enable"]?.GetValue<bool>() == true)
                throw new InvalidDataException(
                    "Ordinary proxy mode cannot enable TUN.");
            // A deferred start must validate as TUN-enabled. TUN is switched off later in the
            // runtime copy only, so the logical snapshot still records it as enabled for
            // ActivateTunAsync.
            if (deferTun && parsed["tun"]?["enable"]?.GetValue<bool>() != true)
                throw new InvalidDataException(
                    "Deferred TUN activation must validate with TUN disabled.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        { throw new ConnectionFailureException(DiagnosticFailureCode.ConfigurationRewrite, "The administrative configuration is unavailable or invalid.", innerException: e); }
        // stage is advanced before each phase so that the outer catch reports which phase failed.
        var stage = DiagnosticFailureCode.ConfigurationInvalid;
        // Clears any TUN failure left from an earlier session, because CompareExchange records a
        // new code only over 0.
        Volatile.Write(ref tunStartupFailure, 0);
        // Snapshot of the validated administrative configuration taken before any runtime
        // rewriting. It becomes acceptedLogicalConfiguration on success.
        var effectiveConfiguration = parsed.DeepClone().AsObject();
        try
        {
            bool first;
            // first is true only when this call created the named mutex. Ownership is never taken;
            // an existing mutex means another handle is open.
            try
            { coreLifetime = new Mutex(false, CoreProcessIdentity.MutexName, out first); }
            catch (UnauthorizedAccessException e)
            { throw new ConnectionFailureException(DiagnosticFailureCode.JobOwnership, "The exclusive runtime owner cannot be acquired.", innerException: e); }
            if (!first)
            {
                // The handle is disposed at once, so this instance does not keep the other
                // holder's mutex alive.
                coreLifetime.Dispose();
                coreLifetime = null;
                throw new ConnectionFailureException(DiagnosticFailureCode.JobOwnership, "Another Dordator Mihomo instance is active.");
            }

            stage = DiagnosticFailureCode.NativePreparation;
            FileStream trustedCore;
            // Ordinary mode opens the desktop distribution for the selected or pinned version.
            // Otherwise the bundled distribution is resolved and verified.
            if (ordinary)
                trustedCore = await MihomoDistribution.OpenDesktopAsync(
                    SelectedVersion ?? MihomoPin.SelectedVersion, ct, nativeDirectory);
            else
                trustedCore = await MihomoDistribution
                    .Resolve(nativeDirectory, SelectedVersion).OpenVerifiedAsync(ct);
            // The executable stream stays open until launch and readiness finish. Its Name is the
            // path used to start the process.
            using (trustedCore)
            {
                var executablePath = trustedCore.Name;
                stage = DiagnosticFailureCode.RuntimePermissions;
                var root = runtimeRoot();
                if (ordinary)
                    TrustedRuntimeDirectory.CleanupGuidSessions(root, true);
                // Guid format N gives 32 hexadecimal digits without dashes.
                sessionDirectory = Path.Combine(root, Guid.NewGuid().ToString("N"));
                var access = new DirectorySecurity();
                // Blocks inheritance from the parent and discards inherited rules, so only the
                // rules added below apply.
                access.SetAccessRuleProtection(true, false);
                var owner = WindowsIdentity.GetCurrent().User!;
                var identities = new[]
                {
                    owner,
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                };
                // Distinct drops a repeated SID. For example, when the service runs as LocalSystem
                // its user SID equals the LocalSystem entry, so only two rules are added. Each
                // rule grants full control and is inherited by subfolders and files.
                foreach (var identity in identities.Distinct())
                    access.AddAccessRule(new FileSystemAccessRule(
                        identity, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                // The ACL is applied at creation, so the directory never exists with inherited
                // permissions.
                new DirectoryInfo(sessionDirectory).Create(access);
                if (geo is not null)
                {
                    stage = DiagnosticFailureCode.RuntimeAssetInstall;
                    // Geo resources are received before runtime.json is written, so
                    // WriteRuntimeAsync can skip the names these resources cover.
                    await geo.ReceiveIntoAsync(sessionDirectory, ct);
                    var policy = geo.Resources.FirstOrDefault(
                        x => x.Kind == GeoResourceKind.Policy);
                    // When a policy resource exists, the key spelled out below is set to whether
                    // that policy arrived in directory format.
                    if (policy is not null)
                        parsed[string.Concat(new[]{'g','e','o','-','a','u','t','o','-','u','p','d','a','t','e'})] =
                            policy.Format == GeoResourceFormatKind.Directory;
                }

                // Despite its name, this holds the controller secret: 32 random bytes as 64
                // uppercase hex characters. It is written into the runtime configuration and used
                // as the client's Bearer token.
                var port = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                stage = DiagnosticFailureCode.Backend;
                // An explicitly requested port must be bindable on loopback. Otherwise
                // SelectAutoControllerPort avoids every listener port the configuration and
                // rewrite will use.
                var controllerPort = requestedControllerPort is { } exact
                    ? ReservePort(exact)
                    : SelectAutoControllerPort(
                        CoreConfigurationPolicy.RuntimeListenerPorts(parsed, rewrite),
                        ReservePort, ct);
                // Defaults to 7890 when the configuration has no mixed port. The chosen value is
                // written back, so readiness and ActiveMixedPort see the real port.
                var mixedPort = parsed["mixed-port"]?.GetValue<int>() ?? 7890;
                if (allowMixedPortFallback is { } explicitFallback)
                    mixedPort = MixedPortSelection.Select(
                        parsed, mixedPort, controllerPort, rewrite,
                        explicitFallback, ct);
                parsed["mixed-port"] = mixedPort;
                stage = DiagnosticFailureCode.ConfigurationRewrite;
                // The routing rewrite runs after the ports are fixed because it receives the
                // controller port.
                if (rewrite is not null)
                    RewriteRouting.Apply(parsed, rewrite, controllerPort);
                // The controller always listens on IPv4 loopback with the random secret,
                // overwriting any configured controller or secret.
                parsed["external-controller"] = $"127.0.0.1:{controllerPort}";
                parsed["secret"] = port;
                // The mode depends on allow-lan: when it is absent or false, the core runs in
                // direct mode.
                parsed["mode"] =
                    parsed["allow-lan"]?.GetValue<bool>() ?? false ? Messages.dQ() : "direct";
                // A missing log level defaults to info, and an invalid one fails the start. Probes
                // always run silent.
                var logLevel = parsed["log-level"]?.GetValue<string>() ?? "info";
                if (!CoreLogPrivacy.IsValidLevel(logLevel))
                    throw new InvalidDataException(
                        "The Mihomo log level policy is invalid.");
                parsed["log-level"] = probe ? "silent" : logLevel;
                parsed[Messages.dr()] = new JsonObject{
                    [Messages.dS()] = false, [Messages.ds()] = false};
                parsed["inject-request-headers"] = false;
                // Computed before deferral turns TUN off, so it reflects the requested TUN state.
                // It drives the log diagnosis, the device check and the readiness budget.
                var tunEnabled = parsed["tun"]?["enable"]?.GetValue<bool>() == true;
                if (parsed["tun"] is JsonObject ownedTun)
                {
                    // Any TUN section is forced to the required device name, whether or not it is
                    // enabled.
                    ownedTun["device"] = WindowsTunPolicy.RequiredDevice;
                    if (deferTun) ownedTun["enable"] = false;
                }
                parsed[Messages.dt()] = new JsonObject{
                    [Messages.dU()] = Messages.Z(), [Messages.du()] = Messages.Z(),
                    [Messages.dV()] = Messages.Z(), [Messages.dv()] = Messages.Z()};
                stage = DiagnosticFailureCode.RuntimeAssetInstall;
                // Copies the bundled Geo assets the configuration needs into the session
                // directory.
                await WriteRuntimeAsync(
                    parsed, sessionDirectory, ct, geo);
                stage = DiagnosticFailureCode.RuntimePermissions;
                var runtimeText = CoreRuntimeJson.Serialize(parsed);
                var runtimePath = Path.Combine(sessionDirectory, "runtime.json");
                // Written as UTF-8 without a byte order mark, throwing on invalid characters.
                await File.WriteAllTextAsync(
                    runtimePath,
                    runtimeText,
                    new UTF8Encoding(false, true), ct);
                var launch = new ProcessStartInfo(executablePath)
                { UseShellExecute = false, CreateNoWindow = true,
                  WorkingDirectory = sessionDirectory };
                // The child starts with an empty environment plus only the Windows folder
                // variables, with TEMP and TMP pointing into the session directory.
                launch.Environment.Clear();
                var windows = Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows);
                launch.Environment["SystemRoot"] = windows;
                launch.Environment["WINDIR"] = windows;
                launch.Environment["SystemDrive"] = Environment.GetFolderPath(
                    Environment.SpecialFolder.System);
                launch.Environment["TEMP"] = sessionDirectory;
                launch.Environment["TMP"] = sessionDirectory;
                // ArgumentList quotes each element separately, so paths with spaces pass intact as
                // the -d and -f values.
                foreach (var argument in new[]{"-d",sessionDirectory,"-f",runtimePath})
                    launch.ArgumentList.Add(argument);
                stage = DiagnosticFailureCode.ProcessStart;
                // The job exists before launch, so the outer catch and StopAsync can stop the
                // child if start fails after this point.
                job = new ChildProcessJob();
                // The generation returned here tags every line appended during this session.
                var logGeneration = logs.ConfigurePrivacy(parsed, true);
                // Probes get no log callback. For a normal core, each line is checked for TUN
                // failures when TUN was requested, and CompareExchange keeps only the first code
                // recorded.
                process = job.Start(
                    launch,
                    probe ? null
                    : new Action<string>(line =>
                    {
                        if (tunEnabled && DiagnoseTunStart(line) is { } code)
                            Interlocked.CompareExchange(ref tunStartupFailure, (int)code, 0);
                        logs.Append(line, logGeneration);
                    }));
                // The controller client bypasses any system proxy and follows no redirects.
                var handler = new SocketsHttpHandler{
                    UseProxy = false, AllowAutoRedirect = false};
                // Captured by the connect callback. While it is true, each new controller
                // connection must belong to the child's process id; it is cleared once start
                // succeeds.
                var starting = true;
                if (!probe)
                {
                    var childId = process.Id;
                    handler.ConnectCallback = (context, token) =>
                        ConnectControllerAsync(
                            controllerPort, childId, Volatile.Read(ref starting), token);
                }
                // The client has no overall timeout because each caller bounds its own requests.
                // Content buffered by the client is limited to 262144 bytes.
                var http = new HttpClient(handler){
                    BaseAddress=new Uri($"http://127.0.0.1:{controllerPort}"),
                    Timeout=Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize=262144};
                http.DefaultRequestHeaders.Authorization =
                    new("Bearer", port);
                try
                {
                    // A probe must reach the closed-listener direct state within 15 seconds.
                    if (probe)
                    {
                        await WaitForProbeReadinessAsync(
                            http, () => process.HasExited,
                            TimeSpan.FromSeconds(15), ct);
                    }
                    else
                    {
                        logs.Append(
                            string.Concat(new[]{'C','o','n','t','r','o','l','l','e','r',' ',
                                '1','2','7','.','0','.','0','.','1',':'})
                            + controllerPort + ")", logGeneration);
                        // With deferTun the runtime copy has TUN off, so the controller must
                        // report TUN disabled while still carrying the required device. The longer
                        // TUN budget applies only when TUN is enabled right away.
                        await WaitForInboundReadinessAsync(
                            http, parsed,
                            tunEnabled ? WindowsTunPolicy.RequiredDevice : null,
                            process.Id,
                            () => process.HasExited,
                            ServiceTimeouts.CoreReadiness(
                                tunEnabled && !deferTun),
                            ct, ordinary && !tunEnabled);
                        logs.Append(
                            string.Concat(new[]{'C','o','n','t','r','o','l','l','e','r',' ',
                                '1','2','7','.','0','.','0','.','1',':'})
                            + controllerPort + ")", logGeneration);
                    }
                    // Installed Geo inputs are asserted only after readiness. The exit check
                    // repeats because that assertion awaits.
                    if (geo is not null)
                    {
                        await geo.AssertInstalledAsync(sessionDirectory, ct);
                        if (process.HasExited)
                            throw new ConnectionFailureException(DiagnosticFailureCode.ProcessExit, "Mihomo exited before readiness reached Active.");
                    }
                    // Publishing the client makes State Active. Probes publish the client but no
                    // accepted configurations.
                    this.http = http;
                    acceptedLogicalConfiguration = probe ? null : effectiveConfiguration;
                    acceptedRuntimeConfiguration = probe ? null
                                                 : parsed.DeepClone().AsObject();
                    // Later controller connections skip the owner lookup.
                    Volatile.Write(ref starting, false);
                }
                catch (Exception e)
                {
                    // Failure codes are logged only for non-probe cores.
                    if (!probe && e is ConnectionFailureException failure)
                        logs.Append(string.Concat(new[]{'C','o','n','t','r','o','l','l','e','r',' ',
                                '1','2','7','.','0','.','0','.','1',':'}) + controllerPort
                                    + ")" + " (their authenticated"
                            + " service failure is "
                            + failure.FailureCode.ToString() + ")", logGeneration);
                    // The plain listeners are closed through the controller unless the child has
                    // exited or the endpoint belongs to another process. In those cases no request
                    // is sent.
                    if (e is not ConnectionFailureException
                        {
                            FailureCode: DiagnosticFailureCode.ProcessExit
                                or DiagnosticFailureCode.ChildControllerMismatch
                        })
                    {
                        await QuiesceAsync(http);
                    }
                    http.Dispose();
                    throw;
                }
            }
        }
        catch (Exception e)
        {
            // Every failure first tears down whatever was created, including the mutex, job,
            // process and session directory, and only then classifies the exception.
            await StopAsync();
            // A TUN failure recorded from the log replaces Backend, TunUnavailable and ProcessExit
            // codes.
            if (DiagnosedTunFailure(e) is { } diagnosed)
                throw diagnosed;
            if (e is OperationCanceledException or ConnectionFailureException) throw;
            // A socket error while reserving an explicitly requested controller port that is
            // occupied on loopback is reported as a controller owned by another process.
            if (stage == DiagnosticFailureCode.Backend &&
                requestedControllerPort is { } requested &&
                e is SocketException socketError &&
                MixedPortSelection.IsLoopbackPortOccupied(socketError, requested))
                throw new ConnectionFailureException(
                    DiagnosticFailureCode.ChildControllerMismatch,
                    "The controller endpoint is owned by a different process.",
                    socketError.NativeErrorCode, socketError);
            // A missing file during native preparation is reported as an invalid configuration.
            // Other exceptions take the current stage's code and public message, plus a native
            // error code when the exception is a Win32Exception.
            var failure = stage == DiagnosticFailureCode.NativePreparation
                && (e is FileNotFoundException or DirectoryNotFoundException)
                ? DiagnosticFailureCode.ConfigurationInvalid : stage;
            throw new ConnectionFailureException(
                failure, PublicCoreDiagnostic(failure),
                (e as Win32Exception)?.NativeErrorCode, e);
        }
    }

    private ConnectionFailureException? DiagnosedTunFailure(Exception error)
    {
        // Returns null when no TUN failure was logged, or when the error is not one of the three
        // codes a TUN failure can appear as. Otherwise the recorded code wins, with its public
        // message.
        var recorded = Volatile.Read(ref tunStartupFailure);
        if (recorded == 0 ||
            error is not ConnectionFailureException
            {
                FailureCode: DiagnosticFailureCode.Backend
                    or DiagnosticFailureCode.TunUnavailable
                    or DiagnosticFailureCode.ProcessExit
            })
            return null;
        var code = (DiagnosticFailureCode)recorded;
        return new ConnectionFailureException(
            code, PublicCoreDiagnostic(code), innerException: error);
    }

    /// <summary>
    ///     Enables TUN on a core that was started with TUN deferred, then waits
    ///     until the controller and inbound listeners report it as ready.
    /// </summary>
    public async Task ActivateTunAsync(CancellationToken ct)
    {
        // Requires a non-ordinary core whose logical configuration asks for TUN, whose runtime
        // copy has a TUN section, and which has a live controller and process.
        if (ordinary ||
            acceptedLogicalConfiguration?["tun"]?["enable"]?.GetValue<bool>() != true ||
            acceptedRuntimeConfiguration?["tun"] is not JsonObject expectedTun ||
            http is not { } controller ||
            process is not { } owner)
            throw new InvalidOperationException(
                "Ordinary TUN activation requires an owned first-run proxy core.");
        // Returns at once when the runtime copy already has TUN enabled, so repeated calls send
        // nothing.
        if (expectedTun["enable"]?.GetValue<bool>() ?? false) return;
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Patch, "/configs");
            // Only the TUN enable flag is patched; the device name was already forced at start.
            request.Content = new StringContent(
                "{\"tun\":{\"enable\":true}}", Encoding.UTF8, "application/json");
            using var response = await controller.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // The runtime copy is marked enabled before the wait, so readiness expects TUN on. It
            // stays marked even if the wait then fails.
            expectedTun["enable"] = true;
            // The final false skips the ordinary mixed-proxy ownership check.
            await WaitForInboundReadinessAsync(
                controller, acceptedRuntimeConfiguration!, WindowsTunPolicy.RequiredDevice,
                owner.Id, () => owner.HasExited,
                ServiceTimeouts.CoreReadiness(true), ct, false);
        }
        catch (ConnectionFailureException diagnostic)
        {
            // A TUN failure recorded from the child's log replaces the generic readiness code.
            if (DiagnosedTunFailure(diagnostic) is { } known)
                throw known;
            throw;
        }
        catch (HttpRequestException httpError)
        {
            // A non-success status from the patch reaches this catch through
            // EnsureSuccessStatusCode and becomes a Backend failure.
            throw new ConnectionFailureException(
                DiagnosticFailureCode.Backend,
                "Mihomo could not apply TUN mode.",
                innerException: httpError);
        }
    }

    private static int ReservePort(int desired)
    {
        // Binds IPv4 loopback and releases the port on return. The returned number is the port
        // actually bound, so 0 yields a system-chosen free port.
        using var listener = new TcpListener(IPAddress.Loopback, desired);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    internal static int SelectAutoControllerPort(
        IReadOnlySet<int> reserved, Func<int, int> bind,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // 19090 is tried first unless the configuration reserves it. Only access denied or address
        // in use fall through; other socket errors propagate.
        if (!reserved.Contains(19090))
        {
            try { return bind(19090);}
            catch (SocketException e) when (
                e.SocketErrorCode is SocketError.AccessDenied
                    or SocketError.AddressAlreadyInUse) { }
        }
        const int attempts = 32;
        // Then up to 32 system-chosen ports are tried, returning the first that is not reserved.
        // For example, with reserved {19090, 7890}, a bind returning 50123 is returned at once.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var chosen = bind(0);
            if (!reserved.Contains(chosen)) return chosen;
        }
        // After 32 reserved collisions the start fails as Backend.
        throw new ConnectionFailureException(DiagnosticFailureCode.Backend,
            "No conflict-free loopback controller reservation is available.");
    }

    internal static DiagnosticFailureCode? DiagnoseTunStart(string line)
    {
        var marker = DordatorDaemon.CoreLogSecurity.TunFailureMarker;
        // The marker counts only at the start of the line or directly after the expected prefix;
        // anywhere else, the line is ignored.
        var markerIndex = line.IndexOf(marker, StringComparison.Ordinal);
        if (markerIndex < 0 || markerIndex != 0 &&
            !line[..markerIndex].EndsWith(
                DordatorDaemon.CoreLogSecurity.TunFailurePrefix,
                StringComparison.Ordinal)) return null;
        // Only the text after the marker is classified, and the matching is case-insensitive.
        var detail = line[(markerIndex + marker.Length)..];
        bool Mentions(string value) => detail.Contains(
            value, StringComparison.OrdinalIgnoreCase);
        // The checks run in order and the first match wins: the file suffix at the start, then a
        // factory mention with a permission phrase, then a driver phrase, then a firewall phrase.
        if (detail.TrimStart().StartsWith(
                DordatorDaemon.CoreLogSecurity.TunFailureFileSuffix,
                StringComparison.OrdinalIgnoreCase))
            return DiagnosticFailureCode.TunPreparation;
        // A permission phrase alone is not enough; the factory name must also appear.
        if (Mentions(DordatorDaemon.CoreLogSecurity.WintunFactory) &&
            (Mentions(DordatorDaemon.CoreLogSecurity.PermissionAccessDenied) ||
             Mentions(DordatorDaemon.CoreLogSecurity.PermissionPermissionDenied) ||
             Mentions(DordatorDaemon.CoreLogSecurity.PermissionNoPermission) ||
             Mentions(DordatorDaemon.CoreLogSecurity.PermissionAdministrator)))
            return DiagnosticFailureCode.TunPermissions;
        if (Mentions(DordatorDaemon.CoreLogSecurity.DriverCannotLoad) ||
            Mentions(DordatorDaemon.CoreLogSecurity.DriverNoSuchDevice) ||
            Mentions(DordatorDaemon.CoreLogSecurity.DriverMissingModule))
            return DiagnosticFailureCode.TunDriver;
        if (Mentions(DordatorDaemon.CoreLogSecurity.FirewallAccessDenied) ||
            Mentions(DordatorDaemon.CoreLogSecurity.FirewallPermissionDenied) ||
            Mentions(DordatorDaemon.CoreLogSecurity.FirewallBadObject))
            return DiagnosticFailureCode.WindowsFirewallScope;
        return null;
    }

    /// <summary>
    /// Maps a code to its fixed public message. Codes without an entry, such as ProcessStart,
    /// ProcessExit or JobOwnership, get the generic text.
    /// </summary>
    private static string PublicCoreDiagnostic(DiagnosticFailureCode code) =>
        code switch
        {
            DiagnosticFailureCode.TunPreparation =>
                "Mihomo could not prepare its isolated TUN workspace.",
            DiagnosticFailureCode.TunPermissions =>
                "Mihomo lacks the required permission to create the isolated Windows TUN adapter.",
            DiagnosticFailureCode.TunDriver =>
                "Mihomo could not load its Wintun TUN driver.",
            DiagnosticFailureCode.WindowsFirewallScope =>
                "Mihomo could not configure auditable non-browser TUN coverage for its own process.",
            DiagnosticFailureCode.ConfigurationInvalid =>
                "The administrative configuration is invalid.",
            DiagnosticFailureCode.NativePreparation =>
                "The bundled Mihomo distribution could not be verified or prepared.",
            DiagnosticFailureCode.RuntimePermissions =>
                "The trusted native Mihomo storage could not be opened.",
            DiagnosticFailureCode.RuntimeAssetInstall =>
                "The owned Geo runtime assets could not be installed.",
            DiagnosticFailureCode.ConfigurationRewrite =>
                "The owned runtime configuration could not be prepared.",
            DiagnosticFailureCode.Backend =>
                "Mihomo could not complete the sanitized TUN startup.",
            _ => "Mihomo could not complete startup.",
        };

    /// <summary>Opens a loopback controller connection; while starting, the child must own the endpoint.</summary>
    private static async ValueTask<Stream> ConnectControllerAsync(
        int port, int childId, bool starting, CancellationToken ct)
    {
        // Always IPv4, matching the loopback controller address, with Nagle disabled.
        var socket = new Socket(AddressFamily.InterNetwork,
                                SocketType.Stream, ProtocolType.Tcp)
        { NoDelay = true };
        try
        {
            await socket.ConnectAsync(IPAddress.Loopback, port, ct);
            if (starting)
            {
                // While starting, the Windows connection table must report an owner for this
                // connection. The lookup uses the controller port and the connection's local port.
                if (WindowsListenerTable.ConnectedLoopbackOwner(port,
                        ((IPEndPoint)socket.LocalEndPoint!).Port) is not { } owner)
                    throw new HttpRequestException(
                        "No Windows loopback owner record covers the controller connection.");
                // A missing owner record throws HttpRequestException, which the readiness loop
                // retries. A different owner throws ChildControllerMismatch, which ends the
                // readiness wait at once.
                if (owner != childId)
                    throw new ConnectionFailureException(
                        DiagnosticFailureCode.ChildControllerMismatch,
                        "The controller endpoint is owned by a different process.");
            }
            // The stream takes ownership of the socket. On any failure the socket is disposed here
            // instead.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>Waits for controller readiness, then for the inbound listeners, and records any DNS listener issue.</summary>
    private async Task WaitForInboundReadinessAsync(
        HttpClient client, JsonObject config, string? tunDevice, int processId,
        Func<bool> hasExited, TimeSpan budget, CancellationToken ct,
        bool verifyOrdinaryProxy = false)
    {
        // mixed-port must be present, as it is after StartAsync writes it.
        var mixedPort = config["mixed-port"]!.GetValue<int>();
        // The process id is passed for proxy ownership verification only when verifyOrdinaryProxy
        // is set.
        await WaitForReadinessAsync(
            client, mixedPort, config["tun"]?["enable"]?.GetValue<bool>() == true,
            tunDevice, hasExited, budget, ct,
            verifyOrdinaryProxy ? processId : null);
        IPEndPoint? dnsListener = null;
        // A DNS listener is checked only when the section is an object whose enable is boolean
        // true and whose listen value parses as an IP endpoint. Otherwise null is passed.
        if (config[Messages.ED()] is JsonObject dns &&
            dns["enable"] is JsonValue dnsEnabled &&
            dnsEnabled.TryGetValue<bool>(out var enabled) && enabled &&
            dns[Messages.j()]?.ToString() is { } listen &&
            IPEndPoint.TryParse(listen, out var endpoint))
            dnsListener = endpoint;
        // lanClosed requires ordinary mode with allow-lan absent or false. It is withheld when
        // ordinary proxy verification already ran.
        var lanClosed = ordinary && config["allow-lan"]?.GetValue<bool>() != true;
        // The returned issue, possibly null, replaces DnsListenerIssue on every wait.
        DnsListenerIssue = await InboundReadiness.WaitAsync(
            InboundReadiness.Expected(config), mixedPort, processId, hasExited, ct,
            dnsListener, lanClosed && !verifyOrdinaryProxy, verifyOrdinaryProxy);
    }

    /// <summary>Polls the controller until it reports the expected listeners and the mixed proxy accepts connections.</summary>
    internal static async Task WaitForReadinessAsync(
        HttpClient client, int mixedPort, bool tunEnabled, string? tunDevice,
        Func<bool> hasExited, TimeSpan budget, CancellationToken ct,
        int? ordinaryProcessId = null)
    {
        // Budget and caller token are combined. The outer catch tells the budget running out apart
        // from the caller cancelling.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(budget);
        // failure and diagnosticCode hold the last observed reason, which is reported when the
        // budget runs out.
        var failure = "The controller connection or HTTP request failed";
        var diagnosticCode = DiagnosticFailureCode.Backend;
        // Keeps a proxy port or ownership exception, so that the original can be rethrown after
        // the budget.
        ConnectionFailureException? typedFailure = null;
        try
        {
            while (true)
            {
                wait.Token.ThrowIfCancellationRequested();
                // An exited child ends the wait immediately as ProcessExit instead of waiting out
                // the budget.
                if (hasExited()) throw new ConnectionFailureException(DiagnosticFailureCode.ProcessExit, "Mihomo exited before reaching Active.");
                try
                {
                    using var response = await client.GetAsync("/configs", wait.Token);
                    if (response.IsSuccessStatusCode)
                    {
                        using var document = JsonDocument.Parse(
                            await response.Content.ReadAsByteArrayAsync(wait.Token),
                            new JsonDocumentOptions { MaxDepth = 20 });
                        // Once the controller shows the expected port and TUN state, the reason
                        // switches to the mixed proxy. A failed proxy probe is then reported as a
                        // port conflict.
                        if (ReadinessFailure(document.RootElement,
                                mixedPort, tunEnabled, tunDevice) is null)
                        {
                            diagnosticCode =
                                DiagnosticFailureCode.ProxyPortConflict;
                            failure =
                                "The exclusive local mixed proxy was unavailable";
                            // In ordinary proxy mode the proxy must be proven to belong to the
                            // child. Otherwise a loopback TCP connect is enough.
                            if (ordinaryProcessId is { } bind)
                                await LocalProxyConnection.VerifyAsync(
                                    mixedPort, bind, wait.Token);
                            else
                            {
                                using var connection = new TcpClient(
                                    AddressFamily.InterNetwork);
                                await connection.ConnectAsync(
                                    IPAddress.Loopback, mixedPort, wait.Token);
                            }
                            // A final exit check avoids returning for a child that died during the
                            // proxy probe.
                            if (hasExited()) throw new ConnectionFailureException(DiagnosticFailureCode.ProcessExit, "Mihomo exited before reaching Active.");
                            return;
                        }
                        // A controller mismatch clears any earlier typed proxy failure, so it is
                        // not rethrown later. The message and code come from the two checkers,
                        // which apply the same checks in the same order.
                        typedFailure = null;
                        failure = ReadinessFailure(
                            document.RootElement, mixedPort, tunEnabled, tunDevice)!;
                        diagnosticCode = ReadinessCode(
                            document.RootElement, mixedPort, tunEnabled,
                            tunDevice);
                    }
                    else
                    {
                        // typedFailure is left in place, but the Backend code keeps it from being
                        // rethrown.
                        failure = "The controller rejected readiness diagnostics";
                        diagnosticCode = DiagnosticFailureCode.Backend;
                    }
                }
                catch (HttpRequestException e)
                when (e.GetBaseException() is ConnectionFailureException proof)
                { throw proof; }
                catch (ConnectionFailureException e) when
                    (e.FailureCode is DiagnosticFailureCode.ProxyPortConflict
                        or DiagnosticFailureCode.ProxyOwnerMismatch
                        or DiagnosticFailureCode.ProxyOwnerUnknown)
                { typedFailure = e; failure = e.Message; diagnosticCode = e.FailureCode; }
                catch (HttpRequestException)
                { failure = "The controller connection or HTTP request failed";
                  // A child-controller mismatch unwrapped from an HTTP error above aborts at once.
                  // Other HTTP failures retry with a Backend reason.
                  diagnosticCode = DiagnosticFailureCode.Backend; }
                catch (SocketException)
                { failure = "The exclusive local mixed proxy was unavailable";
                  // A refused loopback connect to the mixed port retries as a port conflict.
                  diagnosticCode = DiagnosticFailureCode.ProxyPortConflict; }
                catch (JsonException)
                { failure = "The authenticated controller returned malformed readiness data";
                  // Malformed or over-deep controller JSON retries as Backend.
                  diagnosticCode = DiagnosticFailureCode.Backend; }
                catch (OperationCanceledException) when (!wait.IsCancellationRequested)
                { failure = "The authenticated controller connection expired"; }
                // Retries every 150 ms; budget expiry during this delay reaches the outer catch.
                // Other ConnectionFailureException codes, such as ProcessExit, are not caught in
                // the loop and propagate.
                await Task.Delay(150, wait.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // On budget expiry an exit wins first, then a typed proxy failure whose code is still
            // current, then a new failure built from the last reason.
            if (hasExited()) throw new ConnectionFailureException(DiagnosticFailureCode.ProcessExit, "Mihomo exited before reaching Active.");
            if (typedFailure is not null &&
                diagnosticCode != DiagnosticFailureCode.Backend)
                throw typedFailure;
            // With TUN the reason is wrapped in fixed text. Without TUN, the two controller
            // connection reasons become a plain timeout message. Caller cancellation is not caught
            // and propagates unchanged.
            throw new ConnectionFailureException(
                diagnosticCode,
                tunEnabled
                    ? Messages.EH() + failure + Messages.Eh()
                    : failure is "The controller connection or HTTP request failed"
                        or "The authenticated controller connection expired"
                        ? "The Mihomo controller result timed out."
                        : failure);
        }
    }

    /// <summary>
    /// Must stay in step with ReadinessFailure: both apply the same checks in the same order, one
    /// returning a code and the other a message. For example, TUN requested but reported false
    /// gives TunUnavailable, and TUN reported true when not requested gives TunConflict.
    /// </summary>
    internal static DiagnosticFailureCode ReadinessCode(JsonElement actual,
        int mixedPort, bool tunEnabled, string? tunDevice)
    {
        if (actual.ValueKind != JsonValueKind.Object)
            return DiagnosticFailureCode.ProxyPortConflict;
        if (!actual.TryGetProperty(
                string.Concat(new[]{'m','i','x','e','d','-','p','o','r','t'}), out var proxyPortValue) ||
            proxyPortValue.ValueKind != JsonValueKind.Number ||
            !proxyPortValue.TryGetInt32(out var proxyPort) ||
            proxyPort != mixedPort)
            return DiagnosticFailureCode.ProxyPortConflict;
        if (!actual.TryGetProperty(string.Concat(new[]{'t','u','n'}), out var tun) ||
            tun.ValueKind != JsonValueKind.Object ||
            !tun.TryGetProperty(string.Concat(new[]{'e','n','a','b','l','e'}), out var enabledValue) ||
            enabledValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return DiagnosticFailureCode.Backend;
        if (enabledValue.GetBoolean() != tunEnabled)
            return tunEnabled ? DiagnosticFailureCode.TunUnavailable
                              : DiagnosticFailureCode.TunConflict;
        // The device is compared only when a required device is given, which also covers deferred
        // TUN reported as disabled.
        if (tunDevice is not null && (!tun.TryGetProperty(string.Concat(new[]{'d','e','v','i','c','e'}), out var device)
            || device.ValueKind != JsonValueKind.String || device.GetString() != tunDevice))
            return DiagnosticFailureCode.TunConflict;
        // None here corresponds to a null message from ReadinessFailure.
        return DiagnosticFailureCode.None;
    }

    internal static string? ReadinessFailure(JsonElement actual,
        int mixedPort, bool tunEnabled, string? tunDevice)
    {
        // Null means ready. A non-object root is reported as the wrong proxy port, matching
        // ReadinessCode's ProxyPortConflict.
        if (actual.ValueKind != JsonValueKind.Object ||
            !actual.TryGetProperty(
                string.Concat(new[]{'m','i','x','e','d','-','p','o','r','t'}), out var proxyPortValue) ||
            proxyPortValue.ValueKind != JsonValueKind.Number ||
            !proxyPortValue.TryGetInt32(out var proxyPort) ||
            proxyPort != mixedPort)
            return "The controller did not report the expected loopback proxy port";
        if (!actual.TryGetProperty(
                string.Concat(new[]{'t','u','n'}), out var tun) ||
            tun.ValueKind != JsonValueKind.Object ||
            !tun.TryGetProperty(
                string.Concat(new[]{'e','n','a','b','l','e'}), out var enabledValue) ||
            enabledValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return "The controller omitted a strict TUN signal";
        if (enabledValue.GetBoolean() != tunEnabled)
            return tunEnabled ? "The controller did not apply enabled TUN mode"
                              : "The controller unexpectedly applied TUN mode";
        if (tunDevice is not null && (!tun.TryGetProperty(
                string.Concat(new[]{'d','e','v','i','c','e'}), out var device)
            || device.ValueKind != JsonValueKind.String || device.GetString() != tunDevice))
            return "The controller did not apply the owned TUN device";
        return null;
    }

    /// <summary>
    ///     A probe core is ready when it runs in direct mode without LAN access,
    ///     every listener port is zero and TUN is disabled.
    /// </summary>
    internal static bool ProbeReadiness(JsonElement actual)
    {
        if (actual.ValueKind != JsonValueKind.Object) return false;
        if (!actual.TryGetProperty("mode", out var mode) ||
            mode.ValueKind != JsonValueKind.String || mode.GetString() != "direct" ||
            !actual.TryGetProperty("allow-lan", out var allowLan) ||
            allowLan.ValueKind != JsonValueKind.False)
            return false;
        // Each of the five listener keys must be present as the integer 0; a missing key fails the
        // check.
        foreach (var name in new[] { "port", "socks-port", "redir-port", "tproxy-port", "mixed-port" })
        {
            if (!actual.TryGetProperty(name, out var value) ||
                value.ValueKind != JsonValueKind.Number ||
                !value.TryGetInt32(out var port) || port != 0) return false;
        }
        return actual.TryGetProperty(
                "tun", out var tun) && tun.ValueKind == JsonValueKind.Object &&
            tun.TryGetProperty(
                "enable", out var enableValue) &&
            enableValue.ValueKind == JsonValueKind.False;
    }

    internal static async Task WaitForProbeReadinessAsync(
        HttpClient client, Func<bool> hasExited, TimeSpan budget, CancellationToken ct)
    {
        // Unlike the inbound wait, this loop swallows HTTP, JSON and per-request cancellation
        // errors and retries every 150 ms. Only an exit, the budget or caller cancellation ends
        // it.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(budget);
        try
        {
            while (true)
            {
                wait.Token.ThrowIfCancellationRequested();
                if (hasExited()) throw new ConnectionFailureException(DiagnosticFailureCode.ProcessExit, "Mihomo exited before probe readiness reached Active.");
                try
                {
                    using var response = await client.GetAsync("/configs", wait.Token);
                    if (response.IsSuccessStatusCode)
                    {
                        using var document = JsonDocument.Parse(
                            await response.Content.ReadAsStringAsync(wait.Token));
                        if (ProbeReadiness(document.RootElement))
                        {
                            if (hasExited()) throw new ConnectionFailureException(DiagnosticFailureCode.ProcessExit, "Mihomo exited before probe readiness reached Active.");
                            return;
                        }
                    }
                }
                catch (HttpRequestException) { }
                catch (JsonException) { }
                catch (OperationCanceledException) when (!wait.IsCancellationRequested) { }
                await Task.Delay(150, wait.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Running out of budget without a ready probe state is a Backend failure. Caller
            // cancellation propagates.
            throw new ConnectionFailureException(DiagnosticFailureCode.Backend, "Core probe did not prove closed-listener direct readiness.");
        }
    }

    private async Task WriteRuntimeAsync(
        JsonObject config, string directory, CancellationToken ct,
        ServiceGeoInput? geo)
    {
        var required = CoreConfigurationPolicy.RequiredGeoData(config);
        // When no Geo data is required, the manifest is never read.
        if (required.Count == 0) return;
        // The manifest is an embedded resource named after the declared package id. It maps file
        // names to hexadecimal SHA-256 digests.
        await using var stream = typeof(CoreSupervisor).Assembly.GetManifestResourceStream(
            $"Dordator.Service.GeoManifest.{MihomoDistribution.DeclaredPackageId}.json")
            ?? throw new InvalidDataException("The accepted Geo manifest is missing.");
        var digests = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, cancellationToken: ct)
            ?? throw new InvalidDataException("The accepted Geo manifest is malformed.");
        foreach (var name in required)
        {
            // Names already delivered by the Geo input are not copied from the bundle.
            if (geo is not null && geo.Resources.Any(x =>
                    GeoResourceTransfer.FileName(x) == name)) continue;
            // A name must be one of four fixed asset names and must also be listed in the
            // manifest.
            if (name is not ("GeoIP.dat" or "GeoSite.dat" or
                    "country.mmdb" or "geoip.metadb") ||
                !digests.TryGetValue(name, out var expected))
                throw new InvalidDataException($"{name} is not an accepted Geo asset.");
            var source = Path.Combine(nativeDirectory, "geo", name);
            if (!File.Exists(source))
                throw new InvalidDataException($"{name} is not bundled.");
            // FileShare.Read keeps writers out between hashing and copying, so the copied bytes
            // are the hashed ones.
            await using var input = new FileStream(
                source, FileMode.Open, FileAccess.Read, FileShare.Read,
                81920, FileOptions.Asynchronous);
            var actual = await SHA256.HashDataAsync(input, ct);
            // The computed hex string is compared case-insensitively with the manifest value.
            if (!Convert.ToHexString(actual).Equals(expected,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{name} failed its pinned hash.");
            // Hashing consumed the stream, so it is rewound before the copy.
            input.Position = 0;
            // CreateNew fails if the file already exists in the session directory.
            await using var output = new FileStream(
                Path.Combine(directory, name), FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
            await input.CopyToAsync(output, ct);
        }
    }


    public async Task<string> RequestAsync(ServiceAction action, string path,
        string? body, CancellationToken ct)
    {
        // Needs a published controller client.
        if (http is null) throw new InvalidOperationException("Herald is not active.");
        // Patch maps to HTTP PUT, and any other action is refused.
        var method = action switch
        {
            ServiceAction.GetResource => HttpMethod.Get,
            ServiceAction.Patch => HttpMethod.Put,
            ServiceAction.Delete => HttpMethod.Delete,
            _ => throw new InvalidOperationException()
        };
        // Each path segment before the query is unescaped and compared with two fixed values. On a
        // match, the path is appended to the base address with canonicalization disabled, so its
        // escaping is sent as written. Otherwise it is a relative URI resolved against the base
        // address.
        Uri target = !path.Split('?')[0].Split('/').Any(segment =>
            Uri.UnescapeDataString(segment) is var value &&
            (value == Messages.cB() || value == Messages.cb()))
            ? new Uri(path, UriKind.Relative)
            : new Uri(string.Concat(
                http.BaseAddress!.AbsoluteUri.TrimEnd('/'), path),
                new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true });
        using var request = new HttpRequestMessage(method, target);
        if (body is not null)
        {
            // A body is allowed only for Patch, and only as a JSON object with a single log-level
            // value. Invalid JSON throws from the parser.
            if (action != ServiceAction.Patch ||
                JsonNode.Parse(body) is not JsonObject logLevel ||
                logLevel.Count != 1 || logLevel["log-level"] is not JsonValue)
                throw new InvalidDataException(
                    "Only the owned log-level runtime patch is accepted.");
            request.Content = new StringContent(
                body, System.Text.Encoding.UTF8, "application/json");
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var delayTimeoutMilliseconds = 0;
        // Delay requests get their own timeout plus 2000 ms, so 8000 ms becomes 10000 ms. Every
        // other request gets 5000 ms.
        timeout.CancelAfter(TimeSpan.FromMilliseconds(
            action == ServiceAction.GetResource &&
            CoreConfigurationPolicy.TryGetDelayTimeoutMilliseconds(
                path, out delayTimeoutMilliseconds)
                ? delayTimeoutMilliseconds + 2000 : 5000));
        try
        {
            using var response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var output = new MemoryStream();
            var buffer = new byte[8192]; int count;
            // The body is capped at 2093056 bytes and then decoded as UTF-8.
            while ((count = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                if (output.Length + count > 2093056)
                    throw new InvalidDataException(
                        "Mihomo returned an oversized controller result.");
                await output.WriteAsync(
                    buffer.AsMemory(0, count), timeout.Token);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }
        catch (OperationCanceledException canceled) when (
            !ct.IsCancellationRequested && timeout.IsCancellationRequested)
        {
            // Only this request's own timeout becomes Timeout; caller cancellation propagates.
            throw new ConnectionFailureException(DiagnosticFailureCode.Timeout,
                "The Mihomo controller result timed out.",
                innerException: canceled);
        }
        catch (HttpRequestException diagnostic)
        {
            // HTTP errors, including non-success statuses from EnsureSuccessStatusCode, become
            // Backend failures that carry the status code when there is one.
            throw new ConnectionFailureException(DiagnosticFailureCode.Backend,
                PublicCoreDiagnostic(DiagnosticFailureCode.Backend),
                diagnostic.StatusCode is { } status ? (int)status : null,
                diagnostic);
        }
        catch (IOException diagnostic)
        {
            // Read errors become Backend failures carrying the HResult.
            throw new ConnectionFailureException(DiagnosticFailureCode.Backend,
                "The authenticated Mihomo controller result could not be read.",
                diagnostic.HResult, diagnostic);
        }
    }

    public async Task StopAsync()
    {
        // The client is detached first, so State leaves Active and other readers see no controller
        // before teardown starts.
        var client = http; http = null;
        // The plain listeners are closed before the client is disposed.
        if (client is not null) { await QuiesceAsync(client); client.Dispose(); }
        var child = job;
        // The job stops its child with a ten-second budget and is then disposed.
        if (child is not null) { await child.StopAsync(TimeSpan.FromSeconds(10)); child.Dispose(); job = null; }
        logs.ForgetConfiguration();
        if (process is not null)
        {
            // Without a job, the process is waited on through waitForExit before disposal.
            if (child is null) await waitForExit(process);
            process.Dispose(); process = null;
        }
        if (sessionDirectory is not null)
        {
            // The session directory is removed only after the child has been stopped.
            await cleanupSession(sessionDirectory);
            sessionDirectory = null;
        }
        // The mutex is released after the process and session teardown, so another start can
        // proceed only once those are done.
        coreLifetime?.Dispose(); coreLifetime = null;
        // Each step above skips fields that are already null, so a repeated call only resets this
        // state.
        acceptedLogicalConfiguration = null; acceptedRuntimeConfiguration = null;
        DnsListenerIssue = null;
        configurationApplyUnknown = false; ForwardingAfterUnconfirmedApply = false;
    }

    /// <summary>Sets one Mihomo runtime log level through only this core's authenticated controller.</summary>
    public async Task SetLogLevelAsync(string level, CancellationToken ct)
    {
        if (!CoreLogPrivacy.IsValidLevel(level))
            throw new InvalidDataException(
                "The Mihomo log level policy is invalid.");
        // The client is captured so that a stop or restart during the calls is caught by the
        // reference check below.
        var controller = http ?? throw new InvalidOperationException(Messages.dC());
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var request = new HttpRequestMessage(HttpMethod.Patch, "/configs");
        request.Content = JsonContent.Create(
            new Dictionary<string, string> { ["log-level"] = level });
        using var response = await controller.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // The patch is confirmed by reading /configs back under the same 5-second budget, with the
        // response capped at 262144 bytes.
        using var check = await controller.GetAsync("/configs",
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        check.EnsureSuccessStatusCode();
        await using var stream = await check.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream();
        var buffer = new byte[4096]; int count;
        while ((count = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            if (output.Length + count > 262144)
                throw new InvalidDataException(Messages.dD());
            output.Write(buffer, 0, count);
        }
        using var doc = JsonDocument.Parse(output.ToArray());
        // Fails unless the same client is still published and the controller reports exactly the
        // requested level.
        if (!ReferenceEquals(http, controller) ||
            !doc.RootElement.TryGetProperty("log-level", out var applied) ||
            applied.GetString() != level)
            throw new InvalidOperationException(Messages.dd());
        // Both accepted configurations are updated, so a later ApplyConfigurationAsync, which
        // starts from the runtime copy, keeps the new level.
        if (acceptedLogicalConfiguration is not null) acceptedLogicalConfiguration["log-level"] = level;
        if (acceptedRuntimeConfiguration is not null) acceptedRuntimeConfiguration["log-level"] = level;
    }

    /// <summary>Closes the plain listeners through the controller, bounded to three seconds.</summary>
    internal static async Task QuiesceAsync(HttpClient client)
    {
        // Timeouts, HTTP errors and a disposed client are ignored; other exceptions propagate.
        try
        {
            // Uses its own three-second budget, independent of any caller token.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var request = new HttpRequestMessage(HttpMethod.Patch, "/configs");
            // Sets port and socks-port to 0. The response status is not checked.
            request.Content = new StringContent(
                """{"port":0,"socks-port":0}""", Encoding.UTF8, "application/json");
            using var response = await client.SendAsync(request, wait.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Default for waitForExit; it waits on the process handle through ChildProcessJob.
    /// </summary>
    internal static async Task WaitForOwnedProcessExitAsync(Process process, TimeSpan budget) =>
        await ChildProcessJob.WaitForOwnedHandleAsync(process.SafeHandle, budget);

    public void Dispose()
    {
        // Synchronous disposal. Unlike StopAsync, it sends no controller request, removes no
        // session directory and does not clear the accepted configurations.
        http?.Dispose(); job?.Dispose(); process?.Dispose();
        coreLifetime?.Dispose(); logs.ForgetConfiguration(); logs.Clear();
    }
}

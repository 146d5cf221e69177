using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Dordator.Client.UI;
using Dordator.Shared;
using Microsoft.Win32;

namespace Dordator.Client.Runtime;

/// <summary>
/// Reaches the proxy core through the Windows service's named pipe. A standalone installation
/// (the machine-wide one too) talks to the dedicated TUN service it brings along; an earlier
/// layout's registered client talks to the ordinary service. Each request uses a connection of its own.
/// </summary>
internal sealed class AdaptiveConnectionService : IConnectionService, IDisposable
{
    /// <summary>How long a request waits for a free pipe instance of a running service.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>The client waits this much longer than the service's own budget for the reply.</summary>
    private static readonly TimeSpan ReplyMargin = TimeSpan.FromSeconds(5);
    private const int ServiceDoesNotExist = 1060;

    private readonly CancellationTokenSource disposed = new();
    /// <summary>Read on first use: the installation is looked up in the machine registry.</summary>
    private readonly Lazy<bool> dedicated = new(() => InstallationLayout.UsesStandaloneTun(AppContext.BaseDirectory));

    /// <param name="directory">The client's data folder; the pipe protocol keeps nothing there.</param>
    internal AdaptiveConnectionService(string directory)
    {
    }

    /// <summary>True when the core runs under the ordinary service rather than a dedicated TUN service.</summary>
    internal bool UsesOrdinaryCore => !dedicated.Value;

    private string ServiceName => dedicated.Value ? Product.TunServiceName : Product.ServiceName;

    private string PipeName => dedicated.Value ? NamedPipeServiceProtocol.TunPipePath : NamedPipeServiceProtocol.FChannelPipePath;

    /// <summary>
    /// True when the service executable, which installs and repairs the service, is where
    /// EnsureTunServiceAsync starts it.
    /// </summary>
    internal bool Available => File.Exists(Path.Combine(
        InstallationLayout.ServiceDirectoryForClient(AppContext.BaseDirectory), InstallationLayout.ServiceExecutable));

    /// <summary>True when the service this client talks to is not installed.</summary>
    internal bool TunServiceMissing => ReadTunService().State == TunServiceState.Missing;

    public async Task<ServiceReply> SendAsync(ServiceRequest request, CancellationToken ct) =>
        Accepted(request, await ExchangeAsync(request, [], ct).ConfigureAwait(false));

    public async Task<ServiceReply> SendAsync(ServiceRequest request, IReadOnlyList<GeoResourceInput> resources,
        CancellationToken ct)
    {
        // The descriptors travel in the request; the service then reads the files in the same order.
        return Accepted(request, await ExchangeAsync(request with { GeoResources = [.. resources.Select(resource => resource.Descriptor)] },
            resources, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// A refused Start or TUN switch-on is thrown as the connect expects it, with the reply's code
    /// and error; every other reply, a failed one too, is returned.
    /// </summary>
    private static ServiceReply Accepted(ServiceRequest request, ServiceReply reply) =>
        reply.Success || request.Action is not (ServiceAction.Start or ServiceAction.ActivateTun) ? reply
            : throw new ConnectionFailureException(reply.FailureCode, reply.Error ?? reply.State, reply.NativeCode);

    public Task<ServiceReply> ActivateTunAsync(ServiceReply reply, CancellationToken ct) =>
        SendAsync(new ServiceRequest(ServiceAction.ActivateTun,
            ConnectionId: reply.ConnectionId ?? throw new InvalidDataException("The connection has no identifier to activate TUN on.")), ct);

    /// <summary>
    /// Confirms that the core this client started listens on <paramref name="port"/>, the port
    /// the system proxy points at.
    /// </summary>
    internal async Task<bool> VerifyOrdinaryProxyAsync(int port, CancellationToken ct)
    {
        var reply = await SendAsync(new ServiceRequest(ServiceAction.Status), ct).ConfigureAwait(false);
        return reply.Success && reply.State == CoreState.Running && reply.ActiveMixedPort == port;
    }

    /// <summary>Reads the installed state of the service this client talks to.</summary>
    internal TunServiceInfo ReadTunService()
    {
        TunServiceState state;
        try
        {
            using var controller = new ServiceController(ServiceName);
            state = controller.Status switch
            {
                ServiceControllerStatus.Running => TunServiceState.Running,
                ServiceControllerStatus.Stopped => TunServiceState.Stopped,
                _ => TunServiceState.Transitioning
            };
        }
        catch (InvalidOperationException error) when (error.InnerException is Win32Exception { NativeErrorCode: ServiceDoesNotExist })
        {
            state = TunServiceState.Missing;
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            state = TunServiceState.Unknown;
        }
        return new TunServiceInfo(state, ServiceName, ReadImagePath(ServiceName) ?? "", dedicated.Value);
    }

    /// <summary>
    /// Makes sure the service runs. A stopped or, with <paramref name="repair"/>, a running service
    /// is restarted through the service executable's repair verb, which asks for elevation. A
    /// service that is not installed is not created here: the result is false.
    /// </summary>
    internal async Task<bool> EnsureTunServiceAsync(CancellationToken ct, bool repair)
    {
        var state = ReadTunService().State;
        if (state == TunServiceState.Missing) return false;
        if (state == TunServiceState.Running && !repair) return true;
        var directory = InstallationLayout.ServiceDirectoryForClient(AppContext.BaseDirectory);
        var start = new ProcessStartInfo(Path.Combine(directory, InstallationLayout.ServiceExecutable))
        {
            UseShellExecute = true,
            Verb = "open",
            WorkingDirectory = directory
        };
        start.ArgumentList.Add(ServiceCommandLine.Repair);
        using var process = Process.Start(start) ?? throw new IOException("Dordator service did not start.");
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return process.ExitCode == 0 && ReadTunService().State == TunServiceState.Running;
    }

    /// <summary>
    /// Has the service run for <paramref name="launch"/>: an installed service is (re)started
    /// through the service executable's repair verb. The service is installed by the installer, not
    /// by the client, so a missing one is an error. The connection itself is then made over the pipe.
    /// </summary>
    internal void InstallAndStart(ConnectionLaunch launch, string secret)
    {
        ArgumentNullException.ThrowIfNull(launch);
        if (TunServiceMissing) throw new InvalidOperationException("The Dordator service is not installed; run the installer again.");
        if (!EnsureTunServiceAsync(disposed.Token, repair: true).GetAwaiter().GetResult())
            throw new InvalidOperationException("The Dordator service did not start.");
    }

    /// <summary>
    /// Has the running service take <paramref name="launch"/>: it is restarted when
    /// <paramref name="restart"/> is set, else only started when it is not running.
    /// </summary>
    internal void Reconnect(ConnectionLaunch launch, string secret, bool restart)
    {
        ArgumentNullException.ThrowIfNull(launch);
        if (!EnsureTunServiceAsync(disposed.Token, restart).GetAwaiter().GetResult())
            throw new InvalidOperationException("The Dordator service did not start.");
    }

    /// <summary>
    /// Stops the service, so it is not left running with old parameters; removing it is the
    /// installer's. A service this user may not stop is left as it is.
    /// </summary>
    internal void Uninstall()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending) return;
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException) { }
    }

    /// <summary>True when the service runs and answers on its pipe within <paramref name="timeout"/>.</summary>
    internal bool VerifyRunning(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (ReadTunService().State == TunServiceState.Running)
            {
                try
                {
                    using var wait = new CancellationTokenSource(timeout);
                    if (SendAsync(new ServiceRequest(ServiceAction.Status), wait.Token).GetAwaiter().GetResult().Success) return true;
                }
                catch (Exception error) when (error is IOException or OperationCanceledException or System.TimeoutException) { }
            }
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(500);
        }
    }

    public void Dispose()
    {
        // Requests still on the pipe end with a cancellation.
        disposed.Cancel();
        disposed.Dispose();
    }

    private async Task<ServiceReply> ExchangeAsync(ServiceRequest request,
        IReadOnlyList<GeoResourceInput> resources, CancellationToken ct)
    {
        // A configuration above the inline limit leaves the envelope and follows it as raw bytes.
        var (envelope, body) = ConfigurationTransfer.Prepare(request);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, disposed.Token);
        timeout.CancelAfter(ServiceTimeouts.ForRequest(request) + ReplyMargin);
        try
        {
            // The service reads the caller's identity from the pipe, so the client lends it.
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
            {
                connect.CancelAfter(ConnectTimeout);
                try { await pipe.ConnectAsync(connect.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!timeout.IsCancellationRequested)
                { throw new System.TimeoutException("The Dordator service pipe is not available."); }
            }
            try
            {
                await ServiceProtocol.WriteAsync(pipe, envelope, timeout.Token).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // A service owned by another identity answers before reading and hangs up; its
                // refusal is still in the pipe.
                return await ServiceProtocol.ReadAsync<ServiceReply>(pipe, timeout.Token).ConfigureAwait(false);
            }
            if (body is not null)
            {
                var ready = await ServiceProtocol.ReadAsync<ServiceReply>(pipe, timeout.Token).ConfigureAwait(false);
                if (!ready.Success) return ready;
                await ConfigurationTransfer.WriteAsync(pipe, body, timeout.Token).ConfigureAwait(false);
            }
            if (resources.Count > 0)
            {
                // The service signals once it is ready to receive; a failure reply ends the request.
                var ready = await ServiceProtocol.ReadAsync<ServiceReply>(pipe, timeout.Token).ConfigureAwait(false);
                if (!ready.Success) return ready;
                foreach (var resource in resources)
                    await resource.Content.CopyExactlyAsync(pipe, resource.Descriptor.Size, timeout.Token).ConfigureAwait(false);
                await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            return await ServiceProtocol.ReadAsync<ServiceReply>(pipe, timeout.Token).ConfigureAwait(false);
        }
        finally
        {
            if (body is not null) CryptographicOperations.ZeroMemory(body);
        }
    }

    private static string? ReadImagePath(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
        if (key?.GetValue("ImagePath") is not string { Length: > 0 } image) return null;
        // The image path may be quoted and followed by arguments.
        if (image[0] != '"') return image;
        var end = image.IndexOf('"', 1);
        return end > 1 ? image[1..end] : null;
    }
}

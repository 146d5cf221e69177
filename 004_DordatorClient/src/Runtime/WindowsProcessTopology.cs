namespace Dordator.Client.Runtime;

// Stand-in: the per-user process topology (a bridge, a tunnel and a controller process per
// routing scope, swapped as one) that ClientController.TunAndProxySettings.cs was written against. In this project
// the core and its TUN adapter run inside the Windows service (001), so there are no scopes of
// the client's own to stop, rebuild or swap; a rebuild is the controller's disconnect and connect.

/// <summary>The client's runtime processes per routing scope (stand-in, see the top of the file).</summary>
internal static class WindowsProcessTopology
{
    /// <summary>Whether a kernel rebuild of the scope has completed: the service keeps no such scope, so never.</summary>
    internal static bool TunKernelRebuildScopeCompleted(string routingSecret, int mixedPort) => false;

    /// <summary>Stops the processes of a scope: the client runs none of its own.</summary>
    internal static void StopScopeSynchronously(string? routingSecret, int? mixedPort)
    {
    }

    /// <summary>
    /// Stages a rebuilt scope with <paramref name="prepareStaged"/> and admits it when
    /// <paramref name="revalidatePrepared"/> still holds; true when it is admitted, after which the
    /// caller rebuilds the connection.
    /// </summary>
    internal static Task<bool> SwapHealthAdmittedRebuildScopeAtomicallyAsync(string routingSecret, int generation,
        Action<PreparedScope> prepareStaged, Func<PreparedScope, bool> revalidatePrepared, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var prepared = new PreparedScope();
        prepareStaged(prepared);
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(revalidatePrepared(prepared));
    }
}

/// <summary>What a rebuild stages: its shared files and the launches it starts.</summary>
internal sealed class PreparedScope
{
    private readonly Dictionary<string, string> files = new(StringComparer.Ordinal);
    private readonly List<ConnectionLaunch> processes = [];

    /// <summary>The health files staged for a connection's scope, by its routing key.</summary>
    internal string ForConnection(string routingScope, string routingKey) => BridgeNames.AppHealth(routingScope);

    internal void SharedFile(string path, string content) => files[path] = content;

    internal void StagedProcess(ConnectionLaunch launch) => processes.Add(launch);

    /// <summary>True when the health file of <paramref name="routingScope"/> is staged.</summary>
    internal bool HealthyForStartup(string routingScope) => files.ContainsKey(BridgeNames.AppHealth(routingScope));
}

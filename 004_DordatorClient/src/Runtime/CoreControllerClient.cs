using System.Text.Json.Nodes;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// The controller of the core the service runs, reached over the service's pipe. The service lets
/// no request change the core's settings in place, so a mode switch goes to
/// <paramref name="switchMode"/>, which the client that runs the connection hands in.
/// </summary>
internal sealed class CoreControllerClient(IConnectionService service,
    Func<string, CancellationToken, Task>? switchMode = null)
{
    /// <summary>The core's open connections (the service's Connections reply, as RefreshConnectionsAsync reads it).</summary>
    internal JsonArray GetConnections(string routingScope, CancellationToken ct)
    {
        var reply = service.SendAsync(new ServiceRequest(ServiceAction.Connections, Path: ClientController.ConnectionsPath), ct)
            .GetAwaiter().GetResult();
        if (!reply.Success) throw new InvalidOperationException(reply.Error ?? reply.State);
        return (JsonNode.Parse(reply.Data ?? "{}") as JsonObject)?[ClientController.ConnectionsField] as JsonArray ?? [];
    }

    /// <summary>Switches the running core to <paramref name="mode"/>.</summary>
    internal Task SwitchMode(string routingScope, string mode, CancellationToken ct) =>
        switchMode?.Invoke(mode, ct)
        ?? throw new InvalidOperationException("This connection's core takes a new mode only when it starts.");
}

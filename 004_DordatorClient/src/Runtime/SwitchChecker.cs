using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

/// <summary>Checks made before a running core's settings are switched.</summary>
internal static class SwitchChecker
{
    /// <summary>The local ports that the core's open connections reach (their destination ports on loopback).</summary>
    internal static HashSet<int> ReusedDestinations(JsonArray connections)
    {
        var ports = new HashSet<int>();
        foreach (var metadata in connections.OfType<JsonObject>().Select(connection => connection["metadata"] as JsonObject))
        {
            if (metadata?["destinationIP"]?.GetValue<string>() is not ("127.0.0.1" or "::1")) continue;
            if (int.TryParse(metadata["destinationPort"]?.ToString(), out var port)) ports.Add(port);
        }
        return ports;
    }
}

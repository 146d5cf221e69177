namespace Dordator.Client.Runtime;

/// <summary>The geo plan a connection runs with (GeoRuntimePlan), closed or routed around.</summary>
internal static class GeoProxyPlan
{
    /// <summary>Closes <paramref name="plan"/> and clears it; returns the plan that was open, if any.</summary>
    internal static GeoRuntimePlan? Close(ref GeoRuntimePlan? plan)
    {
        var closed = plan;
        plan = null;
        closed?.Dispose();
        return closed;
    }

    /// <summary>The server plan of a direct route: the profile's own source when it has one.</summary>
    internal static string? Retarget(string? serverPlan, string? serverUrl) => serverUrl ?? serverPlan;
}

namespace Dordator.Client.Runtime;

/// <summary>
/// The route names a provider read tells apart (ClientController.ReadResourceAsync): a route is a
/// proxy or group name of the profile that the provider is fetched through.
/// </summary>
internal static class SubscriptionProbe
{
    /// <summary>Reads directly, with no core and no local proxy.</summary>
    internal const string RestoreRoute = CoreConfigurationAttributes.Direct;
    /// <summary>Routes whose reads are refused before any core is made.</summary>
    internal const string DiscardRoute = SchemaText.RejectDrop;
    internal const string RejectRoute = "REJECT";
    /// <summary>The profile's own selection group; the detection core is started on a renamed copy.</summary>
    internal const string FutureRoute = "PROXY";
    internal const string FutureRoutePrefix = "provider-route-";
    /// <summary>The purpose under which the request journal lists these reads.</summary>
    internal const string CensusRoute = "provider";
    /// <summary>Through the local proxy port only (no fallback).</summary>
    internal const string ProbePath = UI.SubscriptionNetworking.Fallback;
}

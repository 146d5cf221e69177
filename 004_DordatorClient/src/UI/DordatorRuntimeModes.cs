namespace Dordator.Client.UI;

/// <summary>The runtime modes that the home mode selector offers.</summary>
internal static class DordatorRuntimeModes
{
    internal const string LightweightProxy = nameof(LightweightProxy);
    internal const string LightweightVpn = nameof(LightweightVpn);
    internal const string FullProxy = nameof(FullProxy);
}

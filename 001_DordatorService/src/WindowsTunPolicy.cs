namespace Dordator.Service;

/// <summary>The TUN adapter that the service's core owns.</summary>
internal static class WindowsTunPolicy
{
    /// <summary>The one device name a started core's TUN may use, so the service can tell its adapter apart.</summary>
    internal const string RequiredDevice = "Dordator";
}

namespace Dordator.Client.Runtime;

/// <summary>Texts and names that tie a reply to this client's session and device.</summary>
internal static class AppIdentity
{
    /// <summary>The member of the service's device report that holds the device id.</summary>
    internal const string DeviceIdPropertyName = "deviceId";

    internal static string SessionContextChanged() => "The account session changed while the request ran.";
}

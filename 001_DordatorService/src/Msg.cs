namespace Dordator.Service;

/// <summary>Messages of the service's Geo input.</summary>
internal static class Msg
{
    internal static class Messages
    {
        internal static string ServiceGeoInputStarted() => "The Geo input has already been received.";
        internal static string GeoResourceIdentityMismatch() => "A received Geo resource does not match its descriptor.";
        internal static string GeoResourceDigestMismatch() => "An installed Geo resource does not match its digest.";
        internal static string GeoResourceReparsePoint() => "A Geo resource is a link.";
        internal static string GeoResourceLengthMismatch() => "A Geo resource does not have its announced length.";
    }
}

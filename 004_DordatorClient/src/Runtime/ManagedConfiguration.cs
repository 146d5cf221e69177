namespace Dordator.Client.Runtime;

/// <summary>Facts about a managed account's configuration address.</summary>
internal static class ManagedConfiguration
{
    /// <summary>
    /// The address is the panel's own subscription endpoint (HTTPS, /client/subscribe with a token)
    /// for a panel client with a gateway binding, and no header moves it to another host.
    /// </summary>
    internal static bool IsManagedServerUrl(string address, string gatewayBinding, Dordator.Client.UI.RequestHeaders headers) =>
        gatewayBinding.Length > 0 &&
        Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.AbsolutePath.Contains("/client/subscribe", StringComparison.OrdinalIgnoreCase) &&
        uri.Query.Contains("token=", StringComparison.Ordinal) &&
        !headers.Any(header => header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase));
}

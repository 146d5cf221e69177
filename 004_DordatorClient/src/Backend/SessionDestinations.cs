namespace Dordator.Client.Backend;

internal static partial class SessionDestinations
{
    /// <summary>Gateway addresses in one canonical form: HTTPS, no trailing slash, distinct and ordinally sorted.</summary>
    internal static Uri[] Normalize(IEnumerable<string> destinations) =>
        [.. destinations.Select(d => Protocol.HttpsUri(d, true).AbsoluteUri.TrimEnd('/'))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(d => new Uri(d))];

    /// <summary>
    /// The gateways a restored session may use: those it recorded, or, for a session saved before
    /// gateways were recorded, the configured ones when they still give its binding.
    /// </summary>
    internal static Uri[] SelectForRestore(PanelSession session, IReadOnlyList<Uri> destinations, ClientIdentity identity)
    {
        ValidateAccountBinding(session);
        if (session.TrustedGateways is { } trusted) return Normalize(trusted);
        var configured = Normalize(destinations.Select(d => d.AbsoluteUri));
        if (Protocol.GatewayBinding(configured, identity) != session.GatewayBinding) throw Mismatch();
        return configured;
    }
}

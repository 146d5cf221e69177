using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.Runtime;

namespace Dordator.Client.Backend;

/// <summary>
/// The client of the managed panel: signed requests to its gateways, under the session of one
/// credential scope. HTTP clients and reply helpers of the panel are its static part.
/// </summary>
internal sealed partial class ManagedClient : IDisposable
{
    /// <summary>
    /// The subscription an account owns is named by its e-mail: the hex SHA-256 of the trimmed,
    /// lower-cased address, so the id carries no readable address.
    /// </summary>
    internal static string SubscriptionId(string email) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())));

    /// <summary>The objects of an array field; any other shape is a reply error.</summary>
    internal static IEnumerable<JsonElement> Rows(JsonElement value, string key)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var rows) || rows.ValueKind != JsonValueKind.Array
            || rows.EnumerateArray().Any(row => row.ValueKind != JsonValueKind.Object))
            throw BackendException.Response(Reserved.MissingString + key);
        return rows.EnumerateArray().ToArray();
    }

    /// <summary>A client for discovery: the system's proxy settings, no cookies, no automatic redirects.</summary>
    internal static HttpClient CreateHttpClient() => new(new SocketsHttpHandler
    {
        UseCookies = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    }, true) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// A client that takes one route: straight out, through the system proxy, or through the
    /// client's own local proxy port. Connections are recorded so the route journal can match them.
    /// </summary>
    internal static HttpClient CreateRouteClient(SubscriptionRoute route) =>
        new(OrdinarySubscriptionDownload.CreateHandler(route), true) { Timeout = Timeout.InfiniteTimeSpan };
}

/*
 * Drives the panel client end to end against an in-memory HTTP handler and credential store. The
 * handler answers by host and path and keeps every request, so tests can check headers and query
 * afterwards; the store keeps sessions per scope and hands out one device identity. The first test
 * traces sign-in and then an account read with the stored session. The second lists two gateways,
 * the first unreachable, and checks how transport failures, 401 replies and in-body error objects
 * become BackendException values.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Dordator.Client.Backend;
using Dordator.Client.Storage;

namespace Dordator.Tests.Client;

public class ManagedClientTests
{
    private static readonly ClientIdentity Identity = new("dordator", "desktop-app", "1.0.0", "100");

    /// <summary>
    /// Keeps sessions in a dictionary keyed by scope; Device is created once per store, so every
    /// request a client makes through it shares one device id, which the first test compares with
    /// the X-Device-Id header.
    /// </summary>
    private sealed class MemoryStore : ICredentialStore
    {
        internal readonly Dictionary<string, PanelSession> Sessions = [];
        internal readonly DeviceIdentity Device = DeviceIdentity.Create();
        public Task<DeviceIdentity> LoadDeviceAsync(string scope, CancellationToken ct = default) => Task.FromResult(Device);
        /// <summary>
        /// A missing scope yields null despite the non-null return type, standing for no stored
        /// session.
        /// </summary>
        public Task<PanelSession> LoadSessionAsync(string scope, CancellationToken ct = default) => Task.FromResult(Sessions.GetValueOrDefault(scope)!);
        public Task SaveSessionAsync(string scope, PanelSession session, CancellationToken ct = default) { Sessions[scope] = session; return Task.CompletedTask; }
        public Task DeleteSessionAsync(string scope, CancellationToken ct = default) { Sessions.Remove(scope); return Task.CompletedTask; }
    }

    /// <summary>A panel on the other side of the HTTP client: answers by host and path, records what it got.</summary>
    private sealed class Panel(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Requests are recorded in arrival order, so index 0 is the first call the client made.
        /// </summary>
        internal readonly List<HttpRequestMessage> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            // Whatever the answer delegate throws escapes from SendAsync, which is how the second
            // test makes a gateway unreachable.
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Passing no date sets the Date header to null, so only replies given a date let the client
    /// learn the server's clock.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string json, DateTimeOffset? date = null)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        response.Headers.Date = date;
        return response;
    }

    [Fact]
    public async Task SignInKeepsTheSessionAndReadsTheAccountWithIt()
    {
        var serverDate = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // Login and account read are routed by path only; any other path gets a 404, so an
        // unexpected call shows up as a failure.
        var panel = new Panel(request => request.RequestUri!.AbsolutePath switch
        {
            "/api_gw/passport/auth/login" => Reply(HttpStatusCode.OK, """{"data":{"access_token":"a1","refresh_token":"r1","expires_in":3600}}""", serverDate),
            "/api_gw/user/info" => Reply(HttpStatusCode.OK, """{"data":{"email":"User@Example.com","transfer_enable":1000,"expired_at":1900000000,"banned":0}}"""),
            _ => Reply(HttpStatusCode.NotFound, "{}"),
        });
        var store = new MemoryStore();
        using var http = new HttpClient(panel);
        using var client = new ManagedClient([new Uri("https://panel.example/")], Identity, store, "scope", http);

        // The email carries surrounding spaces; the panel answers the login path whatever the body
        // holds.
        var session = await client.LoginAsync(" User@Example.com ", "secret", CancellationToken.None);
        var account = await client.AccountAsync(session, CancellationToken.None);

        Assert.Equal("a1", session.AccessToken);
        Assert.Equal(client.GatewayBinding, session.GatewayBinding);
        // Expiry is taken from the server's Date header, not the local clock: the login reply is
        // dated and says expires_in 3600, so ExpiresAt must be exactly one hour after that date.
        Assert.Equal(serverDate.AddSeconds(3600), session.ExpiresAt);
        // Same instance, not an equal copy: the session returned to the caller is the one saved
        // under the client's scope.
        Assert.Same(session, store.Sessions["scope"]);
        // The account reply carries no Date header, so the confirmed date must still be the login
        // reply's.
        Assert.Equal(serverDate, client.ConfirmedServerDate);
        // banned 0 reads as false and transfer_enable becomes the transfer limit; expired_at is
        // read as Unix seconds.
        Assert.Equal(("User@Example.com", 1000L, false), (account.Email, account.TransferLimit, account.Banned));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1900000000), account.ExpiresAt);
        // Every request is signed with the device key; only the account read carries the session.
        Assert.All(panel.Requests, request => Assert.True(request.Headers.Contains("X-Signature")));
        Assert.Equal(store.Device.Id, panel.Requests[0].Headers.GetValues("X-Device-Id").Single());
        Assert.False(panel.Requests[0].Headers.Contains("Authorization"));
        Assert.Equal("Bearer a1", panel.Requests[1].Headers.GetValues("Authorization").Single());
        // The account read sends client=dordator as its only query parameter.
        Assert.Equal("client=dordator", panel.Requests[1].RequestUri!.Query.TrimStart('?'));
    }

    [Fact]
    public async Task RefusalsBecomeBackendErrorsAndAFailedGatewayFallsThrough()
    {
        // Matched on host first, so every call to down.example throws before its path is looked
        // at; the other host answers by path, with a default body whose error field is null.
        var panel = new Panel(request => (request.RequestUri!.Host, request.RequestUri.AbsolutePath) switch
        {
            ("down.example", _) => throw new HttpRequestException("unreachable"),
            (_, "/api_gw/user/info") => Reply(HttpStatusCode.Unauthorized, """{"message":"expired"}"""),
            (_, "/api_gw/user/notice/fetch") => Reply(HttpStatusCode.OK, """{"error":{"code":"USER_INACTIVE","message":"inactive"}}"""),
            _ => Reply(HttpStatusCode.OK, """{"data":{"is_email_verify":1},"error":null}"""),
        });
        using var http = new HttpClient(panel);
        // Gateways are listed with down.example first, so each call has to fall through to
        // up.example to get any answer.
        using var client = new ManagedClient([new Uri("https://down.example/"), new Uri("https://up.example/")], Identity, new MemoryStore(), "scope", http);
        // A session built by hand with null expiry fields, bound to this client's gateway binding
        // like one returned by LoginAsync.
        var session = new PanelSession("a", "r", null, null, client.GatewayBinding);

        // The unreachable gateway is skipped; a null "error" is no refusal.
        Assert.False(await client.MailToLoginIsEnabledAsync(CancellationToken.None));
        // A gateway that cannot be reached must not by itself demand gateway discovery.
        Assert.False(client.DiscoveryDemanded);
        var expired = await Assert.ThrowsAsync<BackendException>(() => client.AccountAsync(session, CancellationToken.None));
        // A 401 reply becomes SessionExpired and keeps its status.
        Assert.Equal((BackendErrorKind.SessionExpired, 401), (expired.Kind, expired.Status));
        var refused = await Assert.ThrowsAsync<BackendException>(() => client.NoticesAsync(session, CancellationToken.None));
        // A 200 reply with an error object is still a refusal: its code and message are carried
        // over and it counts as a confirmed rejection.
        Assert.Equal((BackendErrorKind.Response, "USER_INACTIVE", "inactive", true), (refused.Kind, refused.Code, refused.Message, refused.ConfirmedRejection));
    }
}

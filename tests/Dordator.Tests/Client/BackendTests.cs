using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Dordator.Tests.Client;

public class BackendTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>A panel reply sealed for the request, as the panel side builds it.</summary>
    private static JsonObject Seal(ManagedConfigurationRequest request, string text)
    {
        var server = new X25519PrivateKeyParameters(RandomNumberGenerator.GetBytes(32), 0);
        var responseKey = Protocol.Base64Url(server.GeneratePublicKey().GetEncoded());
        var shared = new byte[32];
        server.GenerateSecret(new X25519PublicKeyParameters(Protocol.DecodeBase64Url(request.PublicKey), 0), shared, 0);
        byte[] salt = RandomNumberGenerator.GetBytes(32), nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16];
        var info = Encoding.UTF8.GetBytes(string.Join("\n", "client-response", request.RequestId, request.PublicKey, responseKey));
        var plain = Encoding.UTF8.GetBytes(text);
        var cipher = new byte[plain.Length];
        using (var aead = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, info), 16))
            aead.Encrypt(nonce, plain, cipher, tag, info);
        return new JsonObject
        {
            ["protocol"] = 1, ["algorithm"] = ManagedConfigurationRequest.Algorithm, ["request_id"] = request.RequestId,
            ["request_public_key"] = request.PublicKey, ["response_public_key"] = responseKey,
            ["hkdf_salt"] = Protocol.Base64Url(salt), ["nonce"] = Protocol.Base64Url(nonce), ["tag"] = Protocol.Base64Url(tag),
            ["ciphertext"] = Protocol.Base64Url(cipher),
        };
    }

    [Fact]
    public void ManagedConfigurationReplyOpensForItsOwnRequestOnly()
    {
        using var request = new ManagedConfigurationRequest();
        var reply = Seal(request, "mixed-port: 7890");
        Assert.Equal("mixed-port: 7890", request.Open(Encoding.UTF8.GetBytes(reply.ToJsonString())));
        Assert.Equal(Protocol.RequestVersion, request.Fields["request_protocol"]);

        var tampered = (JsonObject)reply.DeepClone();
        var cipher = Protocol.DecodeBase64Url(tampered["ciphertext"]!.GetValue<string>());
        cipher[0] ^= 1;
        tampered["ciphertext"] = Protocol.Base64Url(cipher);
        using var other = new ManagedConfigurationRequest();
        foreach (var (opener, data) in new[] { (request, tampered), (other, reply) })
            Assert.Equal(BackendErrorKind.Response,
                Assert.Throws<BackendException>(() => opener.Open(Encoding.UTF8.GetBytes(data.ToJsonString()))).Kind);
    }

    [Fact]
    public void ReplyFieldsAreReadStrictly()
    {
        var value = Json("""{"n":"12","i":7,"f":1.5,"s":"","a":"12.34","b":"12.345"}""");
        Assert.Equal(12, Protocol.RequiredInt64(value, "n"));
        Assert.Equal(7, Protocol.RequiredInt64(value, "i"));
        Assert.Throws<BackendException>(() => Protocol.RequiredInt64(value, "f"));
        Assert.Throws<BackendException>(() => Protocol.RequiredString(value, "s"));
        Assert.Null(Protocol.OptionalString(value, "missing"));
        Assert.Equal(1234m, Protocol.Cents(value.GetProperty("a")));
        Assert.Throws<BackendException>(() => Protocol.Cents(value.GetProperty("b")));
        Assert.Throws<BackendException>(() => Protocol.HttpsUri("http://panel.example"));
        Assert.Throws<BackendException>(() => Protocol.HttpsUri("https://panel.example/?q=1", gateway: true));
    }

    [Fact]
    public void Base64UrlHasOneSpellingPerValue()
    {
        Assert.Equal([0xFB, 0xFF], Protocol.DecodeBase64Url(Protocol.Base64Url([0xFB, 0xFF])));
        Assert.Throws<FormatException>(() => Protocol.DecodeBase64Url("AR"));
        Assert.Throws<FormatException>(() => Protocol.DecodeBase64Url("AQ=="));
    }

    [Fact]
    public void SignedRequestsAreCanonicalAndVerifyWithTheDeviceKey()
    {
        Assert.Equal("""{"a":{"x":1,"y":2},"b":[2,1]}""", Encoding.UTF8.GetString(Protocol.CanonicalJson(new { b = new[] { 2, 1 }, a = new { y = 2, x = 1 } })));
        Assert.Equal("/api_gw/user/info?a=1&client=app&z=%E4%B8%AD%20",
            Protocol.RequestUri("/user/info", "app", new Dictionary<string, object?> { ["z"] = "中 ", ["a"] = 1, ["client"] = "spoof" }));
        Assert.Throws<ArgumentException>(() => Protocol.RequestUri("/a/../b", "app"));

        var device = DeviceIdentity.Create();
        var headers = Protocol.SignedHeaders(device, "post", "/api_gw/x?client=app", [1, 2], 1700000000, "n1", "1.0");
        var message = Encoding.UTF8.GetBytes(Protocol.CanonicalRequest("POST", "/api_gw/x?client=app", [1, 2], 1700000000, "n1", device.Id, "1.0"));
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(device.PublicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        Assert.True(verifier.VerifySignature(Protocol.DecodeBase64Url(headers[Reserved.Signature])));
    }

    [Fact]
    public void RestoredSessionKeepsItsGatewaysAndRefusesOthers()
    {
        var identity = new ClientIdentity("prod", "app", "1.0", "1");
        Uri[] gateways = [new("https://b.example/"), new("https://a.example")];
        var session = new PanelSession("t", "r", null, null, Protocol.GatewayBinding(gateways, identity));
        var bound = SessionDestinations.BindRestored(session, gateways.Reverse().ToArray(), identity);
        Assert.Equal(["https://a.example/", "https://b.example/"], bound.TrustedGateways);
        Assert.Equal(session.GatewayBinding, bound.AccountScopeBinding);
        Assert.Equal(BackendErrorKind.IdentityMismatch,
            Assert.Throws<BackendException>(() => SessionDestinations.BindRestored(session, [new("https://c.example")], identity)).Kind);
        Assert.Throws<BackendException>(() => SessionDestinations.BindRestored(bound, [.. gateways, new("https://c.example")], identity));
    }
}

/*
 * Runs the client side of an encrypted configuration exchange. The constructor fixes an X25519 key
 * pair and a request id, and Fields exposes both for the outgoing request. Open checks that a JSON
 * response echoes those values, derives an AES-GCM key by X25519 and HKDF-SHA256, and decrypts the
 * payload to text. Dispose zeroes the private key, so calls to Open belong before it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;

namespace Dordator.Client.Backend;

public sealed class ManagedConfigurationRequest : IDisposable {
    public const string Algorithm = "X25519-HKDF-SHA256-AES-256-GCM";
    readonly byte[] privateKey;
    readonly string requestId;
    readonly string publicKey;
    public string RequestId => requestId;
    public string PublicKey => publicKey;
    public ManagedConfigurationRequest(byte[]? privateKey = null, string? requestId = null) {
        // A passed key is copied, so Dispose wipes only this object's copy and never the caller's
        // array; without a key, a fresh random 32-byte key is drawn.
        this.privateKey = privateKey?.ToArray() ?? RandomNumberGenerator.GetBytes(32);
        this.requestId = requestId ?? Guid.NewGuid().ToString("N");
        publicKey = Protocol.Base64Url(new X25519PrivateKeyParameters(this.privateKey, 0).GeneratePublicKey().GetEncoded());
    }
    public IReadOnlyDictionary<string, object?> Fields => new Dictionary<string, object?> {
        ["request_protocol"] = Protocol.RequestVersion,
        ["request_encryption"] = Algorithm,
        ["request_public_key"] = PublicKey,
        ["request_id"] = RequestId
    };
    public string Open(byte[] data) {
        byte[]? shared = null, key = null, plaintext = null;
        try {
            if (data.Length > 47_185_920) throw new FormatException();
            using var document = JsonDocument.Parse(data);
            var response = document.RootElement;
            if (Protocol.RequiredInt64(response, "protocol") != 1 || Protocol.RequiredString(response, "algorithm") != Algorithm ||
                Protocol.RequiredString(response, "request_id") != RequestId ||
                Protocol.RequiredString(response, "request_public_key") != PublicKey)
                throw new FormatException();
            var responseKey = Protocol.RequiredString(response, "response_public_key");
            var peerKey = Decode(response, "response_public_key", 32);
            var salt = Decode(response, "hkdf_salt", 32);
            var nonce = Decode(response, "nonce", 12);
            var tag = Decode(response, "tag", 16);
            var cipher = Protocol.DecodeBase64Url(Protocol.RequiredString(response, "ciphertext"));
            if (cipher.Length > 33_554_432) throw new FormatException();
            // The same bytes serve as HKDF info and as GCM associated data, binding the key and
            // the tag to this request id and both public keys, so a response built for another
            // request fails decryption.
            byte[] info = Encoding.UTF8.GetBytes(string.Join("\n", "client-response", RequestId, PublicKey, responseKey));
            shared = new byte[32];
            new X25519PrivateKeyParameters(privateKey, 0).GenerateSecret(new X25519PublicKeyParameters(peerKey, 0), shared, 0);
            key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, info);
            plaintext = new byte[cipher.Length];
            using var aead = new AesGcm(key, 16);
            aead.Decrypt(nonce, cipher, tag, plaintext, info);
            var text = new UTF8Encoding(false, true).GetString(plaintext);
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException();
            return text;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            throw new BackendException(BackendErrorKind.Response, "response.encrypted_failed");
        } finally {
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }
    static byte[] Decode(JsonElement e, string field, int size) {
        var bytes = Protocol.DecodeBase64Url(Protocol.RequiredString(e, field));
        if (bytes.Length != size) throw new FormatException();
        return bytes;
    }
    public void Dispose() => CryptographicOperations.ZeroMemory(privateKey);
}

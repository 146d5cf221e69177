/*
 * Holds the client's descriptive identity and a per-device Ed25519 signing identity. Create draws
 * a random 32-hex-digit Id and a 32-byte private seed, and Validate checks both. PublicKey and
 * PublicKeyPem are recomputed from the seed on each read and kept out of JSON.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;

namespace Dordator.Client.Backend;

public sealed record ClientIdentity(string Product, string ApplicationId, string Version, string Build) {
    public static string Platform => "desktop";
    public void Validate() {
        // The whitespace test comes first and short-circuits, so the control-character scan, which
        // would throw on a null value, only runs once all four values are non-null.
        if (new[] { Product, ApplicationId, Version, Build }.Any(string.IsNullOrWhiteSpace) ||
            new[] { Product, ApplicationId, Version, Build }.Any(v => v.Any(char.IsControl)))
            throw new ArgumentException("argument.client_identity");
    }
}

public sealed class DeviceIdentity {
    public required string Id { get; init; }
    public required byte[] PrivateKey { get; init; }
    public static DeviceIdentity Create() => new() {
        Id = Guid.NewGuid().ToString("N"),
        PrivateKey = RandomNumberGenerator.GetBytes(32)
    };
    public void Validate() {
        if (string.IsNullOrWhiteSpace(Id) || Id.Any(char.IsControl) || PrivateKey is not { Length: 32 })
            throw new InvalidDataException("path.device_identity_invalid");
    }
    [JsonIgnore]
    public byte[] PublicKey {
        get {
            var private_key = new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(PrivateKey, 0);
            return private_key.GeneratePublicKey().GetEncoded();
        }
    }
    [JsonIgnore]
    public string PublicKeyPem {
        get {
            const string spki_prefix = "302a300506032b6570032100";
            // The 12 header bytes from the 24-digit hex prefix plus the 32-byte key make 44 bytes,
            // which encode to a single 60-character base64 line.
            var spki = Convert.FromHexString(spki_prefix).Concat(PublicKey).ToArray();
            return $"-----BEGIN PUBLIC KEY-----\n{Convert.ToBase64String(spki)}\n-----END PUBLIC KEY-----\n";
        }
    }
    public override string ToString() => "DeviceIdentity";
}

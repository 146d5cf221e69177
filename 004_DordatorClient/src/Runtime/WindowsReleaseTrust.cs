/*
 * Checks that a Windows release description was signed by an Ed25519 key carried in the assembly.
 * Payload rebuilds the signed bytes, Verify checks the key, fields and signature against them, and
 * PublicKey reads the key from an embedded JSON resource; its null result makes Verify throw.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Dordator.Client.Backend;

namespace Dordator.Client.Runtime;

internal static class WindowsReleaseTrust {
	/// <summary>
	/// The fields are joined by the transcript line break, with one more after the last, so their
	/// order and text must match what was signed byte for byte.
	/// </summary>
	internal static byte[] Payload(ClientIdentity identity, ManagedWindowsRelease release)
		=> new UTF8Encoding(false).GetBytes(string.Join(MagicTextCodec.TranscriptLineBreak(), MagicTextCodec.TranscriptHeader(), identity.Product, identity.ApplicationId, MagicTextCodec.Platform(), MagicTextCodec.Architecture(), release.Version, release.Build.ToString(CultureInfo.InvariantCulture), release.Download.OriginalString, release.Sha256) + MagicTextCodec.TranscriptLineBreak());

	internal static void Verify(ClientIdentity identity, ManagedWindowsRelease release, byte[]? key)
	{
		// The key must be exactly 32 bytes and a valid curve point.
		if (key is null || key.Length != Ed25519.PublicKeySize || !Ed25519.ValidatePublicKeyFull(key, 0))
			throw new InvalidDataException(MagicTextCodec.InvalidPublicKeyMessage());
		// The hash must be 64 lowercase hex characters; 88 is the Base64 length of a 64-byte
		// signature (64 bytes padded to 66, times 4/3).
		if (release.Architecture != MagicTextCodec.Architecture() || release.Sha256.Length != 64 || !release.Sha256.All(c => char.IsAsciiDigit(c) || (c is >= 'a' and <= 'f')) || release.Signature.Length != 88)
			throw new InvalidDataException(MagicTextCodec.InvalidReleaseMessage());
		byte[] signature;
		try
		{
			signature = Convert.FromBase64String(release.Signature);
		}
		catch (FormatException top)
		{
			throw new InvalidDataException(MagicTextCodec.MalformedSignatureMessage(), top);
		}
		var payload = WindowsReleaseTrust.Payload(identity, release);
		// Re-encoding and comparing rejects other Base64 spellings that decode to the same bytes.
		if (signature.Length != Ed25519.SignatureSize || Convert.ToBase64String(signature) != release.Signature || !Ed25519.Verify(signature, 0, key, 0, payload, 0, payload.Length))
			throw new InvalidDataException(MagicTextCodec.SignatureMismatchMessage());
	}

	internal static byte[]? PublicKey()
	{
		using var resource = typeof(WindowsReleaseTrust).Assembly.GetManifestResourceStream(MagicTextCodec.PublicKeyResourceName());
		if (resource is null)
			return null;
		using var document = JsonDocument.Parse(resource);
		var property = document.RootElement.GetProperty(MagicTextCodec.PublicKeyProperty());
		return Convert.FromBase64String(property.GetString()!);
	}
}

using System.Runtime.InteropServices;

namespace Dordator.Client.Runtime;

/// <summary>Fixed texts of a signed Windows release: the signed transcript, the key resource and messages.</summary>
internal static class MagicTextCodec
{
    internal static string TranscriptHeader() => "dordator-windows-release-v1";
    internal static string TranscriptLineBreak() => "\n";
    internal static string Platform() => "windows";
    /// <summary>The architecture this process runs on, as a release names it.</summary>
    internal static string Architecture() => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    /// <summary>The manifest resource that would carry the release signing key; none is shipped.</summary>
    internal static string PublicKeyResourceName() => "Dordator.Client.Resources.ReleaseKey.json";
    internal static string PublicKeyProperty() => "publicKey";
    internal static string InvalidPublicKeyMessage() => "The release signing key is missing or invalid.";
    internal static string InvalidReleaseMessage() => "The release description is invalid.";
    internal static string MalformedSignatureMessage() => "The release signature is malformed.";
    internal static string SignatureMismatchMessage() => "The release signature does not match.";
}

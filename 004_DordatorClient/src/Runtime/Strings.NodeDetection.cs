namespace Dordator.Client.Runtime;

/// <summary>Messages of the node detection store.</summary>
internal static partial class Strings
{
    internal const string NodeDetectionMapRoot = "The node detection store is malformed.";
    internal const string NodeDetectionMapTooLarge = "The node detection store is too large.";
    internal const string NodeDetectionDecryptedTooLarge = "The node detection store is too large once unprotected.";
    internal const string NodeDetectionDownloadSize = "The detection script download is too large.";
    internal const string NodeDetectionReparse = "The node detection folder holds a link.";
    internal const string NodeDetectionPrivilegedUser = "Node detection does not run as a privileged user.";
    internal const string NodeDetectionOwnerUnknown = "The owner of the node detection folder is unknown.";
}

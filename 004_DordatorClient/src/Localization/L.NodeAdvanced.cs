/*
 * Adds a nested NodeAdvanced class of English source texts for the dialog that edits a node's
 * security and transport settings. It holds option labels, the parts of the confirmation shown
 * before security fields are removed, and hints about which settings apply or are ignored for the
 * chosen combination.
 */
namespace Dordator.Client.Localization;

public static partial class L
{
    /// <summary>Source texts of the node's advanced settings dialog (UI/NodeAdvancedWindow).</summary>
    internal static class NodeAdvanced
    {
        internal const string Title = "Advanced settings";
        internal const string FormTitle = "Security and transport of this node";
        internal const string Description = "Apply";
        /// <summary>
        /// SecurityNone, EncryptionNone and FingerprintNone share the text "None", so as lookup
        /// keys they resolve to one key and cannot be translated differently.
        /// </summary>
        internal const string SecurityNone = "None";
        internal const string TransportKcp = "KCP";
        internal const string TransportHttpupgrade = "HTTP upgrade";
        internal const string EncryptionNone = "None";
        internal const string FingerprintNone = "None";
        internal const string FingerprintRandom = "Random";
        /// <summary>
        /// Ends with a colon and a space, so the value itself can be appended directly after it.
        /// </summary>
        internal const string CandidateMissingPrefix = "Current value: ";
        /// <summary>
        /// RemovalPrefix ends with a line break and RemovalSuffix starts with one. Joining the
        /// prefix, a list of field names and the suffix therefore puts the list on its own lines,
        /// with the question on a line after it.
        /// </summary>
        internal const string RemovalPrefix = "Saving removes these security fields:\n";
        internal const string RemovalSuffix = "\nSave anyway?";
        internal const string WarnTitle = "Confirm";
        internal const string MissingSelection = "The node being edited is no longer selected.";
        internal const string WasmNoPlugin = "Plugin options are not used with this protocol.";
        internal const string UnsupportedExtension = "Some fields use an extension this editor does not support; they are shown but cannot be edited.";
        internal const string VisionApplies = "Flow control (vision) applies with these settings.";
        internal const string VisionIgnored = "Flow control (vision) is ignored with these settings.";
        internal const string TlsAlpnApplies = "ALPN applies to this transport.";
        internal const string TlsAlpnIgnored = "ALPN is ignored by this transport.";
        internal const string TlsCertIgnored = "Certificate name checks are ignored by this transport.";
        internal const string UdpOverTcpIgnored = "UDP over TCP is not set here.";
        internal const string SaveAffectsLink = "Saving changes this node's share link.";
    }
}

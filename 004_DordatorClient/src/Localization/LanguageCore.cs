namespace Dordator.Client.I18n;

/// <summary>The core's built-in policy names, node kinds and the inventory's status texts.</summary>
internal static class LanguageCore
{
    internal const string Direct = "DIRECT";
    internal const string Reject = "REJECT";
    internal const string FinalFallback = "REJECT-DROP";
    internal const string Pass = "PASS";
    internal const string GlobalProxy = "GLOBAL";
    internal const string GlobalMatch = "COMPATIBLE";
    /// <summary>The core's terminal group, which lists every node and group.</summary>
    internal const string TerminalTarget = GlobalProxy;
    internal const string KindDirect = "direct";
    internal const string KindReject = "reject";
    /// <summary>The patch operation that adds a value only where none is set.</summary>
    internal const string ReplaceIfAbsent = "replace-if-absent";
    internal const string ProviderAvailable = "Available offline.";
    internal const string ProviderNotSelectable = "Its nodes cannot be selected.";
    internal const string ProviderNotOffline = "Its nodes are known only once it is downloaded.";
    internal const string ProviderInlineIncomplete = "Its inline nodes are incomplete.";
    internal const string GroupNotOffline = "Some members are known only once their providers are downloaded.";
    internal const string InventoryChanged = "The node inventory changed meanwhile.";
}

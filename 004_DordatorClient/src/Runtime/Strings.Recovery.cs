namespace Dordator.Client.Runtime;

internal static partial class Strings
{
    internal const string ConnectionRecoveryWaiting = "The connection is waiting to be restored.";
    internal const string CurrentDeviceReportMalformedMessage = "The service's device report is malformed.";
    internal const string KernelCrashed = "The proxy core stopped unexpectedly.";
    internal const string RewriteScriptCacheClearFailed = "The rewrite script cache could not be cleared.";
    internal const string RewriteScriptClearingMessage = "Clearing the rewrite script cache…";
    internal const string ScriptCacheClearedFormatPrefix = "Cleared ";
    internal const string ScriptCacheClearedFormatSuffix = " cached scripts.";
    internal const string SystemProxyControlUnavailable = "The system proxy cannot be controlled now.";
    internal const string SystemProxyRestoreFailed = "The system proxy could not be restored.";
}

namespace Dordator.Client.Runtime;

/// <summary>Source texts of the profile import and saving notices and the folder sync status.</summary>
internal static class StringKey
{
    internal const string BackendUnreachable = "The service could not be reached.";
    internal const string ConfigurationApplyUnknown = "It is not known whether the configuration was applied.";
    internal const string ConfigurationDefaultName = "Imported profile";
    internal const string ConfigurationImportReusedStored = "The profile was already saved; the saved copy is used.";
    internal const string ConfigurationImportSuccess = "The profile was imported.";
    internal const string ConfigurationImportTooLarge = "The profile to import is too large.";
    internal const string ConfigurationInvalid = "The configuration is not valid.";
    internal const string ConfigurationSaved = "The profile was saved.";
    internal const string ConfigurationTooLarge = "The configuration is too large.";
    internal const string ConfigurationUnavailable = "The service configuration is not available.";
    internal const string FolderSyncPending = "Folder sync has changes waiting.";
    internal const string FolderSyncReady = "Folder sync is ready.";
    internal const string FolderSyncSuppressed = "Folder sync is paused.";
}

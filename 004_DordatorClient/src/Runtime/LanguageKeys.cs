namespace Dordator.Client.Runtime;

/// <summary>Source texts of the portable import and quick start notices.</summary>
internal static class LanguageKeys
{
    internal const string ImportCancelled = "The import was cancelled because another change arrived.";
    internal const string NewProfileName = "New profile";
    internal const string PortableImportFailed = "The profiles could not be imported.";
    internal const string PortableRecoveryFailed = "The interrupted import could not be recovered.";
    internal const string QuickStartRequiresAccount = "Quick start needs a signed-in account.";
}

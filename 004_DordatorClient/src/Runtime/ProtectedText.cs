namespace Dordator.Client.Runtime;

/// <summary>
/// Messages and fixed values of the portable and rewrite actions. The member names say what each
/// one means, so each gives that meaning as a short plain text.
/// </summary>
internal static class ProtectedText
{
    internal static string Empty() => string.Empty;
    /// <summary>The format of a portable import ticket: a Guid's 32 digits.</summary>
    internal static string TicketFormat() => "N";
    /// <summary>The routing mode that rewriting requires.</summary>
    internal static string RewriteMode() => "rule";
    internal static string ArchiveExported() => "The archive was exported.";
    internal static string CertificateExported() => "The certificate was exported.";
    internal static string CertificateInstalled() => "The certificate was installed.";
    internal static string CertificateRemoved() => "The certificate was removed.";
    internal static string PortableImportStale() => "The import preview is out of date. Preview it again.";
    internal static string PortableImported() => "The profiles were imported.";
    internal static string ProfileChanged() => "The profile changed. Refresh and try again.";
    internal static string ProfileExported() => "The profile was exported.";
    internal static string ProfileNotFound() => "The profile was not found.";
    internal static string ProfilesNotLoaded() => "The profiles are not loaded yet.";
    internal static string RewriteCacheClearCancelled() => "Clearing the script cache was cancelled.";
    internal static string RewriteCacheClearFailed() => "The script cache could not be cleared.";
    internal static string RewriteCacheClearPending() => "The script cache will be cleared.";
    internal static string RewriteDisabled() => "Rewriting is off.";
    internal static string RewriteEnabled() => "Rewriting is on.";
    internal static string RewriteModeRequired() => "Rewriting needs rule mode.";
    internal static string RewriteSettingsMissing() => "No rewrite settings were given.";
    internal static string RewriteSettingsValid() => "The rewrite settings are valid.";
}

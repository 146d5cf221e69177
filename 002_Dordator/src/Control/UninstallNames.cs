using Dordator.Shared;

namespace Dordator.Control;

/// <summary>Value names of an installer's uninstall registration and where those registrations sit.</summary>
internal static class RegistrationValues
{
    internal const string InstallDirectory = "InstallLocation";
    internal const string ClientPath = "Inno Setup: App Path";
    internal const string UninstallPath = "UninstallString";
    internal const string PublisherKey = "Publisher";
    /// <summary>The text an installer records before it knows the chosen directory.</summary>
    internal const string DefaultInstallDirectoryText = "{app}";
    /// <summary>DWORD set to 1 when a personal edition was installed for the system profile.</summary>
    internal const string SystemProfile = "SystemProfile";
    /// <summary>
    /// The parent of every uninstall registration; an earlier product's name is appended (its
    /// UninstallString names what removes it).
    /// </summary>
    internal const string Location = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
}

/// <summary>Fixed names inside a Windows user profile.</summary>
internal static class WellKnownProfileNames
{
    internal const string AppData = "AppData";
    internal const string LocalApplicationData = "Local";
    internal const string NtUserDataFileName = "NTUSER.DAT";
    internal const string UsrClassDataFileName = @"Microsoft\Windows\UsrClass.dat";
    internal const string MachineDataFolder = "runtime";
    /// <summary>The per-user programs folder under the local application data.</summary>
    internal const string Programs = "Programs";
}

internal static class WellKnownIdentifiers
{
    /// <summary>The product's folder under ProgramData.</summary>
    internal const string Product = InstallationLayout.ProductDirectoryName;
    internal const string LegacyProduct = Dordator.Shared.Product.ServiceName;
    /// <summary>A backup profile's hive is loaded under this prefix and a fresh GUID.</summary>
    internal const string ProfileHiveLiveNamePrefix = "DordatorUninstall-";
    /// <summary>Windows loads a user's classes hive as the user's key name with this suffix.</summary>
    internal const string ProfileHiveClassesSuffix = "_Classes";
}

/// <summary>Token access rights, privilege attributes and error codes that AdjustTokenPrivileges uses.</summary>
internal static class SecurityConstants
{
    /// <summary>TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY.</summary>
    internal const uint TokenAdjustAndQueryPrivileges = 0x0020 | 0x0008;
    internal const uint PrivilegeEnabled = 0x00000002;
    internal const int NoError = 0;
    internal const int NotAllAssigned = 1300;
}

internal static class SecurityEntityNames
{
    internal const string BackupPrivilege = "SeBackupPrivilege";
    internal const string RestorePrivilege = "SeRestorePrivilege";
}

/// <summary>The uninstall registrations of earlier machine Service products, by name.</summary>
internal static class RuntimeProducts
{
    internal const string ManagementService = Dordator.Shared.Product.ServiceName;
    internal const string LegacyFixedService = "DordatorService";
}

/// <summary>The personal edition's uninstall manifest and the list of files it installed.</summary>
internal static class ProfileUninstallManifest
{
    /// <summary>The first 64-byte field of the ".script" manifest header.</summary>
    internal const string Magic = "Dordator personal uninstall manifest v1";
    /// <summary>The second 64-byte field of the header.</summary>
    internal const string InstallerPublisher = PublisherProof.Thumbprint;
    /// <summary>The JSON list of installed files, shipped beside the client.</summary>
    internal const string FileName = "uninstall-files.json";
    /// <summary>Each list entry's path, relative to the install directory, with forward slashes.</summary>
    internal const string ForwardPath = "path";
}

/// <summary>The publisher that the product's installer records.</summary>
internal static class PublisherProof
{
    internal const string Thumbprint = DesktopUi.AppName;
}

internal static class UnInstallSetting
{
    /// <summary>The extension of the uninstaller's log beside it.</summary>
    internal const string LogExtension = ".dat";
}

internal static class AuthenticodeSignedFile
{
    internal const string ClientExecutableFileName = ClientExecutable.FileName;
}

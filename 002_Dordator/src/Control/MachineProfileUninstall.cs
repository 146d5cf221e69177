/*
 * Uninstalls a machine-wide client from every user profile, working from the process's own install
 * directory. Run first checks for administrator rights and the machine uninstall registration, and
 * checks that the running executable is the client in the registered directory or under a recovery
 * host. It then walks the ProfileList registry entries and, for each real user profile, loads its
 * registry hives to remove shell integration, any per-user personal edition and local data.
 * Machine-level runtime data and common shortcuts are removed last; in legacy mode only the
 * entries of a validated older layout are removed. Individual failures go to standard error
 * through TryClean and end up in a bit-coded exit code rather than stopping the run.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Dordator.Shared;

namespace Dordator.Control;

/// <summary>
/// Holds no state; every call reads the registry and file system afresh, and the profile loop in
/// Run is the only caller shown for the private cleanup steps.
/// </summary>
internal static class MachineProfileUninstall
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    private const string Registration = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{EA5B9F4C-58C4-4726-9A21-515148B10D67}_is1";
    private const string LegacyRegistration = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A80C538F-DF2D-4A05-959D-FA0D2E4D3C61}_is1";
    private const string LocalFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
    private const string PersonalId = "{428DE927-0B7E-4C11-9301-8352371D3EF5}";
    private const string PersonalRegistration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{428DE927-0B7E-4C11-9301-8352371D3EF5}_is1";

    /// <summary>
    /// With Pack = 4 the 8-byte Id sits at offset 4, right after the 4-byte Count, giving the
    /// native TOKEN_PRIVILEGES layout with exactly one privilege entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        internal uint Count;
        internal long Id;
        internal uint Attributes;
    }

    /// <summary>
    /// Client is the validated legacy install directory and Service the full path of the service
    /// executable that ReadLegacyLayout derives beside the uninstall host.
    /// </summary>
    private sealed record LegacyLayout(string Client, string Service);

    [DllImport("kernel32")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool OpenProcessToken(
        nint process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(
        string? machine, string privilege, out long id);

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        SafeAccessTokenHandle token,
        bool disable,
        ref TokenPrivileges rights,
        uint previousSize,
        nint previous,
        nint size);

    /// <summary>
    /// Returns 2 when the caller may not uninstall from here, 4 when reading the machine
    /// registration throws, and otherwise 0 or 3 for full or partial success, with bit 8 added when
    /// a proxy removal could not be confirmed.
    /// </summary>
    internal static int Run(bool legacyEntriesOnly)
    {
        // Only operational failures listed in IsOperationalFailure become exit code 4; any other
        // exception type escapes Run.
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            using RegistryKey machine = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? entry = machine.OpenSubKey(Registration);
            // Trimmed so that comparisons with registry paths, which are stored without a trailing
            // separator, can match exactly.
            string directory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            // The three refusals share code 2: not elevated, no machine registration, or a process
            // path that is not the client executable in its own base directory.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                || entry == null
                || !string.Equals(
                    Environment.ProcessPath,
                    Path.Combine(directory, AuthenticodeSignedFile.ClientExecutableFileName),
                    StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            // Read unexpanded so that an environment-variable path fails the drive-letter check in
            // LocalDirectory instead of being silently resolved.
            object? value = entry.GetValue(
                RegistrationValues.InstallDirectory,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A missing value or the default placeholder text means the real location has to come
            // from the client path value instead.
            if (value == null || (value as string) == RegistrationValues.DefaultInstallDirectoryText)
                value = entry.GetValue(
                    RegistrationValues.ClientPath,
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames);

            // LocalDirectory returns null for UNC or network-drive paths and throws for malformed
            // ones, and a throw here ends in exit code 4.
            string? app = value is string installed && !string.IsNullOrWhiteSpace(installed)
                ? LocalDirectory(installed) : null;
            // Last resort when neither value names a directory: the running directory is accepted
            // only if both it and the folder of the recorded uninstaller equal the default machine
            // client root.
            if (app == null
                && (value == null || (value as string) == RegistrationValues.DefaultInstallDirectoryText)
                && entry.GetValue(
                    RegistrationValues.UninstallPath,
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) is string { } recorded
                && string.Equals(
                    Path.GetDirectoryName(Unquote(recorded)),
                    InstallationLayout.DefaultMachineClientRoot,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    directory,
                    InstallationLayout.DefaultMachineClientRoot,
                    StringComparison.OrdinalIgnoreCase))
            {
                // Here directory already equals the default root, so the check that follows
                // passes.
                app = directory;
            }
            // The process must run from the registered directory itself, or from the client child
            // folder of a registered recovery host; anything else refuses with 2.
            if (app == null
                || (!string.Equals(directory, app, StringComparison.OrdinalIgnoreCase)
                    && !IsRegisteredRecoveryHost(
                        directory,
                        entry.GetValue(
                            RegistrationValues.UninstallPath,
                            null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames) as string)))
            {
                return 2;
            }
            // ReadLegacyLayout throws when a legacy registration exists but fails validation,
            // which the outer catch turns into code 4.
            LegacyLayout? legacy = legacyEntriesOnly ? ReadLegacyLayout(machine) : null;
            // Legacy mode with no legacy registration has nothing to remove and reports success.
            if (legacyEntriesOnly && legacy == null) return 0;

            // Backup and restore privileges are what Windows requires to load and unload a
            // registry hive file; the results are not checked, so a failure is only reported.
            TryClean("Unload the profile hives", () =>
                EnableProcessPrivilege(SecurityEntityNames.BackupPrivilege));
            TryClean("Unload the classes hives", () =>
                EnableProcessPrivilege(SecurityEntityNames.RestorePrivilege));

            // Stays empty when the listing fails, so the loop below does nothing and success is
            // already false.
            string[] profileNames = Array.Empty<string>();
            bool success = TryClean("List the user profiles", () =>
            {
                using RegistryKey keys = machine.OpenSubKey(ProfileList)
                    ?? throw new IOException("The installer could not read the profile list.");
                profileNames = keys.GetSubKeyNames();
            });
            // Set through the callback given to CleanProfile and surfaced as bit 8 of the exit
            // code.
            bool proxyUnconfirmed = false;
            // Directories are stored upper-cased so that the same SID and folder are matched
            // regardless of case.
            var cleaned = new HashSet<(string Sid, string Directory)>();
            // False sorts before true, so live entries come before their .bak twins; a .bak entry
            // pointing at a folder its live entry already cleaned is skipped.
            foreach (string name in profileNames.OrderBy(n => n.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)))
            {
                bool backup = name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);
                // Strips the four characters of ".bak", so "S-1-5-21-…-1001.bak" yields the same
                // SID as its live entry.
                string sidName = backup ? name[..^4] : name;
                // Only local or domain account SIDs (S-1-5-21) and Azure AD SIDs (S-1-12-1) are
                // processed; built-in service profiles such as S-1-5-18 are skipped.
                if (!sidName.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
                    && !sidName.StartsWith("S-1-12-1-", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    using RegistryKey? keys = machine.OpenSubKey(ProfileList + "\\" + name);
                    if (keys?.GetValue("ProfileImagePath", null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw)
                        continue;
                    // ProfileImagePath is expanded without a profile, so a path still holding
                    // another variable fails validation and the profile counts as failed.
                    string? profileDirectory = LocalDirectory(ExpandProfilePath(raw));
                    if (profileDirectory == null || cleaned.Contains((sidName, profileDirectory.ToUpperInvariant())))
                        continue;
                    var sid = new SecurityIdentifier(sidName);
                    CleanProfile(sid, profileDirectory, app, backup, legacy,
                        () => proxyUnconfirmed = true);
                    // Recorded only after a successful clean, so when a live profile fails its
                    // .bak twin with the same folder is still attempted.
                    cleaned.Add((sidName, profileDirectory.ToUpperInvariant()));
                }
                catch (Exception e) when (IsOperationalFailure(e))
                {
                    // A failed profile is reported and the loop goes on to the remaining profiles.
                    ReportFailure("Clean profile", e);
                    success = false;
                }
            }

            // Legacy mode removes only the common shortcuts of the older layout and leaves the
            // machine runtime registrations alone.
            if (legacy != null)
            {
                success &= TryClean("Remove the pre-1.3.2 shortcuts", () =>
                    ProfileIntegrationCleanup.CleanLegacyCommonShortcuts(
                        legacy.Client, legacy.Service));
            }
            else
            {
                // CleanRuntime throws while a newer installation still registers the management
                // service, so that case is reported and counted as failure.
                success &= TryClean("Remove the pre-1.4 machine service registration", () =>
                    CleanRuntime(machine, RuntimeProducts.ManagementService,
                        WellKnownIdentifiers.Product));
                success &= TryClean("Remove the pre-1.2 machine service registration", () =>
                    CleanRuntime(machine,
                        RuntimeProducts.LegacyFixedService,
                        WellKnownIdentifiers.LegacyProduct));
                success &= TryClean("Remove the common Start Menu shortcuts", () =>
                    ProfileIntegrationCleanup.CleanCommonShortcuts(app));
            }
            // Example: one profile failing while another flagged an unconfirmed proxy gives 3 | 8
            // = 11; a clean run gives 0.
            return (success ? 0 : 3) | (proxyUnconfirmed ? 8 : 0);
        }
        catch (Exception e) when (IsOperationalFailure(e))
        {
            // Any listed exception raised outside TryClean or the per-profile catch lands here,
            // including validation throws from LocalDirectory and ReadLegacyLayout.
            ReportFailure("Read the machine registration", e);
            return 4;
        }
    }

    /// <summary>
    /// Accepts the uninstall command only if it names an uninstall host in the product folder under
    /// Program Files, or in a numbered subfolder of it, and the running directory is that host
    /// folder's client child.
    /// </summary>
    private static bool IsRegisteredRecoveryHost(string directory, string? command)
    {
        if (command == null) return false;
        string expandedCommand = Unquote(command);
        string? hostDirectory = Path.GetDirectoryName(expandedCommand);
        // The name must be twelve characters: "inst", any one character, three ASCII digits at
        // positions 5 to 7, then ".exe".
        string host = Path.GetFileName(expandedCommand);
        StringComparer equal = StringComparer.OrdinalIgnoreCase;
        string programFiles = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            InstallationLayout.ProductDirectoryName);
        if (hostDirectory == null
            || !equal.Equals(directory,
                Path.Combine(hostDirectory, InstallationLayout.ClientInstallChildDirectoryName))
            || host.Length != 12
            || !host.StartsWith("inst", StringComparison.OrdinalIgnoreCase)
            || !host.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !host[5..8].All(char.IsAsciiDigit))
            return false;
        // The round-trip through generation.ToString() rejects non-canonical numbers: "…\2"
        // passes, but "…\02" or "…\+2" do not, and zero or negative generations fail too.
        return equal.Equals(hostDirectory, programFiles)
            || (hostDirectory.StartsWith(programFiles + @"\", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(hostDirectory.AsSpan(programFiles.Length + 1), out int generation)
                && generation > 0
                && equal.Equals(hostDirectory,
                    programFiles + @"\" + generation.ToString()));
    }

    /// <summary>
    /// Returns null when no legacy registration exists, and otherwise returns a layout only when
    /// publisher, install directory, uninstall host and any service registration all agree.
    /// </summary>
    private static LegacyLayout? ReadLegacyLayout(RegistryKey machine)
    {
        using RegistryKey? entry = machine.OpenSubKey(LegacyRegistration);
        if (entry == null) return null;
        var equal = StringComparer.OrdinalIgnoreCase;
        if (!equal.Equals(
                entry.GetValue(RegistrationValues.PublisherKey) as string,
                PublisherProof.Thumbprint)
            || entry.GetValue(RegistrationValues.InstallDirectory, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw
            || LocalDirectory(raw) is not { } client
            || entry.GetValue(RegistrationValues.UninstallPath, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is not string uninstall)
            throw new IOException("The registered legacy Client is not a Fenvarex Client installation.");
        // The uninstall host must sit either in the client directory itself or in the fixed
        // service root, and its name follows the same twelve-character pattern as elsewhere.
        string host = Unquote(uninstall);
        string hostName = Path.GetFileName(host);
        string? hostDirectory = Path.GetDirectoryName(host);
        if (hostName.Length != 12
            || !hostName.StartsWith("inst", StringComparison.OrdinalIgnoreCase)
            || !hostName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !hostName[5..8].All(char.IsAsciiDigit)
            || hostDirectory == null
            || (!equal.Equals(hostDirectory, client)
                && !equal.Equals(hostDirectory,
                    InstallationLayout.FixedServiceRoot)))
            throw new IOException("The registered legacy uninstaller is not a Client uninstall host.");
        // The service executable is expected in the client child folder beside the host.
        string service = Path.Combine(hostDirectory,
            InstallationLayout.ClientInstallChildDirectoryName,
            InstallationLayout.ExpectedServiceFileName);
        using RegistryKey? runtime = machine.OpenSubKey(
            RegistrationValues.Location + RuntimeProducts.ManagementService);
        // A management service registration that exists must point its uninstaller at exactly that
        // service path; if it is absent, the derived path is used unchecked.
        if (runtime != null
            && (runtime.GetValue(RegistrationValues.UninstallPath, null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) as string is not { } runtimeHost
                || !equal.Equals(Unquote(runtimeHost), service)))
            throw new IOException("The legacy Client and Service registrations do not share one installation.");
        return new LegacyLayout(client, service);
    }

    /// <summary>
    /// Removes one pair of surrounding double quotes; a string of fewer than two characters, or one
    /// that is quoted on only one side, comes back unchanged.
    /// </summary>
    private static string Unquote(string value)
    {
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"'
            ? value[1..^1] : value;
    }

    /// <summary>
    /// Throws IOException when integration removal or data deletion fails, which the profile loop
    /// in Run reports as a failed profile.
    /// </summary>
    private static void CleanProfile(
        SecurityIdentifier sid, string directory, string app, bool backup, LegacyLayout? legacy,
        Action proxyUnconfirmed)
    {
        // A null pin means the profile folder no longer exists, so nothing is done; otherwise the
        // pin holds the folder for the whole cleanup.
        using var pin = UninstallDataFiles.PinExistingDirectory(directory, false);
        if (pin == null) return;
        string defaultLocal = Path.Combine(
            directory, WellKnownProfileNames.AppData, WellKnownProfileNames.LocalApplicationData);
        // A .bak entry gets a fresh prefix-plus-32-hex-digit name so its hive cannot collide with
        // one loaded under the live SID.
        string liveName = backup ? WellKnownIdentifiers.ProfileHiveLiveNamePrefix + Guid.NewGuid().ToString("N")
            : sid.Value;
        string local = defaultLocal;
        // Everything that needs the user hive runs inside this TryClean, so any listed exception,
        // including the one thrown below, only turns success false.
        bool success = TryClean("Remove the profile integration", () =>
        {
            using ProfileHive? user = ProfileHive.ForUser(
                liveName, Path.Combine(directory, WellKnownProfileNames.NtUserDataFileName));
            // A profile without a loadable user hive skips integration and personal-edition work,
            // but its default local data is still deleted below.
            if (user == null) return;
            using IDisposable? redirect = PinRedirectedLocal(user, sid, directory, defaultLocal, out local);

            string classesName = liveName + WellKnownIdentifiers.ProfileHiveClassesSuffix;
            string classesFile = WellKnownProfileNames.UsrClassDataFileName;
            ProfileHive? classes = null;
            // Classes are tried from the effective local folder first and, when redirected, from
            // the default one; a failed load leaves classes null and marks removal incomplete
            // while cleanup continues.
            bool removed = TryClean("Load the profile classes", () =>
                classes = ProfileHive.ForUser(classesName, Path.Combine(local, classesFile))
                    ?? (redirect == null ? null : ProfileHive.ForUser(
                        classesName, Path.Combine(defaultLocal, classesFile))));
            using (classes)
            {
                removed &= TryClean("Remove the shell integration", () =>
                    {
                        if (legacy == null)
                            ProfileIntegrationCleanup.Clean(
                                user, classes, local, app, directory, defaultLocal, proxyUnconfirmed);
                        else
                            ProfileIntegrationCleanup.CleanLegacyEntries(
                                user, classes, directory, legacy.Client, legacy.Service);
                    });
            }
            if (legacy == null)
            {
                removed &= TryClean("Remove the personal edition", () =>
                    RemovePersonalEdition(
                        user, local, defaultLocal, AppContext.BaseDirectory, directory));
                // Data in a redirected local folder is deleted here because the step after the
                // lambda only covers the default location.
                if (!local.Equals(defaultLocal, StringComparison.OrdinalIgnoreCase))
                    removed &= UninstallDataFiles.DeleteProfileData(local, null);
            }
            if (!removed) throw new IOException(
                "The profile integration could not be removed. No connection credential or enrollment token was deleted.");
        });
        // Runs after the integration step whatever its outcome, and only outside legacy mode.
        if (legacy == null)
            success &= UninstallDataFiles.DeleteProfileData(defaultLocal, null);
        if (!success)
            throw new IOException(
                "The profile data could not be read through its repair vault. Personal-edition shortcuts and enrollment files were left intact.");
    }

    /// <summary>
    /// Validates the personal registration, manifest host and manifest header before deleting
    /// anything, then removes listed files, emptied folders, uninstaller files, shortcuts, the
    /// install folder and finally the registry key.
    /// </summary>
    internal static void RemovePersonalEdition(
        ProfileHive user, string local, string fallback, string manifestDirectory, string profile)
    {
        using RegistryKey? key = user.Open(PersonalRegistration, true);
        // No personal registration in this hive means there is no personal edition to remove.
        if (key == null) return;
        var equal = StringComparer.OrdinalIgnoreCase;
        if (key.GetValue(RegistrationValues.InstallDirectory, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is not string registered
            || key.GetValue(RegistrationValues.UninstallPath, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is not string manifestUri
            || !equal.Equals(
                key.GetValue(RegistrationValues.PublisherKey) as string,
                PublisherProof.Thumbprint))
            throw new IOException("The personal edition registration is not a Fenvarex Client registration.");

        // Accepts whichever of the redirected or default local folders holds the personal edition
        // directory that the registration names; with neither matching, recorded stays null and
        // the check below throws.
        string? recorded = new[] { local, fallback }
            .Select(PersonalEditionDirectory)
            .FirstOrDefault(Owns);
        bool Owns(string x) => equal.Equals(x, Path.TrimEndingDirectorySeparator(registered));
        string manifestFile = Unquote(manifestUri);
        string manifestFileName = Path.GetFileName(manifestFile);
        // The uninstall host must sit directly in that directory, match the twelve-character name
        // pattern, and the key must have no subkeys, since DeleteLeaf removes only the key itself.
        if (recorded == null || !equal.Equals(Path.GetDirectoryName(manifestFile), recorded)
            || manifestFileName.Length != 12
            || !manifestFileName.StartsWith("inst", StringComparison.OrdinalIgnoreCase)
            || !manifestFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !manifestFileName[5..8].All(char.IsAsciiDigit)
            || key.SubKeyCount != 0)
            throw new IOException("The personal edition manifest or install directory is not owned by Fenvarex Client.");

        // The companion file shares the host's base name with a .script extension, for example
        // instX123.script beside instX123.exe.
        string manifest = Path.ChangeExtension(manifestFile, ".script");
        bool cleaned = true;
        // When the install directory is already gone, file deletion is skipped and only shortcuts
        // and the registry key are handled.
        using var pin = UninstallDataFiles.PinExistingDirectory(recorded, false);
        if (pin != null)
        {
            using (var file = UninstallDataFiles.PinExistingFile(manifest, false)
                ?? throw new IOException("The personal edition manifest changed while it was being validated."))
            using (var stream = new FileStream(file, FileAccess.Read))
            {
                // The first 64 bytes must hold the magic text and the next 64 the installer
                // publisher, both NUL-padded ASCII; a file shorter than 128 bytes makes
                // ReadExactly throw.
                Span<byte> header = stackalloc byte[128];
                stream.ReadExactly(header);
                if (Encoding.ASCII.GetString(header[..64]).TrimEnd('\0') != ProfileUninstallManifest.Magic
                    || !equal.Equals(
                        Encoding.ASCII.GetString(header[64..]).TrimEnd('\0'),
                        ProfileUninstallManifest.InstallerPublisher))
                    throw new IOException("The personal edition manifest does not prove Fenvarex Client ownership.");
            }
            if (key.GetValue(RegistrationValues.SystemProfile) is int flag
                && flag == 1)
                key.DeleteValue(RegistrationValues.SystemProfile, false);
            // The file list comes from the manifest shipped beside the running program, not from
            // the profile.
            using var document = JsonDocument.Parse(File.ReadAllBytes(
                Path.Combine(manifestDirectory, ProfileUninstallManifest.FileName)));
            var directories = new HashSet<string>(equal);
            foreach (var complete in document.RootElement.EnumerateArray())
            {
                string storedPath = complete.GetProperty(ProfileUninstallManifest.ForwardPath).GetString()!
                    .Replace('/', '\\');
                // Example: "bin/a.dll" becomes recorded\bin\a.dll, while "..\x" resolves outside
                // recorded and aborts the whole removal before anything else is deleted.
                string file = Path.GetFullPath(Path.Combine(recorded, storedPath));
                if (Path.IsPathFullyQualified(storedPath)
                    || !file.StartsWith(recorded + @"\", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The personal edition manifest contains an unsafe path.");
                cleaned &= UninstallDataFiles.DeleteFileIfMatches(file, _ => true);
                // Collects every folder between the file and the install directory, leaving out
                // the install directory itself.
                for (string? parent = Path.GetDirectoryName(file); parent != null && !equal.Equals(parent, recorded);
                    parent = Path.GetDirectoryName(parent))
                    directories.Add(parent);
            }
            // Longest paths first, so child folders are removed before their parents.
            foreach (string directory in directories.OrderByDescending(p => p.Length))
                cleaned &= UninstallDataFiles.RemoveEmptyDirectory(directory);
            // Uninstaller, log and script are deleted only after every listed file and folder
            // went; the script is removed last.
            if (cleaned)
            {
                cleaned &= UninstallDataFiles.DeleteFileIfMatches(manifestFile, _ => true);
                cleaned &= UninstallDataFiles.DeleteFileIfMatches(
                    Path.ChangeExtension(manifestFile, UnInstallSetting.LogExtension), _ => true);
                if (cleaned)
                    cleaned &= UninstallDataFiles.DeleteFileIfMatches(manifest, _ => true);
            }
        }
        ProfileIntegrationCleanup.CleanPersonalShortcuts(user, profile, recorded);
        // The pin shares no delete: it is let go before the emptied folder is removed.
        pin?.Dispose();
        if (!cleaned || !UninstallDataFiles.RemoveEmptyDirectory(recorded))
            throw new IOException("The recorded personal edition files could not be proven complete and removed.");
        // Only after the files are proven gone is the registration removed, so a partial failure
        // leaves it in place for a later retry.
        ProfileHive.DeleteLeaf(key);
    }

    /// <summary>
    /// The personal edition's folder under a profile's local application data: where
    /// InstallationLayout puts a per-user client.
    /// </summary>
    internal static string PersonalEditionDirectory(string local) =>
        Path.Combine(local, WellKnownProfileNames.Programs, InstallationLayout.ProductDirectoryName);

    /// <summary>
    /// Returns a pin the caller must dispose and sets local to the redirected Local AppData folder,
    /// or returns null with local left at the fallback when there is no redirect, it matches the
    /// default, or it does not exist.
    /// </summary>
    private static IDisposable? PinRedirectedLocal(
        ProfileHive? user, SecurityIdentifier sid, string profile, string fallback, out string local)
    {
        local = fallback;
        using RegistryKey? folders = user?.Open(LocalFolders, false);
        if (folders?.GetValue("Local AppData", null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw
            || string.IsNullOrWhiteSpace(raw))
            return null;
        // %USERPROFILE% is replaced with this profile's folder, not the running user's, so the
        // redirect resolves per profile.
        string? redirected = LocalDirectory(ExpandProfilePath(raw, profile));
        if (redirected == null || redirected.Equals(fallback, StringComparison.OrdinalIgnoreCase))
            return null;
        IDisposable? pin = UninstallDataFiles.PinExistingDirectory(redirected, false);
        if (pin == null) return null;
        try
        {
            // The separator is appended so that C:\Users\a does not count as containing
            // C:\Users\ab.
            bool inProfile = redirected.StartsWith(
                Path.TrimEndingDirectorySeparator(profile) + @"\", StringComparison.OrdinalIgnoreCase);
            // A redirect outside the profile folder is accepted only when the profile's own SID
            // owns it.
            if (!inProfile
                && !sid.Equals(new DirectoryInfo(redirected).GetAccessControl(
                    AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))))
                throw new UnauthorizedAccessException("The redirected local profile is not owned by this user.");
            local = redirected;
            return pin;
        }
        catch
        {
            // On rejection the pin is released here because the caller never receives it.
            pin.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Leaves runtime data alone while its service registration remains: the management service
    /// case throws, while a legacy service still registered is skipped quietly.
    /// </summary>
    private static void CleanRuntime(RegistryKey machine, string service, string product)
    {
        using RegistryKey? runtime = machine.OpenSubKey(RegistrationValues.Location + service);
        if (runtime != null)
        {
            if (service == RuntimeProducts.ManagementService)
                throw new IOException("A newer installation still owns the machine Service.");
            return;
        }
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), product);
        // The machine data folder is deleted as a tree, then the product folder only if nothing
        // else remains in it.
        if (!UninstallDataFiles.DeleteTree(
                Path.Combine(directory, WellKnownProfileNames.MachineDataFolder)) ||
            !UninstallDataFiles.RemoveEmptyDirectory(directory))
        {
            throw new IOException("The recorded machine service runtime data could not be removed.");
        }
    }

    private static string ExpandProfilePath(string value, string? profile = null)
    {
        // Derived from the Windows folder, so "C:\Windows" gives "C:\" and, after trimming, "C:".
        string systemDrive = Path.GetPathRoot(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows))!.TrimEnd('\\');
        value = value.Replace("%SystemDrive%", systemDrive, StringComparison.OrdinalIgnoreCase);
        if (profile != null)
            value = value.Replace("%USERPROFILE%", profile, StringComparison.OrdinalIgnoreCase);
        return value;
    }

    /// <summary>
    /// Returns null for UNC paths and network drives, throws for anything that is not a plain
    /// "X:\…" path without extra colons, forward slashes or "." / ".." segments, and otherwise
    /// returns the full path without a trailing separator.
    /// </summary>
    private static string? LocalDirectory(string value)
    {
        if (value.StartsWith(@"\\", StringComparison.Ordinal))
            return null;
        if (value.Length < 4 || !char.IsAsciiLetter(value[0]) || value[1..3] != ":\\"
            || value.AsSpan(3).Contains(':') || value.Contains('/')
            || value.Split('\\').Any(part => part == ".." || part == "."))
            throw new IOException("A profile directory points outside its local store.");
        var drive = new DriveInfo(value[..3]);
        return drive.DriveType == DriveType.Network ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }

    /// <summary>
    /// Exceptions outside this list, such as a null dereference, are not caught by TryClean or the
    /// catches in Run and propagate.
    /// </summary>
    internal static bool IsOperationalFailure(Exception e) => e is
        IOException or InvalidDataException or UnauthorizedAccessException or SecurityException
            or Win32Exception or ArgumentException or InvalidOperationException
            or CryptographicException or JsonException;

    /// <summary>
    /// Runs one cleanup step, turning a listed failure into a report and a false result so callers
    /// can combine outcomes with &amp;=.
    /// </summary>
    internal static bool TryClean(string operation, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception e) when (IsOperationalFailure(e))
        {
            ReportFailure(operation, e);
            return false;
        }
    }

    private static void ReportFailure(string operation, Exception error)
    {
        // The code comes from the innermost exception, while the printed type name is that of the
        // outer one; the message text is never written.
        Exception effective = error.GetBaseException();
        int code = effective is Win32Exception win32 ? win32.NativeErrorCode : effective.HResult;
        Console.Error.WriteLine(
            $"{operation}: {error.GetType().Name} ({code}).");
    }

    /// <summary>
    /// AdjustTokenPrivileges also succeeds when the privilege is missing from the token, so the
    /// last error is checked afterwards and not-all-assigned is tolerated instead of thrown.
    /// </summary>
    private static void EnableProcessPrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(),
            SecurityConstants.TokenAdjustAndQueryPrivileges, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            if (!LookupPrivilegeValueW(null, name, out long id))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var rights = new TokenPrivileges {
                Count = 1, Id = id, Attributes = SecurityConstants.PrivilegeEnabled };
            // Passing zero for the previous-state buffer and size means the earlier privilege
            // state is not returned.
            if (!AdjustTokenPrivileges(token, false, ref rights, 0, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            int code = Marshal.GetLastWin32Error();
            if (code != SecurityConstants.NoError
                && code != SecurityConstants.NotAllAssigned)
                throw new Win32Exception(code);
        }
    }
}

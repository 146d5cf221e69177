/*
 * Keeps a per-user Windows Run registry value that launches the client at logon. SetEnabled writes
 * or removes that value. MigrateExisting rewrites an existing value only when it belongs to this
 * installation or an earlier one. Both writers take the command from StartupCommand, which prefers
 * the bridge command from ProtectedEntry and otherwise wraps the resolved executable path. When
 * CurrentExecutable finds no usable client executable, SetEnabled throws instead of writing and
 * MigrateExisting does nothing.
 */
using Microsoft.Win32;

namespace Dordator.Client.Runtime;

public static class AutoStart
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run", EntryName = "Dordator.Wpf.Dev";

    public static void SetEnabled(bool enabled)
    {
        if (!enabled)
        {
            // The key is opened writable. A missing key gives null and is skipped, and passing
            // false to DeleteValue means an absent value does not throw.
            using var run = Registry.CurrentUser.OpenSubKey(RunPath, true);
            run?.DeleteValue(EntryName, false);
            return;
        }

        // The executable is resolved before the key is created, so a missing executable throws
        // without touching the registry.
        var executable = CurrentExecutable();
        if (executable is null) throw new InvalidOperationException(baa.dli.aab());
        using var writable = Registry.CurrentUser.CreateSubKey(RunPath, true) ?? throw new InvalidOperationException(baa.dli.aaC());
        writable.SetValue(EntryName, StartupCommand(executable), RegistryValueKind.String);
    }

    private static string? CurrentExecutable()
    {
        var process = Environment.ProcessPath;
        // Returns the client executable in the running process's directory, but only when IsKnown
        // accepts the process path and that file exists. In every other case it returns null.
        return process is not null && Dordator.Shared.ClientExecutable.IsKnown(process) && File.Exists(Dordator.Shared.ClientExecutable.InDirectory(Path.GetDirectoryName(process)))
            ? Dordator.Shared.ClientExecutable.InDirectory(Path.GetDirectoryName(process))
            : null;
    }

    /// <summary>
    /// Returns the bridge command only for a known executable in the registered client root
    /// (compared ignoring case) whose folder does not use standalone TUN. In every other case it
    /// returns null.
    /// </summary>
    internal static string? ProtectedEntry(string executable) =>
        Dordator.Shared.ClientExecutable.IsKnown(executable)
            && Path.GetDirectoryName(executable) is { } folder
            && !Dordator.Shared.InstallationLayout.UsesStandaloneTun(folder)
            && string.Equals(folder, Dordator.Shared.InstallationLayout.ReadRegisteredClientRoot(), StringComparison.OrdinalIgnoreCase)
                ? LegacyBridgeCommand
                : null;

    private static string LegacyBridgeCommand => baa.dli.aac() + Path.Combine(Dordator.Shared.InstallationLayout.FixedServiceRoot, baa.dli.aaD(), baa.dli.aad()) + baa.dli.aaE();

    /// <summary>
    /// Applies only to standalone TUN folders. It matches a machine client's command against
    /// wrapped paths under the user root, the legacy bridge command, or wrapped paths under the
    /// registered root when that root is fully qualified.
    /// </summary>
    private static bool IsPriorInstallationStartup(string command, string executable)
    {
        var folder = Path.GetDirectoryName(executable);
        if (folder is null || !Dordator.Shared.InstallationLayout.UsesStandaloneTun(folder)) return false;
        if (Dordator.Shared.InstallationLayout.IsMachineClient(folder)
            && Dordator.Shared.ClientExecutable.CompatiblePaths(Dordator.Shared.ClientExecutable.InDirectory(Dordator.Shared.InstallationLayout.UserClientRoot))
                .Any(path => string.Equals(command, baa.dli.aac() + path + baa.dli.aac(), StringComparison.OrdinalIgnoreCase)))
            return true;
        if (command.Equals(LegacyBridgeCommand, StringComparison.OrdinalIgnoreCase)) return true;
        var registered = Dordator.Shared.InstallationLayout.ReadRegisteredClientRoot();
        return registered is not null && Path.IsPathFullyQualified(registered)
            && Dordator.Shared.ClientExecutable.CompatiblePaths(Dordator.Shared.ClientExecutable.InDirectory(registered))
                .Any(path => command.Equals(baa.dli.aac() + path + baa.dli.aac(), StringComparison.OrdinalIgnoreCase));
    }

    private static string StartupCommand(string executable) => ProtectedEntry(executable) ?? baa.dli.aac() + executable + baa.dli.aac();

    /// <summary>
    /// Compares the trimmed command with each compatible wrapped path and with the protected entry.
    /// A null ProtectedEntry never equals a non-null command.
    /// </summary>
    internal static bool OwnsCommand(string? command, string executable) => command is not null
        && (Dordator.Shared.ClientExecutable.CompatiblePaths(executable).Any(path => string.Equals(command.Trim(), baa.dli.aac() + path + baa.dli.aac(), StringComparison.OrdinalIgnoreCase))
            || string.Equals(command.Trim(), ProtectedEntry(executable), StringComparison.OrdinalIgnoreCase));

    internal static void MigrateExisting()
    {
        var executable = CurrentExecutable();
        if (executable is null) return;
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunPath, true);
            // DoNotExpandEnvironmentNames keeps the stored text as written, so the comparison sees
            // exactly what was saved. A missing value or a non-string value ends migration.
            if (run?.GetValue(EntryName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command) return;
            // Values that neither belong to this executable nor come from a prior installation are
            // left unchanged.
            if (!OwnsCommand(command, executable) && !IsPriorInstallationStartup(command.Trim(), executable)) return;
            var expected = StartupCommand(executable);
            // The value is written only when it differs ignoring case, which avoids needless
            // registry writes.
            if (!string.Equals(command, expected, StringComparison.OrdinalIgnoreCase)) run.SetValue(EntryName, expected, RegistryValueKind.String);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or System.Security.SecurityException or System.ComponentModel.Win32Exception) { }
    }
}

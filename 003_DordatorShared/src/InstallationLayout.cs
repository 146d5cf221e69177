using System.Security.Principal;
using Microsoft.Win32;

namespace Dordator.Shared;

/// <summary>Where the client, the service and the core live on a Windows machine.</summary>
public static class InstallationLayout
{
    /// <summary>The product folder under Program Files and under the user's local application data.</summary>
    public const string ProductDirectoryName = "Dordator";
    /// <summary>The machine-wide client sits in this child of the product folder.</summary>
    public const string ClientInstallChildDirectoryName = "Client";
    /// <summary>The service executable, beside the client it serves.</summary>
    public const string ServiceExecutable = "Dordator.Service.exe";
    public const string ExpectedServiceFileName = ServiceExecutable;
    /// <summary>The machine installer records the client folder here (HKLM).</summary>
    public const string RegistrationKey = @"SOFTWARE\Dordator";
    public const string ClientRootValue = "ClientRoot";

    /// <summary>The protected product folder: Program Files\Dordator.</summary>
    public static string FixedServiceRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductDirectoryName);

    public static string DefaultMachineClientRoot => Path.Combine(FixedServiceRoot, ClientInstallChildDirectoryName);

    /// <summary>
    /// The machine-wide client folder. A registered folder elsewhere is an earlier layout's client,
    /// which the protected service serves.
    /// </summary>
    public static string MachineClientRoot => DefaultMachineClientRoot;

    /// <summary>The per-user client folder: %LOCALAPPDATA%\Programs\Dordator.</summary>
    public static string UserClientRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ProductDirectoryName);

    /// <summary>The per-user data folder: %LOCALAPPDATA%\Dordator.</summary>
    public static string LegacyUserDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductDirectoryName);

    /// <summary>The core bundled beside the running program.</summary>
    public static string NativeDirectory => Path.Combine(AppContext.BaseDirectory, MihomoDistribution.NativeDirectory);

    /// <summary>Core generations that a standalone service installs for its user.</summary>
    public static string DesktopManagedNativeDirectory => Path.Combine(LegacyUserDataDirectory, MihomoDistribution.NativeDirectory);

    /// <summary>Digest of the bundled default core, shipped beside it as its .sha256 evidence.</summary>
    public static string DefaultSha256 => File.ReadAllText(Path.Combine(NativeDirectory, MihomoParts.Executable + ".sha256")).Trim();

    /// <summary>The roots whose core generations the desktop may launch, the user's own first.</summary>
    public static IEnumerable<string> DesktopCoreDirectories() =>
        [DesktopManagedNativeDirectory, Path.Combine(MachineClientRoot, MihomoDistribution.NativeDirectory)];

    /// <summary>True when this service runs from a standalone (per-user) installation, as the TUN service.</summary>
    public static bool IsTunService => UsesStandaloneTun(AppContext.BaseDirectory);

    public static bool IsMachineClient(string directory) => SameDirectory(directory, MachineClientRoot);

    /// <summary>
    /// The machine-wide client and any client folder but the registered one are standalone
    /// installations, which bring their own TUN service.
    /// </summary>
    public static bool UsesStandaloneTun(string directory) =>
        IsMachineClient(directory) || !SameDirectory(directory, ReadRegisteredClientRoot());

    /// <summary>The protected service of a client lives in the client's own folder.</summary>
    public static string ServiceDirectoryForClient(string clientDirectory) => Path.GetFullPath(clientDirectory);

    public static string? ReadRegisteredClientRoot()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistrationKey);
        return key?.GetValue(ClientRootValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string { Length: > 0 } root
            && Path.IsPathFullyQualified(root) ? Path.TrimEndingDirectorySeparator(root) : null;
    }

    private static bool SameDirectory(string? left, string? right) =>
        left is not null && right is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The files of one core distribution.</summary>
public static class MihomoParts
{
    public const string Executable = "mihomo.exe";
}

/// <summary>Names of the desktop tray channel.</summary>
public static class DesktopUi
{
    public const string AppName = "Dordator";
    /// <summary>The tray channel and its mutex live in the session's local namespace.</summary>
    public const string Prefix = "Local";
    public const string Tray = "";
}

/// <summary>The service's named pipes.</summary>
public static class NamedPipeServiceProtocol
{
    public const string TunPipePath = Product.TunPipeName;
    public const string FChannelPipePath = Product.PipeName;
}

/// <summary>The verbs the service executable accepts besides running as a service.</summary>
public static class ServiceCommandLine
{
    public const string Repair = "--repair";
    public const string RepairOfficialCore = "--repair-official-core";
}

/// <summary>The folder in which each core session gets its own GUID-named directory.</summary>
public static class TrustedRuntimeDirectory
{
    /// <summary>%ProgramData%\Dordator\runtime for the service, %LOCALAPPDATA%\Dordator\runtime for a user.</summary>
    public static string Root
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), InstallationLayout.ProductDirectoryName, "runtime")
                : Path.Combine(InstallationLayout.LegacyUserDataDirectory, "runtime");
        }
    }

    /// <summary>Creates the root when missing and refuses one that a link redirects.</summary>
    public static string VerifyForStart()
    {
        var root = Root;
        Directory.CreateDirectory(root);
        for (var item = new DirectoryInfo(root); item is not null; item = item.Parent)
            if (item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("The runtime directory is not trusted.");
        return root;
    }

    /// <summary>Deletes one session folder; a folder that cannot be removed is reported as invalid data.</summary>
    public static Task CleanupOwnedSessionAsync(string sessionDirectory)
    {
        try { if (Directory.Exists(sessionDirectory)) Directory.Delete(sessionDirectory, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new InvalidDataException("The core session directory could not be removed.", ex); }
        return Task.CompletedTask;
    }

    /// <summary>Deletes the GUID-named session folders under <paramref name="root"/>.</summary>
    public static void CleanupGuidSessions(string root, bool ignoreFailures)
    {
        if (!Directory.Exists(root)) return;
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) continue;
            try { Directory.Delete(directory, true); }
            catch (Exception ex) when (ignoreFailures && ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Removes sessions that a previous service run left behind.</summary>
    public static void CleanupOrphanSessions() => CleanupGuidSessions(Root, true);
}

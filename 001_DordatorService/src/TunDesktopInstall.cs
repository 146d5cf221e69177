namespace Dordator.Service;

/// <summary>
/// The TunCore installer that a standalone installation ships in a folder of its own. The
/// assembly of the same name beside the client carries the installer's SHA-256 digest as a
/// manifest resource.
/// </summary>
internal static class TunDesktopInstall
{
    /// <summary>The assembly name of the carrier.</summary>
    internal const string FileName = "Dordator.TunCore";
    internal const string Executable = FileName + ".exe";
    /// <summary>The folder, beside the client, that holds the installer.</summary>
    internal const string Directory = "TunCore";
    /// <summary>The resource holding the installer's digest as 64 hex characters.</summary>
    internal const string ResourceName = FileName + ".sha256";
    internal const string InstallerArgument = "--install";
}

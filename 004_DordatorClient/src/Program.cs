using System.Security.Principal;
using Dordator.Client.Runtime;
using Dordator.Control;
using Dordator.Shared;
using StringTables;

namespace Dordator.Client;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Both dash and slash spellings are accepted, but the switch must be the only argument;
        // any extra argument exits with 2.
        if (args.Length != 0 && (args[0] == "--migrate-autostart" || args[0] == "/migrate-autostart"))
        {
            if (args.Length != 1) return 2;
            using var identity = WindowsIdentity.GetCurrent();
            var user = identity.User;
            // Migration runs only for the ordinary current user; otherwise the process exits with
            // 2 without changing autostart.
            if (user is null || !OrdinaryUserStartup.IsOrdinarySameUser(identity.AccessToken, user))
                return 2;
            AutoStart.MigrateExisting();
            return 0;
        }

        var recovered = TryRecoverProxy(args, () =>
            new SystemProxyManager(InstallationLayout.LegacyUserDataDirectory).RestoreAtLogon());
        if (recovered.HasValue) return recovered.Value;

        var cleaned = TryUninstallCleanup(args, argument =>
            CurrentUserUninstallCleanup.RunAsync(argument).GetAwaiter().GetResult());
        if (cleaned.HasValue) return cleaned.Value;

        var shortcut = TryPrivateStartMenu(args, PrivateStartMenu.Run);
        if (shortcut.HasValue) return shortcut.Value;

        var profiles = TryMachineProfileUninstall(args, MachineProfileUninstall.Run);
        if (profiles.HasValue) return profiles.Value;

        var bridged = ProfileIntegrationCleanup.TryOpenInstalledClient(args, uri =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose());
        if (bridged.HasValue) return bridged.Value;

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>
    /// Returns null when this is not a proxy-restore launch, so normal start-up continues. Returns
    /// 2 for extra arguments, 1 if the restore throws, and 0 on success.
    /// </summary>
    internal static int? TryRecoverProxy(string[] args, Action restore)
    {
        if (args.Length == 0 || args[0] != "--restore-proxy") return null;
        if (args.Length != 1) return 2;
        try
        {
            restore();
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    /// <summary>
    /// Returns null unless the cleanup's own check takes the arguments as an uninstall cleanup
    /// request (one of its arguments, alone; with extra arguments start-up continues). Otherwise
    /// returns the cleanup's exit code, its Failure bits.
    /// </summary>
    internal static int? TryUninstallCleanup(string[] args, Func<string, int> run) =>
        CurrentUserUninstallCleanup.IsRequested(args) ? run(args[0]) : null;

    /// <summary>
    /// Returns null when this is not a Start Menu shortcut launch. The install switch is the one
    /// PrivateStartMenu compares against; any other argument it is given means removal. Returns 2
    /// for extra arguments, else the shortcut step's own code.
    /// </summary>
    internal static int? TryPrivateStartMenu(string[] args, Func<string, int> run)
    {
        if (args.Length == 0 || (args[0] != StringTable.GetString330() && args[0] != "--remove-private-start-menu"))
            return null;
        if (args.Length != 1) return 2;
        return run(args[0]);
    }

    /// <summary>
    /// Returns null when this is not a machine uninstall launch. The legacy form removes only the
    /// entries of the legacy installation. Returns 2 for extra arguments, else the cleanup's own
    /// code.
    /// </summary>
    internal static int? TryMachineProfileUninstall(string[] args, Func<bool, int> run)
    {
        if (args.Length == 0 || (args[0] != "--uninstall-machine-profiles" && args[0] != "--uninstall-machine-profiles-legacy"))
            return null;
        if (args.Length != 1) return 2;
        return run(args[0] == "--uninstall-machine-profiles-legacy");
    }
}

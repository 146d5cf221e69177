using System.Security.Principal;
using Dordator.Client.Runtime;
using Dordator.Shared;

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
}

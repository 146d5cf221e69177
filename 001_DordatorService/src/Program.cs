using System.Globalization;
using System.ServiceProcess;
using Dordator.Shared;

namespace Dordator.Service;

/// <summary>
/// Without arguments the executable runs as the Windows service. <c>--repair</c> restarts the
/// installed service, and <c>--repair-official-core VERSION [PORT]</c> installs that Official Core
/// release beside it. The exit code is 0 on success, 1 on failure and 2 for arguments it does not
/// know.
/// </summary>
internal static class Program
{
    private static string ServiceName => InstallationLayout.IsTunService ? Product.TunServiceName : Product.ServiceName;

    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            ServiceBase.Run(new WindowsService());
            return 0;
        }
        try
        {
            switch (args)
            {
                case [ServiceCommandLine.Repair]:
                    RepairService();
                    return 0;
                case [ServiceCommandLine.RepairOfficialCore, var version, .. var rest] when rest.Length <= 1:
                    int? port = rest is [var text] ? int.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture) : null;
                    MihomoMaintenance.InstallAsync(version, port).GetAwaiter().GetResult();
                    return 0;
                default:
                    return 2;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Restarts the installed service from this trusted executable. A fresh start drops the
    /// sessions a failed run left behind and opens the pipe anew.
    /// </summary>
    private static void RepairService()
    {
        using var location = TrustedInstallationPath.ValidateCurrent(false, InstallationLayout.IsTunService, null);
        using var service = new ServiceController(ServiceName);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    private sealed class WindowsService : ServiceBase
    {
        private ServiceHost? host;
        private Task? running;

        public WindowsService() => ServiceName = Program.ServiceName;

        protected override void OnStart(string[] args)
        {
            host = new ServiceHost();
            running = host.RunAsync();
            // A host that fails on its own, e.g. when another instance owns the pipe, stops the
            // service.
            running.ContinueWith(_ => Stop(), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        protected override void OnStop()
        {
            host?.Stop();
            try { running?.GetAwaiter().GetResult(); }
            catch (Exception) { ExitCode = 1; }
            finally { host?.Dispose(); host = null; }
        }
    }
}

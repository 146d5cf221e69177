using System.Diagnostics;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client.Runtime;

/// <summary>
/// Restarts the program with a settings draft: the draft goes to the controller as one settings
/// change, which restarts the core with it, and the program then starts again with a new window.
/// </summary>
public sealed class WindowsMainProcess(ServiceSettings service)
{
    /// <summary>The service status while it starts.</summary>
    public const ConnectionPhase Starting = ConnectionPhase.Connecting;

    /// <summary>
    /// Applies the draft, then shuts the program down (the callers close its window) and starts it
    /// again as it exits: App.OnExit has by then closed its automation pipe, the one-instance check.
    /// A refused draft leaves the program running, its error shown; the result is then false.
    /// </summary>
    public async Task<bool> Restart()
    {
        bool applied = await service.ApplyAsync();
        if (!applied) return false;
        var application = System.Windows.Application.Current;
        application.Exit += (_, _) => Process.Start(Environment.ProcessPath!)?.Dispose();
        application.Shutdown();
        return applied;
    }
}

using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client.Runtime;

/// <summary>
/// Restarts the service with a settings draft: the draft goes to the controller as one settings
/// change, which restarts the core with it.
/// </summary>
public sealed class WindowsMainProcess(ServiceSettings service)
{
    /// <summary>The service status while it starts.</summary>
    public const ConnectionPhase Starting = ConnectionPhase.Connecting;

    public Task<bool> Restart() => service.ApplyAsync();
}

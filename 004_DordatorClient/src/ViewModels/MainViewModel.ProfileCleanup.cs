using System.Globalization;

namespace Dordator.Client.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// The command that points a Windows terminal at the connected mixed port; null while no proxy
    /// port is live.
    /// </summary>
    public string? TerminalCommand => State.ConnectedProxyPort is int port
        ? string.Format(CultureInfo.InvariantCulture,
            "set http_proxy=http://127.0.0.1:{0} & set https_proxy=http://127.0.0.1:{0}", port)
        : null;

    /// <summary>
    /// Drops the stored feedback of an earlier node update of the selected profile, so the nodes
    /// page shows the live status; with restart, the selected profile is updated again.
    /// </summary>
    public void CleanupProfile(bool restart)
    {
        nodeUpdateFeedback = null;
        RefreshBindings();
        if (restart) _ = UpdateSelectedProfileAsync();
    }
}

namespace Dordator.Client.UI;

internal sealed partial class NodeChainWindow
{
    // The exit list's sentinel items: a hand-edited exit, and the default exit (saved as none).
    private static readonly object ExitReplaced = new(), DefaultExit = new();
}

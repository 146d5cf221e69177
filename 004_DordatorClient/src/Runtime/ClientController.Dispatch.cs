using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>Reloads the controller's state, as the Refresh action does.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync(new ClientRequest(ClientAction.Refresh), cancellationToken);
}

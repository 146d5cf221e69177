using System.Text.Json;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// Where WithMrsPreparationAsync announces that a preparation started: a waiter that sets
    /// Announce learns it and may reuse the announced profile. No file sets one yet, so a
    /// preparation announces nothing.
    /// </summary>
    private sealed class MrsPreparationLease
    {
        internal TaskCompletionSource<string>? Announce { get; set; }
    }

    private readonly MrsPreparationLease mrsPreparationLease = new();
    private const string ReuseAnnouncedProfile = nameof(ReuseAnnouncedProfile);

    private static bool TryPublishCommitted(TaskCompletionSource<string> announce, string value) =>
        announce.TrySetResult(value);

    /// <summary>
    /// The connected half of a node pick (SelectNodeAsync): each step of the route, the destination
    /// group first and Global last, is chosen on the running core through the service the way
    /// CopyGroupServersAsync applies a saved choice, and the node list is read back.
    /// </summary>
    private async Task SelectRouteOnCoreAsync(GlobalNodePicker.Route route, Action<CancellationToken> check, CancellationToken ct)
    {
        foreach (var step in route.Steps())
        {
            check(ct);
            if (step.Group.Selected == step.Member) continue;
            var reply = await service.SendAsync(new(
                ServiceAction.CoreProxyGroups,
                null,
                AppRouteCore.ApiPrefix + Uri.EscapeDataString(step.Group.Name),
                JsonSerializer.Serialize(new { name = step.Member })), ct);
            if (!reply.Success) throw new InvalidOperationException(reply.Error ?? reply.State);
        }
        check(ct);
        await RefreshNodesAsync(ct);
    }
}

using System.Text.Json;

namespace Dordator.Client.Backend;

// The account and operator reads of the account refresh (ClientController.AccountRuntime), as
// groups on the panel client: Accounts for the account's traffic, Operator for the operator's facts.
internal sealed partial class ManagedClient
{
    /// <summary>The subscription this client read last (SubscriptionAsync); the account refresh publishes it as the managed access.</summary>
    internal PanelSubscription? LastSubscription { get; private set; }

    internal AccountApi Accounts => new(this);

    internal OperatorApi Operator => new(this);

    internal readonly struct AccountApi(ManagedClient client)
    {
        /// <summary>
        /// When the account's remaining traffic runs out (its subscription's expiry; never when it
        /// has none), and whether the panel answered.
        /// </summary>
        internal async Task<(DateTimeOffset? Value, bool Read)> RemainingTrafficAsync(PanelSession current, CancellationToken ct)
        {
            var data = Data(await client.SendAsync(HttpMethod.Get, "/user/getSubscribe", current, null, null, ct).ConfigureAwait(false));
            return (Time(data, "expired_at") ?? DateTimeOffset.MaxValue, true);
        }

        /// <summary>Asks the panel to start the account's traffic record again.</summary>
        internal async Task ResetTrafficRecordAsync(PanelSession current, CancellationToken ct) =>
            _ = await client.SendAsync(HttpMethod.Post, "/user/resetTrafficRecord", current, null, null, ct).ConfigureAwait(false);
    }

    internal readonly struct OperatorApi(ManagedClient client)
    {
        /// <summary>The operator's facts from the signed-in client configuration.</summary>
        internal async Task<OperatorConfiguration> Configuration(PanelSession current, CancellationToken ct) =>
            OperatorConfiguration.Read(await client.WithdrawalConfigurationAsync(current, ct).ConfigureAwait(false));

        /// <summary>Tells the panel that the node-selection policy of the subscription was applied.</summary>
        internal async Task AcknowledgeNodeSelectionReset(PanelSession current, PanelSubscription subscription, CancellationToken ct) =>
            _ = await client.SendAsync(HttpMethod.Post, "/user/acknowledgeNodeSelectionReset", current, null,
                new Dictionary<string, object?> { ["action"] = subscription.NodePolicyAction, ["expected_account_index"] = subscription.ExpectedAccountIndex }, ct).ConfigureAwait(false);
    }
}

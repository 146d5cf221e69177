using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>The connection generation the running latency batch was started under.</summary>
    private long cancellationLatencyGeneration;

    /// <summary>
    /// The read-only requests after which the account section is read again
    /// (LoadAccountSectionAsync); any other request leaves it.
    /// </summary>
    private static readonly HashSet<string> readOnlyAction = new(StringComparer.Ordinal)
    {
        ClientAction.LoadAccountSection.ToString(),
        ClientAction.LoadNodeInventory.ToString(),
        ClientAction.TestQuickPanel.ToString(),
        ClientAction.RefreshNodeProviders.ToString()
    };

    /// <summary>
    /// Ends a managed-configuration refresh (ClientController.AccountSection.cs): loading is cleared and the
    /// error, if any, is shown, but only while the same account is still signed in, so a late
    /// refresh never writes over another account's snapshot.
    /// </summary>
    private Task CompleteManagedConfigurationAsync(string identity, string? error, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!disposing && string.Equals(Snapshot.AutomationAccountIdentity, identity, StringComparison.Ordinal))
            Publish(Snapshot with { ManagedConfigurationLoading = false, ManagedConfigurationWarning = error });
        return Task.CompletedTask;
    }
}

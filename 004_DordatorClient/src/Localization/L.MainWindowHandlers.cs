/*
 * Adds to the partial class L the English source texts that the main window's handlers show for
 * proxy, profile, node and order actions. They sit directly on L, not in a nested class, so they
 * share one set of names with the texts in L.Messages.cs and L.Runtime.cs, and each name must stay
 * unique across those files.
 */
namespace Dordator.Client.Localization;

public static partial class L
{
    // Source texts of the main window's home, profile, node and order handlers (MainWindow.WindowAndPageHandlers.cs).
    internal const string AutomationRuleMode = "Rule mode";
    internal const string ManualProxyCommandCopied = "The proxy command for the terminal was copied.";
    /// <summary>
    /// Ends with a colon and a space, so the failure detail can be appended directly after it.
    /// </summary>
    internal const string ManualProxyCommandCopyFailed = "The proxy command could not be copied: ";
    internal const string ProcessStatusRetried = "System proxy retried";
    internal const string TerminalProxyRecovered = "The system proxy was restored.";
    internal const string ProxyRecoveryRetried = "The system proxy was set again.";
    internal const string SelectProfile = "Select a profile first.";
    internal const string ProfileChangedBeforeEdit = "The profile changed meanwhile; check it and try again.";
    internal const string ManagedProfileNotEditable = "A managed profile cannot be edited.";
    internal const string ProfileEditNeedsContent = "This profile has no content to edit.";
    internal const string ProfileEditorUnavailable = "The profile editor is not available for this profile.";
    internal const string SubscriptionUpdated = "The subscription was updated.";
    internal const string SelectNode = "Select a node first.";
    internal const string CreateOrderConfirm = "Create an order for {0}?";
    /// <summary>
    /// Has two format items: formatted with 2 and 5, it reads "Page 2 of 5".
    /// </summary>
    internal const string PageCounter = "Page {0} of {1}";
    /// <summary>
    /// The {0} item takes the count, so 3 gives "3 orders".
    /// </summary>
    internal const string OrderCount = "{0} orders";
    internal const string NoOpenOrders = "No open orders.";
    internal const string NoOrders = "No orders.";
}

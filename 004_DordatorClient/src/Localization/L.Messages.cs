/*
 * Adds to the partial class L most of the English source texts for the views. It also holds the
 * tray and DNS texts in part of the nested Key class, and defines SourceText, whose T extension
 * lets a text be written as L.Ready.T(). L.T and L.F receive the text itself as the key, so
 * editing an English text also changes the key they are given, and two constants with equal text
 * become one key. Texts containing {0} or {1} are composite format strings meant to be filled with
 * arguments, while the rest are complete as they stand.
 */
namespace Dordator.Client.Localization;

public static partial class L
{
    // Source texts of the views (L.T and L.F take them as keys).
    internal const string ACurrentClientDesktopShortcutWasCreatedForThisSubscripti = "A desktop shortcut for the current client was created for this subscription.";
    /// <summary>
    /// Meant as a prefix: appending a port number such as 7890 gives the local host and port text
    /// shown for an address.
    /// </summary>
    internal const string AddressPrefix = "127.0.0.1:";
    internal const string Auto = "Auto";
    internal const string Automatic = "Automatic";
    /// <summary>
    /// The {0} item takes the port number, which is placed after the colon and followed by the
    /// automatic marker, so 9090 makes the text end ":9090 (automatic)".
    /// </summary>
    internal const string AutomaticControllerAddress = "127.0.0.1:{0} (automatic)";
    /// <summary>
    /// The {0} item takes a port number, so 7890 gives "Automatic: port 7890".
    /// </summary>
    internal const string AutomaticMixedPortHint = "Automatic: port {0}";
    /// <summary>
    /// The {0} item takes the node count, so 12 gives "12 nodes available".
    /// </summary>
    internal const string AvailableNodeCount = "{0} nodes available";
    internal const string CheckForUpdatesAfterSigningIn = "Check for updates after signing in";
    internal const string CloudProfileWasReusedBecauseTheCurrentProfileIsUnsafe = "The cloud profile was reused because the current profile is unsafe.";
    /// <summary>
    /// Comma, ListSeparator and Separator are joiners, not sentences. Joining "a" and "b" gives "a,
    /// b", "a; b", or the two on separate lines, because Separator is a line feed.
    /// </summary>
    internal const string Comma = ", ";
    internal const string ConfiguringClient = "Configuring the client…";
    internal const string ConfirmingRecovery = "Confirming recovery…";
    internal const string ConnectAndStartUsingTheNetworkToViewLiveConnections = "Connect and start using the network to view live connections.";
    internal const string Connected = "Connected";
    internal const string Connecting = "Connecting…";
    internal const string DataUsage = "Data usage";
    internal const string DesktopShortcutsForThisInstallationNowUseTheCurrentClien = "Desktop shortcuts for this installation now use the current client.";
    internal const string DetailedInvitationInformationIsNotAvailableNow = "Detailed invitation information is not available now.";
    internal const string DetectingNodes = "Detecting nodes…";
    internal const string Expiration = "Expiration";
    internal const string GeneratedConfigurationCouldNotBeValidated = "Generated configuration could not be validated.";
    internal const string GuestExperience = "Guest experience";
    internal const string InstallTunService = "Install TUN service";
    internal const string InvalidScriptOverrideCacheIdentifier = "Invalid script override cache identifier.";
    internal const string InvitationCodeNotLoaded = "Invitation code not loaded";
    internal const string InvitationCommissionRate = "Commission rate";
    internal const string ListSeparator = "; ";
    internal const string Managed = "Managed";
    internal const string MaximumDevices = "Maximum devices";
    /// <summary>
    /// NoAccessibleNodes, NoEligibleNodesAreCurrentlyAvailable,
    /// RefreshTheSubscriptionToFetchAvailableNodes, TheNodeListCouldNotBeConnectedCheckYourSub and
    /// TheNodeListWillAppearAfterTheAppearAccountConfi each describe a different reason the node
    /// list is empty, so the one shown should match the cause.
    /// </summary>
    internal const string NoAccessibleNodes = "No accessible nodes";
    internal const string NoEligibleNodesAreCurrentlyAvailable = "No eligible nodes are currently available.";
    internal const string NoMatchingActiveConnections = "No matching active connections";
    internal const string NoMatchingNodesEdit = "No nodes match; edit the search.";
    internal const string NodeGroup = "Node group";
    internal const string NotConfigured = "Not configured";
    internal const string PortableWorkingDataCouldNotBeCloned = "Portable working data could not be cloned.";
    internal const string PreparingAccountLogin = "Preparing the account login…";
    internal const string Ready = "Ready";
    internal const string RefreshTheSubscriptionToFetchAvailableNodes = "Refresh the subscription to fetch available nodes.";
    internal const string Refreshing = "Refreshing…";
    internal const string RepairTunService = "Repair TUN service";
    internal const string RouteTrafficUsingRulesFromYourSubscription = "Route traffic using rules from your subscription.";
    internal const string SendAllNetworkTrafficToTheSelectedNode = "Send all network traffic to the selected node.";
    internal const string SendTrafficDirectlyWithoutProxy = "Send traffic directly without proxy.";
    /// <summary>
    /// Its only format item comes last, so formatting appends a detail after the fixed sentence;
    /// with "x", the text ends "this build. x".
    /// </summary>
    internal const string SensitiveOperationsAreUnavailableDevelopmentTargetsDoNotTr = "Sensitive operations are unavailable: development targets do not trust this build. {0}";
    internal const string Separator = "\n";
    internal const string SignInAPaidAccountToViewInvitations = "Sign in a paid account to view invitations.";
    internal const string SignInAPaidAccountToViewNodes = "Sign in a paid account to view nodes";
    internal const string StartAPaidPlanWithInvitationAccessToViewYourInvit = "Start a paid plan with invitation access to view your invitations.";
    internal const string StartConnection = "Start connection";
    internal const string StartingDordaTor = "Starting Dordator…";
    internal const string StopConnection = "Stop connection";
    internal const string Stopping = "Stopping…";
    internal const string SystemProxyCleanup = "System proxy cleanup";
    internal const string SystemProxyTransaction = "System proxy transaction";
    /// <summary>
    /// The six Template texts each name one outcome of fetching a template: an empty body, text
    /// that is not UTF-8, a failed HTTP request, an address that is not HTTP or HTTPS, a timeout,
    /// or a size limit.
    /// </summary>
    internal const string TemplateEmpty = "The downloaded template is empty.";
    internal const string TemplateEncoding = "The template is not valid UTF-8 text.";
    internal const string TemplateHttpFailed = "The template could not be downloaded.";
    internal const string TemplateInvalidAddress = "The template address must be an HTTP or HTTPS address.";
    internal const string TemplateTimedOut = "The template download timed out.";
    internal const string TemplateTooLarge = "The template is too large.";
    internal const string TheClientProducedAnUnrecognizedShortcutResult = "The client produced an unrecognized shortcut result.";
    internal const string TheNodeListCouldNotBeConnectedCheckYourSub = "The node list could not be loaded. Check your subscription.";
    internal const string TheNodeListWillAppearAfterTheAppearAccountConfi = "The node list will appear after the account configuration is ready.";
    internal const string TheShortcutAlreadyUsesTheCurrentClient = "The shortcut already uses the current client.";
    internal const string TheSubscriptionChangedWhileTheOverrideWasBeingSaved = "The subscription changed while the override was being saved.";
    internal const string TryStoppingAgain = "Try stopping again";
    internal const string UnableToLoadSubscriptionInformation = "Unable to load subscription information.";
    internal const string UpdateAll = "Update all";
    internal const string UpdateTunService = "Update TUN service";
    internal const string VerifyingTheUpdateStoreAndRestoringTheSavedInterface = "Verifying the update store and restoring the saved interface…";
    internal const string WelcomeToDordaTor = "Welcome to Dordator";

    /// <summary>Source texts of the tray menu and the DNS window.</summary>
    internal static partial class Key
    {
        /// <summary>
        /// Key is partial, and its other part in L.Window.cs holds the password, ticket, update and
        /// account texts, so a name added here must not already exist there.
        /// </summary>
        internal const string ActionDns = "DNS";
        internal const string ActionManual = "Action manual";
        internal const string ActionMode = "Action mode";
        internal const string ActionModeHint = "Action mode hint";
        internal const string ActionNameservers = "Action nameservers";
        internal const string AllProfiles = "Profiles";
        /// <summary>
        /// Has the same text as Key.UpdateCheck in L.Window.cs, so both names give one lookup key
        /// and share one translation.
        /// </summary>
        internal const string CheckUpdates = "Check for updates";
        internal const string Closing = "Closing…";
        internal const string ConnectionPreparing = "Preparing the connection…";
        internal const string DefaultProfile = "Default profile";
        internal const string DnsList = "DNS servers";
        internal const string EditableProfile = "Editable profile";
        internal const string Enabled = "Enabled";
        internal const string Exit = "Exit";
        internal const string ExitFailed = "Exit failed.";
        internal const string ExitRetry = "Retry exit";
        internal const string MainWindow = "Open main window";
        internal const string ManagedProfileReadOnly = "This profile is managed and read-only.";
        internal const string ManualDns = "Manual DNS";
        /// <summary>
        /// Mode and ModeMenu share the text "Mode", and therefore one lookup key and one
        /// translation.
        /// </summary>
        internal const string Mode = "Mode";
        internal const string ModeAsSet = "As set";
        internal const string ModeDirect = "Mode direct";
        internal const string ModeGfw = "Rule";
        internal const string ModeGlobal = "Mode global";
        internal const string ModeManual = "Mode manual";
        internal const string ModeMenu = "Mode";
        internal const string ModelApplyFailed = "The change could not be applied.";
        internal const string ModelProfileChanged = "The profile changed; reopen to edit.";
        internal const string RecoveryWaiting = "Waiting for recovery…";
        internal const string StartAtLogin = "Start at login";
        internal const string StopVerification = "Could not confirm the stop.";
        internal const string TrayActionFailure = "The action failed.";
        internal const string UiSynchronized = "Up to date";
    }
}

/// <summary>Looks up a source text in the current language, as L.T does, written after the text.</summary>
internal static class SourceText
{
    /// <summary>
    /// An extension on string that forwards to L.T with the string as its argument, so L.Ready.T()
    /// equals L.T(L.Ready). It adds nothing of its own, so L.T decides what happens for null or an
    /// unknown text.
    /// </summary>
    internal static string T(this string source) => L.T(source);
}

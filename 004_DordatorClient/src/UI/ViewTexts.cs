namespace Dordator.Client.UI;

/// <summary>Source texts of the automation and subscription download settings.</summary>
internal static class A
{
    internal const string AutomationCompleted = "Automation completed";
    internal const string AutomationCompletedHelp = "Automation completed help";
    internal const string AutomationDisabled = "Automation disabled";
    internal const string AutomationManifest = "Automation manifest";
    internal const string AutomationManifestHelp = "Automation manifest help";
    internal const string AutomationRepairing = "Automation repairing";
    internal const string AutomationSettingsNotSaved = "Automation settings not saved";
    internal const string DownloadFallbackHelp = "Download fallback help";
    internal const string DownloadInvalid = "Download invalid";
    internal const string DownloadPath = "Download path";
    internal const string DownloadPathAingo = "Aingo";
    internal const string DownloadPathAngular = "Angular";
    internal const string DownloadPathAutomaticChoice = "Automatic";
    internal const string DownloadPathInstruction = "Instruction";
    internal const string DownloadTimeout = "Download timeout";
    internal const string SubscriptionDownloadSettings = "Subscription download settings";
    internal const string UseFallbackPath = "Use fallback path";
}

/// <summary>Source texts and style keys of the node group header.</summary>
internal static class UiKeys
{
    internal const string AllGroups = "All groups";
    internal const string CHOICE_ITEM = "SegmentedChoiceItem";
    internal const string CurrentGroup = "Current group";
    internal const string GroupLeaveConnected = " (stays connected when you leave)";
    internal const string GroupMembershipMissing = "Members are not known offline";
    internal const string GroupModeClean = "";
    internal const string GroupModeReady = "Select a group";
    internal const string GroupModeSystemProxy = "System proxy mode";
    internal const string GroupModeSystemProxyStart = "System proxy: ";
    internal const string GroupModeTun = "TUN mode";
    internal const string GroupSwitchGroup = "Switch group";
    internal const string SEGMENTED = "SegmentedChoice";
    internal const string STYLE_14_300 = "SummaryText";
    internal const string SetNodeLevel = "Node group";
    internal const string ViewMember = "Members shown";
}

/// <summary>Values of the node group header: the member range and the network modes.</summary>
internal static class ModeKeys
{
    internal const string Configured = "configured";
    internal const string Auto = "all";
    internal const string Tun = "tun";
    internal const string SystemProxy = "system-proxy";
}

/// <summary>Element names and source texts of the profile editor.</summary>
internal static class AutomationElementIds
{
    internal const string CloseDialog = "Close dialog";
    internal const string ProfileContent = "ProfileContent";
    internal const string ProfileContentHelp = "Profile content help";
    internal const string ProfileContentHelpRuntimeText = "Profile content help runtime text";
    internal const string ProfileContentHelpText = "Profile content help text";
    internal const string ProfileContentName = "Profile content name";
    internal const string ProfileDownloadOptions = "ProfileDownloadOptions";
    internal const string ProfileDraftCompleted = "Profile draft completed";
    internal const string ProfileDraftFailed = "Profile draft failed";
    internal const string ProfileDraftHelp = "Profile draft help";
    internal const string ProfileDraftIdentity = "Profile draft identity";
    internal const string ProfileDraftInvalid = "Profile draft invalid";
    internal const string ProfileDraftInvalidName = "Profile draft invalid name";
    internal const string ProfileDraftUnverified = "Profile draft unverified";
    internal const string ProfileDraftWait = "Profile draft wait";
    internal const string ProfileEditor = "Profile editor";
    internal const string ProfileEditorContentTab = "Profile editor content tab";
    internal const string ProfileEditorSubmit = "Profile editor submit";
    internal const string ProfileEditorTabs = "ProfileEditorTabs";
    internal const string ProfileEditorTransformTab = "Profile editor transform tab";
    internal const string ProfileIndependent = "ProfileIndependent";
    internal const string ProfileIndependentHelp = "Profile independent help";
    internal const string ProfileName = "Profile name";
    internal const string ProfileNameField = "Profile name field";
    internal const string ProfileRuntimeTransferReadOnly = "Profile runtime transfer read only";
    internal const string ProfileSubscription = "Profile subscription";
    internal const string ProfileSubscriptionOverride = "Profile subscription override";
    internal const string ProfileSubscriptionOverrideContent = "ProfileSubscriptionOverrideContent";
    internal const string ProfileSubscriptionOverrideFailed = "Profile subscription override failed";
    internal const string ProfileSubscriptionOverrideHelpText = "Profile subscription override help text";
    internal const string ProfileSubscriptionOverrideName = "Profile subscription override name";
    internal const string ProfileTransformAddress = "ProfileTransformAddress";
    internal const string ProfileTransformAddressHelp = "Profile transform address help";
    internal const string ProfileTransformAddressHelpText = "Profile transform address help text";
    internal const string ProfileTransformAddressInvalid = "Profile transform address invalid";
    internal const string ProfileTransformAddressName = "Profile transform address name";
    internal const string ProfileTransformCancel = "Profile transform cancel";
    internal const string ProfileTransformCancelDownload = "ProfileTransformCancelDownload";
    internal const string ProfileTransformCancelDownloadText = "Profile transform cancel download text";
    internal const string ProfileTransformContent = "ProfileTransformContent";
    internal const string ProfileTransformContentName = "Profile transform content name";
    internal const string ProfileTransformDone = "Profile transform done";
    internal const string ProfileTransformDownload = "ProfileTransformDownload";
    internal const string ProfileTransformDownloadText = "Profile transform download text";
    internal const string ProfileTransformExplanation = "ProfileTransformExplanation";
    internal const string ProfileTransformFailed = "Profile transform failed";
    internal const string ProfileTransformFetching = "Profile transform fetching";
    internal const string ProfileTransformHeader = "Profile transform header";
    internal const string ProfileTransformIncludeDirect = "ProfileTransformIncludeDirect";
    internal const string ProfileTransformIncludeDirectHelp = "Profile transform include direct help";
    internal const string ProfileTransformReference = "Profile transform reference";
    internal const string ProfileTransformStatus = "ProfileTransformStatus";
    internal const string SaveClose = "Save close";
}

/// <summary>The actions of a routing rule row.</summary>
internal static class RoutingRuleListActions
{
    internal const string Delete = "delete";
    internal const string MoveDown = "move-down";
    internal const string MoveUp = "move-up";
    internal const string ToggleEnabled = "toggle";
}

/// <summary>Rule types and policies as the core configuration writes them.</summary>
internal static class Rules
{
    internal const string Domain = "DOMAIN";
    internal const string DomainSuffix = "DOMAIN-SUFFIX";
    internal const string DomainKeyword = "DOMAIN-KEYWORD";
    internal const string GeoIp = "GEOIP";
    internal const string IpCidr = "IP-CIDR";
    internal const string IpCidr6 = "IP-CIDR6";
    internal const string SourceIpCidr = "SRC-IP-CIDR";
    internal const string Direct = "DIRECT";
    internal const string Reject = "REJECT";
    internal const string Proxy = "GLOBAL";
}

/// <summary>Node types as the core configuration names them.</summary>
internal static class ProtocolNames
{
    internal const string Shadowsocks = "ss";
    internal const string ShadowsocksR = "ssr";
    internal const string Vmess = "vmess";
    internal const string Vless = "vless";
    internal const string Tuic = "tuic";
}

/// <summary>The stored proxy modes.</summary>
internal static class ProxyMode
{
    internal const string Rule = "rule";
    internal const string Global = "global";
    internal const string Direct = "direct";
}
/// <summary>The tray menu's proxy modes; Wire gives the stored mode.</summary>
internal enum NetworkMode
{
    Global,
    Gfw,
    Direct,
}

internal static class NetworkModeNames
{
    internal static string Wire(this NetworkMode mode) => mode switch
    {
        NetworkMode.Global => ProxyMode.Global,
        NetworkMode.Direct => ProxyMode.Direct,
        _ => ProxyMode.Rule,
    };
}

/// <summary>The schemes a template may be downloaded from, and the client's user agent.</summary>
internal static class AppOrigins
{
    internal const string DefaultHttpScheme = "http";
    internal const string DefaultHttpsScheme = "https";

    internal static string UserAgent() =>
        "Dordator/" + (typeof(AppOrigins).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
}

/// <summary>The monospaced font of rule text.</summary>
internal static class AppText
{
    internal const string CurrentFont = "Cascadia Code, Consolas, monospace";
}

/// <summary>Looks up the text of a source text.</summary>
internal static class Tr
{
    internal static string Require(string source) => Localization.L.T(source);
}

/// <summary>A choice of a segmented list: the value it selects and the source text it shows.</summary>
internal sealed record ValueChoice(string Value, string Label);

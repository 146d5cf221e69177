namespace Dordator.Client.UI;

/// <summary>
/// Proxy modes, group kinds (as NodeGroupPresentation.Normalize leaves them), the core's built-in
/// member names, and the source texts of the group labels (L.T keys).
/// </summary>
internal static class ProxyGroupKinds
{
    internal const string RuleMode = "rule";
    internal const string GlobalMode = "global";
    internal const string Direct = "direct";
    internal const string Global = "GLOBAL";
    internal const string Main = "select";
    internal const string Private = "selector";
    internal const string Auto = "urltest";
    internal const string Fallback = "fallback";
    internal const string Compatible = "COMPATIBLE";
    internal const string Pass = "PASS";
    internal const string Reject = "REJECT";
    internal const string RejectDrop = "REJECT-DROP";
    internal const string RejectAlt = "REJECT-TINYGIF";
    internal const string FastestSelection = "fastest";
    internal const string AutomaticSelection = "auto";
    internal const string FastestAutomatic = "Fastest (automatic)";
    internal const string DirectConnection = "Direct connection";
    internal const string PendingDirect = "Direct once connected";
    internal const string SelectNode = "Select a node";
    internal const string SelectOutbound = "Select an outbound";
    internal const string SelectGlobalNode = "Select a node in Global";
    internal const string GlobalNode = "Global node";
    internal const string FollowingGlobalSelection = "Following Global: ";
    internal const string NotAvailable = "No node available";
    internal const string Current = "Current: ";
    internal const string Selected = "Selected: ";
    internal const string Measuring = "Measuring…";
    internal const string ManualMode = "Manual";
    internal const string AutomaticMode = "Automatic";
}

/// <summary>Display names of the proxy protocols.</summary>
internal static class ProxyProtocols
{
    internal const string Shadowsocks = "Shadowsocks";
    internal const string Ssr = "ShadowsocksR";
    internal const string Vmess = "VMess";
    internal const string Vless = "VLESS";
    internal const string Trojan = "Trojan";
    internal const string Http = "HTTP";
    internal const string Socks5 = "SOCKS5";
    internal const string Tuic = "TUIC";
    internal const string Hysteria1 = "Hysteria";
    internal const string Hysteria2 = "Hysteria2";
    internal const string AnyTls = "AnyTLS";
    internal const string WireGuard = "WireGuard";
    internal const string Ssh = "SSH";
}

/// <summary>The mode in which the Global group's menu offers its routes, and that group's name.</summary>
internal static class ProxyRouteModes
{
    internal const string Enhanced = ProxyGroupKinds.GlobalMode;
    internal const string GroupName = ProxyGroupKinds.Global;
}

/// <summary>The stored modes as the automation confirmation names them.</summary>
internal static class DordatorNaming
{
    internal const string ModeTun = ProxyGroupKinds.GlobalMode;
    internal const string ModeProxy = ProxyGroupKinds.RuleMode;
}

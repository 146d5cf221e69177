using System.Text.Json.Serialization;

namespace Dordator.Client.UI;

/// <summary>Writable, user-visible application settings.</summary>
public sealed record ClientSettings
{
    public ClientSettings()
    {
    }

    /// <summary>
    /// System.Text.Json binds parameters to properties by name, so a saved
    /// ConnectionRecoveryVersion and AutoReconnect arrive here; missing values take these defaults.
    /// </summary>
    [JsonConstructor]
    public ClientSettings(int connectionRecoveryVersion = 0, bool autoReconnect = true)
    {
        // Settings saved before version 1 carry no recovery version, so their stored AutoReconnect
        // is ignored and reconnect is switched back on.
        AutoReconnect = connectionRecoveryVersion >= 1 ? autoReconnect : true;
    }

    /// <summary>
    /// The initializer makes new and upgraded settings version 1; a value of 0 is left out when
    /// writing, so it reloads as a pre-version-1 file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ConnectionRecoveryVersion { get; init; } = 1;

    public bool SystemProxyEnabled { get; init; } = true;
    public bool TunEnabled { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TunOptions? TunOptions { get; init; }

    public string Mode { get; init; } = RunningModeCatalog.Rule;
    public string LogLevel { get; init; } = LogLevelCatalog.Info;
    public bool Ipv6 { get; init; }
    public bool PreferNodeIpv6 { get; init; } = true;
    public const int DefaultMixedPort = 17890;
    private const int LegacyMixedPort = 7890;
    public int MixedPort { get; init; } = LegacyMixedPort;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AutomaticMixedPort { get; init; }

    /// <summary>
    /// Only the two known default ports count as automatic, so a port the user typed by hand is
    /// kept even when AutomaticMixedPort is set.
    /// </summary>
    [JsonIgnore]
    public bool UsesAutomaticMixedPort =>
        AutomaticMixedPort && MixedPort is LegacyMixedPort or DefaultMixedPort;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ControllerPort { get; init; }

    public bool AllowLan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PreserveInboundPorts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Listeners { get; init; }

    public bool StartAtLogin { get; init; }
    public bool CloseToTray { get; init; } = true;
    public bool LocalAutomationEnabled { get; init; }
    public string FolderSyncPath { get; init; } = string.Empty;
    public bool FolderSyncAutomatic { get; init; }
    public bool FolderSyncIncludesSettings { get; init; }
    public bool AutoReconnect { get; init; } = true;
    public bool RestoreConnectionOnLaunch { get; init; }
    public string Dns { get; init; } = string.Empty;
    public const string DefaultDnsNameservers =
        "https://dns.alidns.com/dns-query\nhttps://1.1.1.1/dns-query";
    public bool DnsEnabled { get; init; }
    public string DnsMode { get; init; } = string.Empty;
    public string DnsNameservers { get; init; } = string.Empty;

    /// <summary>
    /// An enabled DNS section with no server lines falls back to non-custom servers.
    /// </summary>
    [JsonIgnore]
    public bool UsesCustomDnsServers => DnsEnabled && DnsAddressValidation.Lines(DnsNameservers).Length > 0;

    public int AutoRefreshMinutes { get; init; } = 480;
    /// <summary>The user chooses which of the account's configurations to download after sign-in.</summary>
    public bool ShowConfigSelection { get; init; }
    /// <summary>The account's configurations are used as they come, without a choice.</summary>
    public bool AutoUse { get; init; }
    internal const string DefaultTestUrl = "http://cp.cloudflare.com/generate_204";
    /// <summary>Prefixes of the e-mail code deadline keys (ClientSnapshot.EmailCodeKey).</summary>
    internal const string RegistrationCodeDeadlinePrefix = "register:";
    /// <summary>The prefix length a bare IPv4 address of a share link gets.</summary>
    internal const string DefaultIpv4Cidr = "/32";
    internal const string PasswordResetCodeDeadlinePrefix = "reset:";
    /// <summary>The mode in which the Global group chooses among every node.</summary>
    internal const string AutomaticMode = "global";
    /// <summary>The mode in which no node can be chosen: traffic goes direct.</summary>
    internal const string MixMode = "direct";
    /// <summary>The mode in which the Global group carries all traffic.</summary>
    internal const string ProxyMode = "global";
    public string TestUrl { get; init; } = DefaultTestUrl;
    internal const int DefaultTestTimeoutMs = 10000;
    public int TestTimeoutMs { get; init; } = DefaultTestTimeoutMs;
    public string CustomRules { get; init; } = string.Empty;

    /// <summary>
    /// Custom rules apply only in rule mode; other modes get an empty rule set while the saved text
    /// is kept.
    /// </summary>
    internal string ActiveCustomRules =>
        Mode == RunningModeCatalog.Rule ? CustomRules : string.Empty;

    public string CustomProxyGroups { get; init; } = string.Empty;
    public string TemplateContent { get; init; } = string.Empty;
    public bool TemplateIncludeDirect { get; init; } = true;
    public string ConfigOverride { get; init; } = string.Empty;
    public string GeoUrls { get; init; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GeoAutoUpdate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? GeoUpdateInterval { get; init; }
    /// <summary>How the advanced controls are offered (an administrator may hide them).</summary>
    public AdvancedControlAccessMode AdvancedControlAccess { get; init; }
    /// <summary>Automatic updates are locked on by an administrator's policy.</summary>
    public bool LockedAutomaticUpdate { get; init; }
    /// <summary>Whether subscription downloads send the client's user agent.</summary>
    public UserAgentMode UserAgentMode { get; init; }
    /// <summary>Subscription downloads ask for the compatible configuration form.</summary>
    public bool CompatibilityMode { get; init; }
}

/// <summary>How the advanced controls are offered.</summary>
public enum AdvancedControlAccessMode
{
    Visible,
    Verification,
    Hidden
}

/// <summary>Whether subscription downloads send the client's user agent.</summary>
public enum UserAgentMode
{
    Enabled,
    Disabled
}

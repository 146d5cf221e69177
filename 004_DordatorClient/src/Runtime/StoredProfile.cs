using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed record StoredProfile(
    string Id,
    string Name,
    string Content,
    string SourceUrl,
    bool IsManaged,
    string AccountScope,
    DateTimeOffset UpdatedAt)
{
    /// <summary>Subscription bytes accepted for a background refresh but not yet applicable.</summary>
    internal string? PendingSubscriptionContent { get; init; }
    /// <summary>The subscription record of another storage model (its key generation); this one keeps none.</summary>
    internal StoredSubscription? Subscription => null;
    /// <summary>Internal apply path: promotes an already-awaited refresh while preserving
    /// this object's consistent metadata snapshot.</summary>
    internal StoredProfile SavedSource() =>
        PendingSubscriptionContent is { } content
            ? this with { Content = content, PendingSubscriptionContent = null }
            : this;
    /// <summary>A profile made only for the sign-in in progress; the account workspace removes it once the account is ready.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool LoginTemporary { get; init; }
    public IReadOnlyList<ProfileChainItem> Chains { get; init; } = [];
    public string? PublicSyncMetadataJson { get; init; }
    public ProfileTransform ProfileTransform { get; init; } = new();
    public SubscriptionDownloadOptions SubscriptionDownload { get; init; } = new();
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ProfileFileResource>? FileResources { get; init; }
    /// <summary>The profile's private resource folder. Not serialized.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? FileResourceDirectory { get; init; }
    // A managed account's downloaded configuration (ClientController.AccountRuntime); none is stored.
    /// <summary>The account subscription state the download was prepared under.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal AccountSubscriptionState? AccountState { get; init; }
    /// <summary>The account the downloaded configuration says it belongs to.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? ObservedAccountName { get; init; }
    /// <summary>The token the configuration's source carries; none when it has no package source.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? OpaqueToken { get; init; }
    /// <summary>The account the profile was built for.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? AccountName { get; init; }
    /// <summary>The traffic each source of the configuration reports.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal IReadOnlyList<SubscriptionSourceView> SourceViews { get; init; } = [];

    /// <summary>
    /// Prints only the id and the managed flag, leaving content out of logs.
    /// </summary>
    public override string ToString() => $"StoredProfile({Id}, managed={IsManaged})";
}

using Dordator.Client.Runtime;
using Dordator.Shared;

namespace Dordator.Client.UI;

/// <summary>
/// Carries one user action to the back end; optional members stay null when the action does not use
/// them.
/// </summary>
public sealed record ClientRequest(
    ClientAction Action)
{
    internal Action<string, Func<bool>>? BackendMutationAccepted { get; init; }

    public string? Id { get; init; }
    public string? Text { get; init; }
    public string? SecondaryText { get; init; }
    /// <summary>
    /// The only settable member, so it can be marked after the request is built, even on an
    /// init-only copy.
    /// </summary>
    internal bool OrderPostAttempted { get; set; }
    public Guid? ImportRequestId { get; init; }
    public Guid? ManualImportId { get; init; }
    public string? Secret { get; init; }
    public string? Group { get; init; }
    public bool Flag { get; init; }
    internal bool OrdinaryProxyOnce { get; init; }
    public ClientSettings? Settings { get; init; }
    public RewriteSettings? Rewrite { get; init; }
    public ScriptNotificationActivation? Notification { get; init; }
    /// <summary>
    /// Paging is one-based, starting at page 1 with 20 items per page.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
    public int TicketPriority { get; init; } = 1;
    public byte[]? ImageData { get; init; }
    public string? MimeType { get; init; }
    public string? ExpectedProfileRevision { get; init; }
    public string? ExpectedAccountIdentity { get; init; }
    public string? ExpectedInventoryRevision { get; init; }
    public string? ExpectedNodeTargetId { get; init; }
    internal string? LatencyUrlGroup { get; init; }

    public IReadOnlyList<string>? NodeTargetIds { get; init; }
    public IReadOnlyList<string>? ConnectionIds { get; init; }

    public ProfileEditDraft? ProfileEdit { get; init; }
    public SubscriptionDownloadOptions? SubscriptionDownload { get; init; }
    public AutomationContext? ExpectedAutomationContext { get; init; }
    public FolderSyncOptions? FolderSyncOptions { get; init; }
    public NodeDetectionOptions? NodeDetectionOptions { get; init; }
    public Guid? NodeDetectionRunId { get; init; }
    public GeoResourceKind? GeoResourceKind { get; init; }
    public string? ExpectedGeoRevision { get; init; }
    /// <summary>The node sources a refresh was asked for.</summary>
    internal string[]? NodeSources { get; init; }
    /// <summary>The authentication ticket the request was built against.</summary>
    internal long? ExpectedAuthenticationIntent { get; init; }
    /// <summary>The rewrite settings version the request was built against.</summary>
    internal long? ExpectedRewriteVersion { get; init; }
    /// <summary>A save from the window that is not yet durable; cancelling it keeps the old settings.</summary>
    internal bool IsUnsavedUiSave { get; init; }
    /// <summary>Verify the rewrite engine once the settings are applied.</summary>
    internal bool StartRewriteVerification { get; init; }
    /// <summary>A sign-in form's further fields (an image captcha, an e-mail code), by the panel's
    /// field name.</summary>
    internal IReadOnlyDictionary<string, string>? Fields { get; init; }
    /// <summary>The image captcha the window showed with the form; an answer without one is dropped.</summary>
    internal string? VisibleImageCaptcha { get; init; }
    /// <summary>The intent ticket of a sign-in the user started in the window; 0 for one started in
    /// the background.</summary>
    internal long VisibleIntent { get; init; }

    /// <summary>The configuration-edit kind of the request, read from Action (ClientRequestKinds.Of).</summary>
    internal ClientRequestKind Kind => ClientRequestKinds.Of(this);

    /// <summary>The form field of that name, or null when the request does not carry it.</summary>
    internal string? Find(string field) => Fields?.GetValueOrDefault(field);

    /// <summary>
    /// Only the action appears in the text, so payloads such as Secret or ImageData stay out of
    /// logs that format the request.
    /// </summary>
    public override string ToString() => $"{nameof(ClientRequest)} {Action}";
}

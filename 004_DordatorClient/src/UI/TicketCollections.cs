namespace Dordator.Client.UI;

/// <summary>
/// 工单消息列表项。
/// </summary>
public sealed record TicketMessageItem(
    string Id,
    string Text,
    bool? IsMe,
    DateTimeOffset? CreatedAt
)
{
    /// <summary>
    /// 获取或设置更新时间。
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// 返回不含消息内容的文本表示。
    /// </summary>
    public override string ToString() => nameof(TicketMessageItem);
}

/// <summary>
/// 工单列表项。
/// </summary>
public sealed record TicketItem(
    string Id,
    string Subject,
    string Status,
    string UpdatedAt,
    string Messages = ""
)
{
    /// <summary>
    /// 获取或设置消息列表。
    /// </summary>
    public IReadOnlyList<TicketMessageItem> MessageItems { get; init; } = Array.Empty<TicketMessageItem>();

    /// <summary>
    /// 获取或设置是否允许回复。
    /// </summary>
    public bool CanReply { get; init; }

    /// <summary>
    /// 返回仅含工单标识的文本表示。
    /// </summary>
    public override string ToString() => nameof(TicketItem) + " " + Id;
}

/// <summary>
/// 工单写操作结果。
/// </summary>
public sealed record TicketMutationResult(
    string TicketId,
    TicketMutationKind Kind,
    TicketMutationOutcome Outcome,
    bool NeedsRefresh)
{
    /// <summary>
    /// 获取或设置 RESTful 回复响应匹配的消息内容。
    /// </summary>
    internal string? PendingReply { get; init; }

    /// <summary>
    /// 获取或设置回复前已存在的同内容消息标识。
    /// </summary>
    internal IReadOnlySet<string>? PreviousMatchingReplies { get; init; }
}

/// <summary>
/// 代理连接列表项。
/// </summary>
public sealed record ConnectionItem(
    string Id,
    string Host,
    string Destination,
    string Rule,
    string Chain,
    string Upload,
    string Download
)
{
    /// <summary>
    /// 获取或设置规则载荷。
    /// </summary>
    public string RulePayload { get; init; } = "";

    /// <summary>
    /// 获取或设置网络协议。
    /// </summary>
    public string Network { get; init; } = "";

    /// <summary>
    /// 获取或设置来源地址。
    /// </summary>
    public string Source { get; init; } = "";

    /// <summary>The process that opened the connection, where the core reports it.</summary>
    public string ProcessName { get; init; } = "";

    /// <summary>Bytes sent and received so far, from which the connection monitor derives rates.</summary>
    public long SentBytes { get; init; }

    public long ReceivedBytes { get; init; }

    public string ProcessPath { get; init; } = "";

    /// <summary>The connection search reads the destination and the chain under these names.</summary>
    public string Target => Destination;

    public string Detail => Chain;
}

/// <summary>
/// 节点详情列表项。
/// </summary>
public sealed record DetailItem(string Label, string Value)
{
    /// <summary>A row with a note beside it, shown with a severity and a display mode (a plan's rows on the purchase page).</summary>
    public DetailItem(string Label, string Value, string Note = "", DetailSeverity Severity = DetailSeverity.Normal,
        DetailDisplayMode DisplayMode = DetailDisplayMode.Normal) : this(Label, Value)
    {
        this.Note = Note;
        this.Severity = Severity;
        this.DisplayMode = DisplayMode;
    }

    public string Note { get; init; } = "";
    public DetailSeverity Severity { get; init; }
    public DetailDisplayMode DisplayMode { get; init; }
}

/*
 * Records for the rows of the account page's protocol-chain table. They are serialized with
 * System.Text.Json. ProfileChainItem holds entry and exit line names, an enabled flag and the exit
 * node as a raw JSON string. Its optional provider, source and header properties are left out of
 * the JSON when null. Entry combines the entry name and provider into a ChainExitChoice and is
 * never serialized.
 */
namespace Dordator.Client.UI;

/// <summary>链路可选节点(线路 + 可选提供商)。</summary>
public sealed record ChainExitChoice(string Name, string? Provider = null);

/// <summary>
/// 账户页"协议链"表格的一行:入口线路、出口线路、是否启用、出口节点 JSON 与状态文案。
/// </summary>
public sealed record ProfileChainItem(string EntryName, string ExitName, bool IsEnabled, string ExitNodeJson) {
    /// <summary>入口节点提供商(可空)。</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? EntryProvider { get; init; }

    /// <summary>把入口线路 + 提供商打包成 ChainExitChoice。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal ChainExitChoice Entry => new(EntryName, EntryProvider);

    /// <summary>出口节点提供商(可空)。</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ExitProvider { get; init; }

    /// <summary>The entry provider's source locator and request headers, when the chain names them.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }
    /// <summary>
    /// Because EntryHeader is a JsonObject, it is written as nested JSON rather than as an escaped
    /// string, and it is dropped when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public System.Text.Json.Nodes.JsonObject? EntryHeader { get; init; }

    /// <summary>链路状态文案。</summary>
    public string Status { get; init; } = "测速中..";
}

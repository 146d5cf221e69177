/*
 * Produces display text for client state strings. Each method passes only its own listed values to
 * L.T, returns any other value unchanged and turns null into an empty string. SystemProxy alone
 * splits a combined value into two parts before passing them on.
 */
namespace Dordator.Client.Localization;

internal static class ClientStateDisplay
{
    /// <summary>
    /// A value outside the list, including a misspelled one, is shown as it came in, so a new state
    /// string needs adding here to reach L.T.
    /// </summary>
    internal static string Connection(string value) => value switch
    {
        "Connected" or "Connecting" or "Preparing" or "Healthy" or "Offline" or "未连接" or "连接中" or "已连接" or "本地运行中" or "Tunnel 健康" or "断开中" or "连接不可用" or "未登录" or "清理中" => L.T(value),
        _ => value ?? string.Empty,
    };

    internal static string Authentication(string value) => value switch
    {
        "未登录" or "已登录" or "正在登录" or "登录超时，请重新登录" or "未保存的远端地址将登录新域名，已保存域名和会话保持不变。" => L.T(value),
        _ => value ?? string.Empty,
    };

    /// <summary>The name of a chosen local source shows as it is; null becomes empty.</summary>
    internal static string SourceName(string value) => value ?? string.Empty;

    internal static string ManagedConfiguration(string value) => value is "尚未生成配置" or "当前目录配置与节点节流设置" ? L.T(value) : value ?? string.Empty;

    internal static string Geo(string value) => value switch
    {
        "未选择" or "地区已选择" or "正在读取服务端地区列表" or "正在应用地区" or "地区已应用并复验" or "地区选择待确认" or "格式无效" or "正在应用地区，操作结束前不能断开" => L.T(value),
        _ => value ?? string.Empty,
    };

    internal static string NodeDetection(string value) => value switch
    {
        "执行中" or "完成" or "失败" or "未运行" or "正在停止" or "准备中" => L.T(value),
        _ => value ?? string.Empty,
    };

    internal static string NodeInventory(string value) => value is "信息更新中" or "当前可用节点最多 256 个" or "当前环境可用节点最多 256 个" or "远端同步中" or "远端同步失败" or "节点列表超过256条，仅显示前256条。" ? L.T(value) : value ?? string.Empty;

    /// <summary>
    /// Every prefix is tried with every suffix, giving six exact combinations.
    /// </summary>
    private static readonly string[] ProxyPrefixes = ["Direct connection", "直连", "直接连接"];
    private static readonly string[] ProxySuffixes = ["没有可用系统代理", "无可用系统代理"];

    internal static string SystemProxy(string value)
    {
        if (value is null) return string.Empty;
        // Matches only a prefix and suffix joined with no separator. For example "Direct
        // connection" followed by "无可用系统代理" returns L.T of each part joined by " / ".
        foreach (var prefix in ProxyPrefixes) foreach (var suffix in ProxySuffixes) if (value == prefix + suffix) return L.T(prefix) + " / " + L.T(suffix);
        return value;
    }
}

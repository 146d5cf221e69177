/*
 * Translates local-service error messages that exactly match a known text and leaves all others
 * untouched. Besides fixed messages and bare readiness reasons, a reason may follow "Local service
 * " or "Local service health check failed: ". In that case the template and the reason are
 * translated separately and joined.
 */
namespace Dordator.Client.Localization;

internal static class LocalServiceError
{
    /// <summary>
    /// The comparison is ordinal, so a message must match exactly, including full-width punctuation
    /// and trailing full stops.
    /// </summary>
    private static readonly HashSet<string> FixedMessages = new(StringComparer.Ordinal)
    {
        "远程控制监控连接失败",
        "远程控制服务端未开启监控数据推送",
        "远程控制监控地址无效",
        "远程控制未提供监控连接令牌",
        "远程控制监控缓存目录无法访问",
        "远程控制监控缓存损坏且无法处理",
        "远程控制创建监控连接的 ClientWebSocket 失败",
        "远程控制监控连接超时",
        "远程控制监控连接握手失败，请检查受控端是否已开启监控并允许当前监督账号",
        "远程控制监控每分钟采样失败",
        "远程控制监控 WebSocket 无法用于正常预览",
        "远程控制发送失败，可能已经断开连接",
        "远程控制画面编码失败",
        "备份预览不是登录画面",
        "备份预览没有候选登录项目",
        "无法写入同一预览代次的登录索引：对应目录已经存在",
        "备份预览已经存在：对应目录已经存在",
        "现有备份预览不是登录画面",
        "现有备份预览登录索引不可信",
        "已备份 Kiro 登录凭据无法读取：文件已经不存在",
        "已备份 Kiro 登录凭据无法读取：无法读取凭据文件",
        "已备份 Kiro 登录凭据无法读取：文件已损坏或并发写入",
        "Kiro 令牌缓存原子写入失败，现有凭据和清除标记均已保持原状",
        "远程控制不能修改，服务端未在期限内确认",
        "远程控制请求失败，可能已经停止监听或断开连接",
        "远程控制关闭失败，可能已经停止监听或断开连接",
        "远程控制建立失败，可能已经停止监听或断开连接",
        "备份Kiro账号登录信息无效。",
        "Kiro账号信息无效，无法确定服务端结果。",
        "备份当前Kiro账号登录状态失败。",
        "无效的已备份Kiro登录预览代次。",
        "恢复已备份Kiro账号登录失败。",
        "自动备份同步未返回账号。",
        "此账号没有已备份的 Kiro 登录凭据，请先使用「备份当前登录」。",
        "此账号已成功清除 Kiro 登录凭据。",
        "远程服务端具有更新活动，必须重排重试",
        "后端返回了无效的受控公共账号列表。",
        "后端返回了无效的受控公共详情。",
    };
    /// <summary>
    /// These serve both as whole messages and as the text after the two prefixes checked below.
    /// </summary>
    private static readonly string[] ReadinessReasons =
    [
        "Local service is missing the compiled OAuth URI grammar.",
        "Local service is missing secure local authentication support.",
        "Local service cannot bind its Windows protected-data key.",
        "Local service Boundary has no published verifier key.",
        "Local service has no server Boundary public key.",
        "Local service session master is locked.",
        "Local service needs an initial admin password from loopback.",
        "Local service cannot prepare its authentication database.",
        "Local encrypted verification store is busy.",
        "Local encrypted verification store detected rollback or corruption.",
        "Local service process cannot raise credential ACLs.",
    ];

    internal static string Display(string value)
    {
        if (FixedMessages.Contains(value) || ReadinessReasons.Contains(value))
            return L.T(value);
        foreach (string reason in ReadinessReasons)
        {
            if (value == $"Local service {reason}")
                return L.F("Local service {0}", L.T(reason));
            // The health-check form becomes the translated "health check failed" template, filled
            // with the reason's own translation.
            if (value == $"Local service health check failed: {reason}")
                return L.F("Local service health check failed: {0}", L.T(reason));
        }
        // Text with other wording, or with extra detail appended, stays in its original language.
        return value;
    }
}

namespace Dordator.Client.UI;

/// <summary>
/// 节点单次检测请求配置。
///
/// 会话层基于该配置执行同一份节点文档脚本，并把结论写入会话快照；该模型不包含会话
/// 生命周期状态。
/// </summary>
public sealed record NodeDetectionOptions
{
	/// <summary>节点文档脚本源码。</summary>
	public string Script { get; init; } = string.Empty;

	/// <summary>节点脚本参数；空串表示不提供参数。</summary>
	public string Argument { get; init; } = string.Empty;

	/// <summary>单轮检测的硬超时秒数。</summary>
	public double TimeoutSeconds { get; init; } = 30;

	/// <summary>不输出脚本与参数内容。</summary>
	public override string ToString() => nameof(NodeDetectionOptions);
}

/// <summary>
/// 节点检测会话快照。
///
/// 由 <see cref="NodeDetectionSession"/> 在后台 Runspace 线程汇总节点文档脚本的进度、结论与
/// 生命周期状态。UI 订阅快照变化展示，不直接读取运行时句柄或缓存。
/// </summary>
public sealed record NodeDetectionState
{
	/// <summary>最近一次检测的唯一标识。</summary>
	public Guid? RunId { get; init; }

	/// <summary>会话是否正在处理一轮请求。</summary>
	public bool IsRunning { get; init; }

	/// <summary>旧 PowerShell Stop 超时后，当前会话换入 Runspace 仍待收尾；false 表示已清理或未创建。</summary>
	public bool CleanupRequired { get; init; }

	/// <summary>当前阶段：Idle/Connecting/Running/Success/Failed/Canceled。</summary>
	public string Stage { get; init; } = NodeDetectionStages.Idle;

	/// <summary>目标 id；无目标时为空字符串。</summary>
	public string TargetId { get; init; } = string.Empty;

	/// <summary>节点名称；由脚本元数据提供。</summary>
	public string NodeName { get; init; } = string.Empty;

	/// <summary>检测 Provider 标识。</summary>
	public string Provider { get; init; }

	/// <summary>进度文本（连接中、载入脚本、上传脚本、运行检测、写入结论等）。</summary>
	public string Progress { get; init; }

	/// <summary>结论输出。</summary>
	public string Result { get; init; }

	/// <summary>本轮错误详情；成功或取消时为空。</summary>
	public string Error { get; init; }

	/// <summary>本轮是否复用了已缓存的节点脚本（脚本内容变更后为 false）。</summary>
	public bool UsedCachedScript { get; init; }

	/// <summary>收集到的远端日志行。</summary>
	public IReadOnlyList<string> Logs { get; init; } = [];

	/// <summary>仅输出当前阶段。</summary>
	public override string ToString() => nameof(NodeDetectionState) + " " + Stage;
}

namespace Dordator.Client.Runtime;

/// <summary>
/// The core's traffic counters (bytes up and down) and its open connections, as the last
/// statistics read before a stop saw them.
/// </summary>
internal readonly record struct ConnectionCount(long Upload, long Download, int Open);

using System.Text.Json.Nodes;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>A connection's byte counts as the previous sample showed them.</summary>
internal sealed record PreviousConnection(string Id, long ReceivedBytes, long SentBytes);

/// <summary>
/// The running core's connections from the service's Connections reply (ConnectionMonitor). Rates
/// are bytes per second since the previous sample; ForDisplay computes them and the totals.
/// </summary>
internal sealed class ConnectionCollection(JsonArray rows)
{
	/// <summary>Bytes per second sent by all connections in the last ForDisplay.</summary>
	public long SentRate { get; private set; }

	/// <summary>Bytes per second received by all connections in the last ForDisplay.</summary>
	public long ReceivedRate { get; private set; }

	/// <summary>
	/// The rows for the window. Without a previous sample (default) every rate is 0; a connection
	/// new since that sample counts all its bytes, and a counter that went back counts 0. The
	/// elapsed time is floored at 0.1 s, as RefreshConnectionsAsync does.
	/// </summary>
	public ConnectionItem[] ForDisplay(IReadOnlyList<PreviousConnection> previous, DateTimeOffset previousSample, DateTimeOffset sampleAt)
	{
		ConnectionItem[] items = [.. rows.OfType<JsonObject>().Select(ClientController.ConnectionItemFrom)];
		SentRate = ReceivedRate = 0;
		if (previousSample == default) return items;
		double elapsed = Math.Max((sampleAt - previousSample).TotalSeconds, .1);
		Dictionary<string, PreviousConnection> before = previous
			.GroupBy(connection => connection.Id, StringComparer.Ordinal)
			.ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
		double sent = 0, received = 0;
		foreach (ConnectionItem item in items)
		{
			before.TryGetValue(item.Id, out PreviousConnection? last);
			sent += Math.Max(0, item.SentBytes - (last?.SentBytes ?? 0));
			received += Math.Max(0, item.ReceivedBytes - (last?.ReceivedBytes ?? 0));
		}
		SentRate = (long)(sent / elapsed);
		ReceivedRate = (long)(received / elapsed);
		return items;
	}
}

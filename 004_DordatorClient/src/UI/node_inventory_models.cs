/*
 * Immutable records that describe inventory nodes and providers for the client UI; the node's
 * latency fields can only be set in object initializers.
 */
namespace Dordator.Client.UI;

public sealed record NodeInventoryTarget(
    string Id,
    string Name,
    string Provider,
    string Protocol,
    bool IsChained,
    bool CanEditRaw)
{
	/// <summary>
	/// Stays null unless an initializer sets it.
	/// </summary>
	public int? DelayMs { get; init; }
	public int? RawDelayMs { get; init; }
	public double DelayDivisor { get; init; } = 1;
	public bool IsTesting { get; init; }
	public bool IsLatencyStale { get; init; }
}

public sealed record NodeInventoryProvider(
    string Name,
    bool IsResolved,
    string Status);

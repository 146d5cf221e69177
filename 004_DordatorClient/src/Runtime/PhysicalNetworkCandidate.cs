/*
 * Holds one connected default-route adapter with metric, gateway and addresses.
 */
using System.Net.NetworkInformation;

namespace Dordator.Client.Runtime;

internal sealed record PhysicalNetworkCandidate(int Family, string Identity, string Name, NetworkInterfaceType Type, ulong Metric, string Gateway, string Addresses);

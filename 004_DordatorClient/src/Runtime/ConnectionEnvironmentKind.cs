namespace Dordator.Client.Runtime;

/// <summary>
/// Network, sleep and wake changes arrive as these kinds through IConnectionEnvironment.Changed.
/// </summary>
internal enum ConnectionEnvironmentKind
{
    Network = 0,
    Sleep = 1,
    Wake = 2,

    // The monitor and the controller name the same kinds by these names.
    InternetAvailability = Network,
    Suspended = Sleep,
    Resumed = Wake,
}

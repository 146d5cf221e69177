namespace Dordator.Client.UI;

/// <summary>What a provider's last probe found: not probed yet, reachable, or failed.</summary>
public enum ProviderState
{
    Unknown,
    Fresh,
    Error,
}

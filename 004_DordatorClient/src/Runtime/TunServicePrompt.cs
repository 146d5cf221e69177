namespace Dordator.Client.Runtime;

/// <summary>The answer to a TUN service prompt of the settings page.</summary>
internal enum TunServicePrompt
{
    Cancel,
    Install,
    Wait,
}

namespace Dordator.Client.Runtime;

/// <summary>Which inputs of the running core differ between two settings values.</summary>
[Flags]
internal enum CoreRuntimeDifferences
{
    None = 0,
    Mode = 1,
    Tun = 2,
    // Anything else that reaches the core: the generated configuration must be written again.
    ModelRewriting = 4,
}

namespace Dordator.Client.Backend;

/// <summary>Proof capabilities a panel may announce; .33 asks for ConfigurationSafetyStatus.</summary>
[Flags]
internal enum ProtocolProofCapabilities { None = 0, ConfigurationSafetyStatus = 1 }

internal sealed partial class ManagedClient
{
    /// <summary>The panel this client talks to announces no proof capabilities (no call reads any).</summary>
    internal ProtocolProofCapabilities ProtocolCapabilities => ProtocolProofCapabilities.None;
}

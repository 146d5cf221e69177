using Dordator.Shared;

namespace Dordator.Service;

/// <summary>The core release an ordinary (non-TUN) start uses when the client names none.</summary>
internal static class MihomoPin
{
    internal const string SelectedVersion = MihomoDistribution.DefaultVersion;
}

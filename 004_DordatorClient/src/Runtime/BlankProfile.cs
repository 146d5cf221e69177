using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>The profile a guest runs before any profile is imported: no nodes, everything direct.</summary>
internal static class BlankProfile
{
    internal static string GuestContent(ClientSettings settings) =>
        "mode: " + settings.Mode + "\nproxies: []\nproxy-groups: []\nrules:\n  - MATCH,DIRECT\n";
}

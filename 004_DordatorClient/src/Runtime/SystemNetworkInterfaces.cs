namespace Dordator.Client.Runtime;

/// <summary>The machine's active network interfaces (their ids, sorted), as a runtime revision takes them in.</summary>
internal sealed record SystemNetworkInterfaces(IReadOnlyList<string> Ids)
{
    internal static SystemNetworkInterfaces Empty { get; } = new([]);

    internal string Fingerprint => string.Join(',', Ids);
}

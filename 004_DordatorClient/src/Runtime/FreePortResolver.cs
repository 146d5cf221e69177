namespace Dordator.Client.Runtime;

/// <summary>Checks ports in use against the ports a change must keep free.</summary>
internal static class FreePortResolver
{
    /// <summary>Throws when a port in <paramref name="busy"/> breaks one of <paramref name="rules"/>.</summary>
    internal static void Resolve(IReadOnlySet<int> busy, IReadOnlyList<Func<int, bool>> rules)
    {
        foreach (var port in busy)
            if (!rules.All(rule => rule(port)))
                throw new InvalidOperationException("Port " + port + " is in use.");
    }
}

namespace Dordator.Client.UI;

/// <summary>Request headers by name (case-insensitive), the last value set for a name winning.</summary>
public sealed class RequestHeaders : IEnumerable<KeyValuePair<string, string>>
{
    private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

    public void Set(string name, string value) => values[name] = value;

    public void Remove(string name) => values.Remove(name);

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => values.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

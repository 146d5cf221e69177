namespace Dordator.Client.UI;

/// <summary>
/// A name and a secret that the settings dialog compares and hands on; Dispose forgets both, so a
/// handle that is done with no longer holds the secret.
/// </summary>
public sealed class Credential(string name, string value) : IDisposable
{
    public string Name { get; private set; } = name;
    public string Value { get; internal set; } = value;

    public void Dispose()
    {
        Name = string.Empty;
        Value = string.Empty;
    }
}

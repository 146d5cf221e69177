namespace Dordator.Client.UI;

/// <summary>The settings dialog's password, held as a credential handle of its own.</summary>
public sealed class PasswordEntry
{
    public Credential Handle { get; private set; } = new(string.Empty, string.Empty);

    public string Value
    {
        get => Handle.Value;
        set => Handle.Value = value;
    }

    /// <summary>Takes a copy of another handle, so disposing either leaves the other intact.</summary>
    public void Assign(Credential handle) => Handle = new Credential(handle.Name, handle.Value);

    public void DestroyAssigned() => Handle.Dispose();
}

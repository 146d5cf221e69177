namespace Dordator.Client.UI;

/// <summary>The profile's configured chains as handles, taken to see whether an edit changed them.</summary>
public sealed class ChainUrlSnapshot(Credential[]? protectedUrls)
{
    public bool Succeeded => ProtectedUrls is not null;
    public Credential[]? ProtectedUrls { get; private set; } = protectedUrls;

    public void Destroy()
    {
        if (ProtectedUrls is { } urls) CredentialHandling.DestroyTracked(urls);
        ProtectedUrls = null;
    }
}

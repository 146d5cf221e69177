namespace Dordator.Client.UI;

/// <summary>Hands credential handles to a callback, and replaces and destroys them.</summary>
public static class CredentialHandling
{
    public static T Reveal<T>(Credential handle, Func<Credential, T> use) => use(handle);

    public static T Reveal<T>(Credential handle, Func<string, T> use) => use(handle.Value);

    public static void ReuseProtected(string value, Action<string> use) => use(value);

    /// <summary>Puts a new handle in place of the old one, which is destroyed unless it is the same.</summary>
    public static bool ReplaceHandle(ref Credential? target, Credential? value)
    {
        if (!ReferenceEquals(target, value)) target?.Dispose();
        target = value;
        return value is not null;
    }

    public static void DestroyTracked(IEnumerable<Credential> handles)
    {
        foreach (Credential handle in handles) handle.Dispose();
    }

    /// <summary>Destroys the handles taken to compare a proxy source before and after an edit.</summary>
    public static void DestroyComparisonCredentials(ActiveProxySource source, Credential? credential, string url)
    {
        credential?.Dispose();
        DestroyTracked(source.SecurityHandles);
        source.SecurityHandles.Clear();
        source.TransientKeys.Clear();
    }
}

namespace Dordator.Client.UI;

/// <summary>Reads, compares and writes the secret of a credential handle.</summary>
public static class HandleComparison
{
    public static T RevealText<T>(Credential handle, Func<string, T> use) => use(handle.Value);

    /// <summary>Two handles are equal when both exist and their secrets match ordinally.</summary>
    public static bool Equal(Credential? first, Credential? second) =>
        first is not null && second is not null && string.Equals(first.Value, second.Value, StringComparison.Ordinal);

    /// <summary>Writes a secret into a handle; a missing text is refused.</summary>
    public static bool AssignText(Credential handle, string? text)
    {
        if (text is null) return false;
        handle.Value = text;
        return true;
    }
}

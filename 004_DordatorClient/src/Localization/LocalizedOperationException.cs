namespace Dordator.Client.Localization;

/// <summary>
/// Error type that reports a local message key through ILocalizedError.
/// </summary>
internal sealed class LocalizedOperationException : InvalidOperationException, ILocalizedError
{
    public string? LocalMessageKey { get; }

    /// <summary>The message is the key's text in the UI language; the key stays for the caller.</summary>
    internal LocalizedOperationException(string localMessageKey) : base(L.T(localMessageKey)) =>
        LocalMessageKey = localMessageKey;
}

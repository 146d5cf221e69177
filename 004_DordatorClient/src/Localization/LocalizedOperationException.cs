namespace Dordator.Client.Localization;

/// <summary>
/// Error type that reports a local message key through ILocalizedError.
/// </summary>
internal sealed class LocalizedOperationException : InvalidOperationException, ILocalizedError
{
    public string? LocalMessageKey { get; }
}

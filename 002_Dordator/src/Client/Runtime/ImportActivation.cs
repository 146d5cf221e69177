namespace Dordator.Client.Runtime;

/// <summary>Typed input-conduct discriminator.</summary>
/// <param name="Kind">Source classification.</param>
/// <param name="Value">Source payload after process decoding.</param>
/// <param name="SuggestedName">Optional name inferred from an import wrapper.</param>
public sealed record ImportActivation(
    ImportActivationKind Kind,
    string Value,
    string? SuggestedName = null)
{
    /// <summary>
    /// Overridden so that logging a request never prints its payload or name.
    /// </summary>
    public override string ToString() => nameof(ImportActivation);
}

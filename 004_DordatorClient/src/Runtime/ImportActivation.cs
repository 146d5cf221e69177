/*
 * Immutable record holding an activation kind, its value and an optional suggested name.
 */
namespace Dordator.Client.Runtime;

public sealed record ImportActivation(
    ImportActivationKind Kind, string Value, string? SuggestedName = null);

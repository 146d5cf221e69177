/*
 * Immutable records describing a profile import's outcome: per-line failures, a summary of counts,
 * warnings and whether it completed.
 */
namespace Dordator.Client.UI;

public sealed record ProfileImportFailure(int LineNumber, string Reason);

public sealed record ManualShareSummary(
    int ImportedNodeCount,
    int RejectedLineCount,
    IReadOnlyList<ProfileImportFailure> Failures,
    bool DecodedBase64);

public sealed record ProfileImportResult(
    Guid RequestId,
    string AccountIdentity,
    string ProfileId,
    ManualShareSummary Summary,
    IReadOnlyList<string> Warnings,
    bool Completed)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set in an object initializer or a
    /// with-expression.
    /// </summary>
    public bool ReusedExisting { get; init; }
}

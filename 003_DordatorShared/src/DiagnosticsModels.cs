/*
 * Defines the diagnostic records that a snapshot collects into one event list, and an exception
 * that carries a diagnostic failure code and an optional native error code through normal
 * exception flow.
 */
namespace Dordator.Shared;
public sealed record DiagnosticEvent(DateTimeOffset Utc, DiagnosticEventKind Kind, DiagnosticCategory Category = DiagnosticCategory.None, DiagnosticFailureCode Failure = DiagnosticFailureCode.None, int? NativeCode = null);
public sealed record DiagnosticSnapshot(bool JournalAvailable, bool PreviousSessionIncomplete, IReadOnlyList<DiagnosticEvent> Events);
public sealed class ConnectionFailureException : InvalidOperationException {
    public DiagnosticFailureCode FailureCode { get; }
    public int? NativeCode { get; }
    public ConnectionFailureException(DiagnosticFailureCode failureCode, string message, int? nativeCode = null, Exception? innerException = null) : base(message, innerException) {
        // Any code that is not a defined member, or that is None, is stored as Unknown, so
        // catchers always see a real failure code; (DiagnosticFailureCode)999 ends up as Unknown.
        FailureCode = Enum.IsDefined(failureCode) && failureCode != DiagnosticFailureCode.None ? failureCode : DiagnosticFailureCode.Unknown;
        NativeCode = nativeCode;
    }
}

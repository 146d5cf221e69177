namespace Dordator.Client.Runtime;

/// <summary>
/// What the notification center shows at one moment: the history, newest first, the system
/// notification state and the last history and system errors.
/// </summary>
public sealed record ScriptNotificationSnapshot(
    IReadOnlyList<ScriptNotificationRecord> Records,
    ScriptNotificationSystemState SystemState,
    string? HistoryError,
    string? SystemError,
    bool IsLoaded)
{
    /// <summary>Before the history is loaded.</summary>
    public static ScriptNotificationSnapshot Empty { get; } =
        new([], ScriptNotificationSystemState.Unknown, null, null, false);

    /// <summary>Records whose attached image is being downloaded.</summary>
    public IReadOnlyList<Guid> LoadingMediaIds { get; init; } = [];
}

namespace Dordator.Client.Runtime;

/// <summary>Orders a fresh connection start after the settings change it depends on.</summary>
internal static class FreshConnectionStartCoordinator
{
    /// <summary>
    /// Waits for <paramref name="change"/> to commit, then starts the connection; a change that
    /// fails ends here with its error and starts nothing.
    /// </summary>
    internal static async Task StartSequentiallyAfterCommittedChangeAsync(Task change, FreshConnectionStartDraft draft,
        Func<CancellationToken, Task> connect)
    {
        ArgumentNullException.ThrowIfNull(draft);
        await change.ConfigureAwait(true);
        await connect(CancellationToken.None).ConfigureAwait(true);
    }
}

namespace Dordator.Client.Runtime;

/// <summary>
/// The rewrite settings file as it stood before a commit: <see cref="Restore"/> puts it back,
/// <see cref="AfterDurable"/> says the commit holds. <see cref="RemovedLegacy"/> tells that the
/// preparation removed copies an interrupted earlier save left.
/// </summary>
internal sealed class RuntimeSettingsCommitPreparation(string path, byte[]? previous, bool removedLegacy, Action durable)
{
    private bool settled;

    internal bool RemovedLegacy { get; } = removedLegacy;

    internal void AfterDurable()
    {
        if (settled) return;
        settled = true;
        durable();
    }

    internal void Restore()
    {
        if (settled) return;
        settled = true;
        if (previous is null) File.Delete(path);
        else File.WriteAllBytes(path, previous);
    }
}

/*
 * Immutable result of an update check; FullVersion joins Version and Build with a separator, and
 * ToString reports only the three flags.
 */
namespace Dordator.Client.Runtime;

public sealed record WindowsUpdateStatus(bool Enabled, bool HasUpdate, bool CanInstall, string Version,
    string Build, IReadOnlyList<string> Notes, string Message)
{
    public string FullVersion => Version + baa.dli.wc() + Build;

    public override string ToString() =>
        baa.dli.aoF() + Enabled + baa.dli.aof() + HasUpdate + baa.dli.aoG() + CanInstall + baa.dli.aeF();
}

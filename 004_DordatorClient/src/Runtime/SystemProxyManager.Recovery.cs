using System.Security.Cryptography;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// Recovery of a proxy setting that a session left behind: the journal stands for it, and its
/// ticket (derived from the journal's bytes) names exactly that journal, so a recovery confirmed
/// against one journal never acts on another.
/// </summary>
internal sealed partial class SystemProxyManager
{
    /// <summary>The folder that holds the journal.</summary>
    internal string RecoveryDirectory => directory;

    /// <summary>Checks, before the proxy is handed over, that the core listening on the port is this client's.</summary>
    internal Func<int, CancellationToken, Task<bool>>? VerifyOrdinaryProxy { get; set; }

    /// <summary>The ticket of the current journal (32 hex digits), or null without one.</summary>
    internal string? RecoveryTicket
    {
        get
        {
            try
            {
                var bytes = File.ReadAllBytes(JournalPath);
                return new Guid(SHA256.HashData(bytes).AsSpan(0, 16)).ToString("N");
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
        }
    }

    /// <summary>Forgets the journal once its recovery is committed; the logon entry goes with it.</summary>
    internal void DiscardRecoveryTicket()
    {
        File.Delete(JournalPath);
        SetLogonRegistration(false);
    }

    /// <summary>Leaves the journal and keeps the logon entry, so the next run puts the setting back.</summary>
    internal void CleanupOnNextRun()
    {
        if (HasRecoveryJournal) SetLogonRegistration(true);
    }

    /// <summary>Puts back the recorded setting off the calling thread.</summary>
    internal Task RunRecoveryAsync(CancellationToken ct) => Task.Run(Restore, ct);

    /// <summary>
    /// The restore of a stop: the failure, if any, and whether a journal is left for a later
    /// recovery.
    /// </summary>
    internal (Exception? Failure, bool RetainRecovery) RestoreForStop()
    {
        try
        {
            Restore(true);
            return (null, false);
        }
        catch (Exception error) when (IsRecoveryFailure(error))
        {
            return (error, HasRecoveryJournal);
        }
    }

    /// <summary>
    /// Retries the restore for a journal that points at <paramref name="port"/>; false when the
    /// journal names another port or the setting is still not back.
    /// </summary>
    internal bool RetryRecoveredClose(int port)
    {
        if (Port != port) return false;
        Restore();
        return !HasRecoveryJournal;
    }

    /// <summary>
    /// Points the journal and the proxy at a listener the service keeps after the stop; false
    /// when the setting cannot be written.
    /// </summary>
    internal bool RetainListener(int port)
    {
        try
        {
            Enable(port, CancellationToken.None);
            return true;
        }
        catch (Exception error) when (IsRecoveryFailure(error)) { return false; }
    }

    /// <summary>
    /// The user turned the system proxy off while the core still listens: the recorded setting is
    /// put back if the proxy still shows what the client applied; then the journal and the logon
    /// entry go.
    /// </summary>
    internal void Disable()
    {
        if (ReadLease() is { } lease && SameProxy(Read(), lease.Applied))
        {
            try { Write(lease.Before); }
            catch (Exception error) when (IsRecoveryFailure(error) && error is not SystemProxyApplyException)
            {
                throw new SystemProxyApplyException(error);
            }
        }
        File.Delete(JournalPath);
        SetLogonRegistration(false);
    }

    /// <summary>Points the proxy at this client's port, taking over a journal an earlier run left.</summary>
    internal void TakeOver(int port, CancellationToken ct) => Enable(port, ct);

    /// <summary>What the user's proxy shows against the client's port.</summary>
    internal SystemProxyObservation Probe(int port, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return InspectSession(port);
    }

    /// <summary>
    /// Active while the proxy points at the port, Changed when it points elsewhere, Retryable when
    /// it cannot be read.
    /// </summary>
    internal SystemProxyObservation InspectSession(int? port)
    {
        if (port is not (>= 1 and <= 65535)) return SystemProxyObservation.Unknown;
        try
        {
            var current = Read();
            return SameProxy(current, Target(port.Value, current))
                ? SystemProxyObservation.Active
                : SystemProxyObservation.Changed;
        }
        catch (Exception error) when (IsRecoveryFailure(error)) { return SystemProxyObservation.Retryable; }
    }

    /// <summary>The state of a journal left behind, with the ticket that ends it.</summary>
    internal ProxyRecoveryInfo InspectRecovery()
    {
        if (ReadLease() is not { } lease) return new(ProxyRecoveryKind.None, "");
        var ticket = RecoveryTicket;
        if (!SameProxy(Read(), lease.Applied))
            return new(ProxyRecoveryKind.Blocked, L.T(L.ProxyRecoveryChanged), ticket);
        if (Listening(lease.Applied))
            return new(ProxyRecoveryKind.Restorable, L.T(L.ProxyRecoveryListening), ticket);
        return new(ProxyRecoveryKind.Ready, L.T(L.ProxyRecoveryReady), ticket);
    }

    /// <summary>
    /// Ends the recovery that <paramref name="ticket"/> names: <paramref name="revoke"/> withdraws
    /// the launch resume, then the setting is put back (or, if the user changed it, left) and the
    /// journal goes.
    /// </summary>
    internal ProxyRecoveryInfo EndRecovery(string ticket, Action revoke, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!string.Equals(ticket, RecoveryTicket, StringComparison.Ordinal))
            throw new OperationCanceledException(L.T(L.ProxyRecoveryCancelled), ct);
        revoke();
        Restore();
        return InspectRecovery();
    }
}

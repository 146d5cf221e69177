/*
 * Holds the attachment status mapping, which throws on an undefined value, and the two helpers the
 * public operations start with.
 */
using System;
using System.Threading;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private static string AttachmentText(ScriptNotificationAttachmentStatus value) => value switch
    {
        ScriptNotificationAttachmentStatus.NotLoaded => AttachmentNotLoaded,
        ScriptNotificationAttachmentStatus.Loading => AttachmentLoading,
        ScriptNotificationAttachmentStatus.Ready => AttachmentReady,
        ScriptNotificationAttachmentStatus.Cancelled => AttachmentCancelled,
        ScriptNotificationAttachmentStatus.Unavailable => AttachmentUnavailable,
        ScriptNotificationAttachmentStatus.Failed => AttachmentFailed,
        ScriptNotificationAttachmentStatus.Submitted => AttachmentSubmitted,
        ScriptNotificationAttachmentStatus.Rejected => AttachmentRejected,
        ScriptNotificationAttachmentStatus.Interrupted => AttachmentInterrupted,
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// Checks disposing and increments the count under the lock DisposeAsync uses, so an operation
    /// is either counted before the drain is decided or rejected; each result must be disposed
    /// exactly once.
    /// </summary>
    private ScriptNotificationCenter.Activity Enter()
    {
        lock (lifetimeGate)
        {
            ObjectDisposedException.ThrowIf(disposing, this);
            activeOperations++;
            return new(this);
        }
    }

    /// <summary>
    /// Cancelled by either the caller or shutdown; callers dispose the returned source with using.
    /// </summary>
    private CancellationTokenSource Linked(CancellationToken ct) =>
        CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
}

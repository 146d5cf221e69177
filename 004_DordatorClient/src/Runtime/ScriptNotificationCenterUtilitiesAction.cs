/*
 * Maps each action result to its stored text. An undefined value throws
 * ArgumentOutOfRangeException; from SetActionResultAsync it surfaces inside the update, where
 * historyGate is still released by the finally.
 */
using System;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private static string ActionText(ScriptNotificationActionResult value) => value switch
    {
        ScriptNotificationActionResult.Copied => ActionCopied,
        ScriptNotificationActionResult.CopyFailed => ActionCopyFailed,
        ScriptNotificationActionResult.OpenRequested => ActionOpenRequested,
        ScriptNotificationActionResult.OpenFailed => ActionOpenFailed,
        ScriptNotificationActionResult.MediaOpenRequested => ActionMediaOpenRequested,
        ScriptNotificationActionResult.MediaOpenFailed => ActionMediaOpenFailed,
        ScriptNotificationActionResult.Invalid => ActionInvalid,
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
}

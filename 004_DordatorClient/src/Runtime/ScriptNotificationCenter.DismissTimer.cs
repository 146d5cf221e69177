/*
 * Pairs a record's dismiss deadline with the source that cancels its countdown.
 */
using System;
using System.Threading;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private sealed record DismissTimer(DateTimeOffset Deadline, CancellationTokenSource Cancellation);
}

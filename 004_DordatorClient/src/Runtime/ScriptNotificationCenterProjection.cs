/*
 * Publish copies records and loading ids into read-only arrays, so a snapshot never changes
 * afterwards; callers hold historyGate. Notify raises Changed synchronously.
 */
using System;
using System.Linq;
using System.Threading;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private void Publish()
    {
        Volatile.Write(ref snapshot, new ScriptNotificationSnapshot(
            Array.AsReadOnly(records.ToArray()), systemState, historyError, systemError, loaded)
        {
            LoadingMediaIds = Array.AsReadOnly(loadingMediaIds.ToArray())
        });
    }

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);
}

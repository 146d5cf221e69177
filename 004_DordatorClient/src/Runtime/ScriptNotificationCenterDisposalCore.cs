/*
 * Finishes shutdown in a fixed order: cancel stopping, wait for active operations, cancel
 * remaining timers and mark loading attachments Interrupted, await the timer tasks, then run one
 * last uncancellable drain of queued system removals.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private async Task DisposeCoreAsync()
    {
        stopping.Cancel();
        // By now every activity has been disposed, so no public operation is still running.
        await operationsDrained!.Task;
        await historyGate.WaitAsync(CancellationToken.None);
        try
        {
            foreach (var id in dismissTimers.Keys.ToArray())
                CancelDismiss(id);
            if (loadingMediaIds.Count > 0)
            {
                foreach (var record in records.Where(r => loadingMediaIds.Contains(r.Id)).ToArray())
                {
                    Replace(record with
                    {
                        AttachmentStatus = AttachmentText(ScriptNotificationAttachmentStatus.Interrupted)
                    });
                }

                loadingMediaIds.Clear();
                await PersistAsync();
                Publish();
            }
        }
        finally
        {
            historyGate.Release();
        }

        Task[] tasks;
        lock (lifetimeGate)
        {
            // Copied under lifetimeGate because finishing tasks remove themselves from the set.
            tasks = timerTasks.ToArray();
        }

        await Task.WhenAll(tasks);

        await platformGate.WaitAsync(CancellationToken.None);
        try
        {
            await DrainRemovalsAsync(CancellationToken.None);
        }
        finally
        {
            platformGate.Release();
        }

        Notify();
    }
}

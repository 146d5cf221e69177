/*
 * Saves all records without cancellation and reports only through historyError; callers hold
 * historyGate and publish afterwards. A write-blocked store is skipped with ReadError.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private async Task PersistAsync()
    {
        if (store.IsWriteBlocked)
        {
            historyError = ReadError;
            return;
        }
        try
        {
            await store.SaveAsync(records, CancellationToken.None);
            historyError = null;
        }
        catch
        {
            historyError = store.IsWriteBlocked ? ReadError : SaveError;
        }
    }
}

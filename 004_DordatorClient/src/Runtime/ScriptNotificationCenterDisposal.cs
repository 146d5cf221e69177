/*
 * Starts shutdown once: Enter then rejects new work, the drain signal completes at once when
 * nothing is running, and DisposeCoreAsync runs on the thread pool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    /// <summary>等待进行中的操作结束后关闭资源；重复调用返回同一关闭任务。</summary>
    public ValueTask DisposeAsync()
    {
        lock (lifetimeGate)
        {
            if (disposal is not null)
                return new ValueTask(disposal);
            disposing = true;
            // Asynchronous continuations keep shutdown from resuming inside Activity.Dispose while
            // lifetimeGate is held.
            operationsDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (activeOperations == 0)
                operationsDrained.SetResult();
            disposal = Task.Run(() => DisposeCoreAsync(), CancellationToken.None);
            return new ValueTask(disposal);
        }
    }
}

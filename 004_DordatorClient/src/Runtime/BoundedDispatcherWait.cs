/*
 * Runs a nested dispatcher frame until the task finishes or the budget expires, so the UI thread
 * keeps pumping messages while it waits. It returns false on timeout. Otherwise it rethrows any
 * task failure and returns true.
 */
using System.Windows.Threading;

namespace Dordator.Client.Runtime;

internal static class BoundedDispatcherWait
{
    internal static bool Complete(Task task, TimeSpan budget)
    {
        if (!task.IsCompleted)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            var frame = new DispatcherFrame();
            var expiry = new DispatcherTimer(DispatcherPriority.Send, dispatcher) { Interval = budget };
            expiry.Tick += (_, _) => frame.Continue = false;
            // The frame is ended on the dispatcher thread, and this step is skipped once shutdown
            // has begun.
            _ = task.ContinueWith(_ =>
            {
                if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(DispatcherPriority.Send, () => frame.Continue = false);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            expiry.Start();
            try
            {
                Dispatcher.PushFrame(frame);
            }
            finally
            {
                expiry.Stop();
            }
        }
        if (!task.IsCompleted) return false;
        task.GetAwaiter().GetResult();
        return true;
    }
}

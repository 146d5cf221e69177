/*
 * Counts one running public operation; disposing it decrements the count and releases waiting
 * disposal once shutdown has begun and none remain.
 */
using System;

namespace Dordator.Client.Runtime;

internal sealed partial class ScriptNotificationCenter
{
    private sealed class Activity(ScriptNotificationCenter owner) : IDisposable
    {
        public void Dispose()
        {
            lock (owner.lifetimeGate)
            {
                owner.activeOperations--;
                if (owner.disposing && owner.activeOperations == 0)
                    owner.operationsDrained?.TrySetResult();
            }
        }
    }
}

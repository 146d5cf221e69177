/*
 * Enforces a 60-second cooldown per key after a verification is sent: Sent stamps a monotonic
 * timestamp, Remaining derives the time left, and Deadlines turns live entries into wall-clock
 * deadlines while pruning expired ones.
 */
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
}

internal sealed class VerificationCooldown
{
    private readonly TimeProvider time;
    private readonly Dictionary<string, long> sentAt;

    public VerificationCooldown(TimeProvider? clock = null)
    {
        time = clock ?? TimeProvider.System;
        sentAt = [];
    }

    public TimeSpan Remaining(string key)
    {
        if (!sentAt.TryGetValue(key, out long started))
        {
            return TimeSpan.Zero;
        }

        // Example: sent 15 s ago gives 45 s; past 60 s it clamps to zero.
        return TimeSpan.FromSeconds(Math.Max(0, 60 - time.GetElapsedTime(started).TotalSeconds));
    }

    public void Sent(string key)
    {
        // Sending again restarts the window.
        sentAt[key] = time.GetTimestamp();
    }

    public Dictionary<string, DateTimeOffset> Deadlines()
    {
        Dictionary<string, DateTimeOffset> deadlines = [];
        DateTimeOffset now = time.GetUtcNow();
        // Keys are copied first so expired entries can be removed mid-loop.
        foreach (string key in sentAt.Keys.ToArray())
        {
            TimeSpan remaining = Remaining(key);
            if (remaining > TimeSpan.Zero)
            {
                deadlines[key] = now + remaining;
            }
            else
            {
                sentAt.Remove(key);
            }
        }

        return deadlines;
    }
}

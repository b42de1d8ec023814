/*
 * Keeps each user's lookup times in a queue and refuses a lookup once that user already has 30
 * within the last ten minutes.
 */
using System.Collections.Concurrent;

namespace CustomerPortal.Services.Woz;

/// <summary>
/// Per-user limit on WOZ lookups within a sliding time window.
/// </summary>
public sealed class WozThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    public const int PerUser = 30;

    private readonly TimeProvider _clock;

    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> _recent = new();

    public WozThrottle(TimeProvider clock) { _clock = clock; }

    public bool TryTake(string user)
    {
        var now = _clock.GetUtcNow();
        var queue = _recent.GetOrAdd(user, _ => new Queue<DateTimeOffset>());
        // The dictionary guards only its own map, so the queue inside needs this lock.
        lock (queue)
        {
            while (queue.Count > 0 && now - queue.Peek() > Window)
                queue.Dequeue();
            // Refused calls are not enqueued, so retrying does not lengthen the block.
            if (queue.Count >= PerUser)
                return false;
            queue.Enqueue(now);
            return true;
        }
    }
}

/*
 * Keeps the timestamps of accepted searches in a queue to form a one-minute sliding window.
 * TryAcquire drops entries a minute old or older, then either admits the search or reports the
 * wait.
 */
namespace CyroLin.Kiosk.Core;

/// <summary>
/// Per-kiosk search-rate guard (`spec/08` §8.7.3, `spec/06` §6.5.2). The backend rate-limits search by
/// IP — which is one shared address at a venue — so a kiosk must slow itself down rather than trip the
/// limiter and lock out every other station. Pure sliding window.
/// </summary>
public sealed class SearchRateLimiter
{
    /// <summary>Searches allowed per minute from this kiosk.</summary>
    public int PerMinute { get; set; } = 20;

    readonly Queue<DateTime> _accepted = new();

    /// <summary>Records a search if there is capacity, otherwise reports how long to wait.</summary>
    public bool TryAcquire(DateTime now, out int waitSeconds)
    {
        while (_accepted.Count > 0 && now - _accepted.Peek() >= TimeSpan.FromMinutes(1)) _accepted.Dequeue();
        // A PerMinute of 0 or below is treated as 1.
        if (_accepted.Count >= Math.Max(1, PerMinute))
        {
            // The wait is how long until the oldest entry ages out, rounded up. If the oldest
            // entry is 42.3 s old, the wait is ceil(17.7) = 18.
            waitSeconds = (int)Math.Ceiling(60 - (now - _accepted.Peek()).TotalSeconds);
            return false;
        }
        _accepted.Enqueue(now);
        waitSeconds = 0;
        return true;
    }
}

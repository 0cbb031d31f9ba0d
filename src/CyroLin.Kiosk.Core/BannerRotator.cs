/*
 * Holds the banner list, sorted by Order then Id, with a current index and the time the current
 * slide appeared. Load replaces the list whenever banners are refreshed. The caller's timer calls
 * Tick, which moves to the next slide once IntervalSeconds have passed.
 */
namespace CyroLin.Kiosk.Core;

/// <summary>Stepping logic for the print-area banner loop (`spec/08` §8.4.5). The UI drives it from a
/// timer; clock and interval are parameters so the stepping logic stays independent of the UI.</summary>
public sealed class BannerRotator
{
    List<BannerInfo> _items = new();
    DateTime _shownAt;

    public int Index { get; private set; }
    public int IntervalSeconds { get; private set; } = 5;
    public IReadOnlyList<BannerInfo> Items => _items;
    /// <summary>
    /// The modulo keeps the index inside the list even if the list is shorter than Index suggests.
    /// </summary>
    public BannerInfo? Current => _items.Count == 0 ? null : _items[Index % _items.Count];
    public bool HasItems => _items.Count > 0;

    public void Load(IEnumerable<BannerInfo> items, int intervalSeconds, DateTime now)
    {
        var sorted = (items ?? Enumerable.Empty<BannerInfo>()).OrderBy(b => b.Order).ThenBy(b => b.Id).ToList();
        // Reloading the same Ids in the same order keeps the position and the slide timer, so a
        // periodic refresh does not restart the loop.
        bool same = sorted.Select(b => b.Id).SequenceEqual(_items.Select(b => b.Id));
        _items = sorted;
        // Zero or negative becomes 5, and other values are clamped to 3–15: 20 becomes 15 and 1
        // becomes 3.
        IntervalSeconds = Math.Clamp(intervalSeconds <= 0 ? 5 : intervalSeconds, 3, 15);
        if (!same) { Index = 0; _shownAt = now; }
    }

    /// <summary>Advances once the interval has elapsed. True when the slide changed.</summary>
    public bool Tick(DateTime now)
    {
        // With fewer than two banners there is nothing to rotate, so Tick never reports a change.
        if (_items.Count < 2) return false;
        if ((now - _shownAt).TotalSeconds < IntervalSeconds) return false;
        Index = (Index + 1) % _items.Count;
        _shownAt = now;
        return true;
    }
}

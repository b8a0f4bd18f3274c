namespace Galsaria.Core;

/// <summary>
/// Which entries a menu shows and how they sort. Kept separate from what the entry
/// does when invoked, so a different arrangement can be applied without touching the
/// command that builds it.
/// </summary>
public sealed class MenuArrangement<T>
{
    const int NumberedCount = 9;            // 1–9
    readonly List<T> _shown;

    public MenuArrangement(IReadOnlyList<T> all, IEnumerable<T> shown)
    {
        All = all;
        _shown = shown.Where(all.Contains).Distinct().ToList();   // persisted ids may outlive the reference list
    }

    public IReadOnlyList<T> All { get; }

    public IReadOnlyList<T> Shown => _shown;

    public IReadOnlyList<T> Hidden => [.. All.Where(item => !IsShown(item))];

    public bool IsShown(T item) => _shown.Contains(item);

    /// <summary>The digit that invokes <paramref name="item"/>, or null if it is unnumbered.</summary>
    public int? NumberKey(T item)
    {
        var at = _shown.IndexOf(item);
        // Only the first nine shown entries get digits: index 0 is 1, index 8 is 9, index 9 and
        // beyond get null.
        return at < 0 || at >= NumberedCount ? null : at + 1;
    }

    public void SetShown(T item, bool isShown)
    {
        if (!isShown)
        {
            _shown.Remove(item);
            return;
        }
        // Items outside All are ignored. A newly shown item is appended, so it takes the next
        // number while fewer than nine are shown.
        if (All.Contains(item) && !IsShown(item)) _shown.Add(item);
    }

    /// <summary>Returns a copy with <paramref name="item"/> shown or hidden, leaving this one untouched.</summary>
    public MenuArrangement<T> With(T item, bool isShown)
    {
        // The constructor builds a new list, so the copy never shares _shown with this instance.
        var copy = new MenuArrangement<T>(All, _shown);
        copy.SetShown(item, isShown);
        return copy;
    }

    /// <summary>Returns a copy with <paramref name="item"/> moved by <paramref name="offset"/> places among the shown ones.</summary>
    public MenuArrangement<T> Moved(T item, int offset)
    {
        var copy = new MenuArrangement<T>(All, _shown);
        copy.Move(item, offset);
        return copy;
    }

    public void Move(T item, int offset)
    {
        var at = _shown.IndexOf(item);
        var to = at + offset;
        // Out-of-range moves do nothing rather than clamp. The two positions are swapped, so for
        // an offset beyond one the items between stay put.
        if (at < 0 || to < 0 || to >= _shown.Count) return;
        (_shown[at], _shown[to]) = (_shown[to], _shown[at]);
    }
}

namespace CyvaNia;

/// <summary>
/// Gates heading orders to one per sim window. The first heading offered in a new window may be
/// sent at once; further headings in the same window are parked (the latest replaces any older
/// parked one) and released by <see cref="TryFlush"/> once the clock reaches a later window.
/// All counters are exposed for tests.
/// </summary>
public sealed class HeadingOrderRate
{
    /// <summary>
    /// long.MinValue makes any window, even a negative one, count as later.
    /// </summary>
    private const long NoWindow = long.MinValue;

    private bool _pending;
    private double _pendingHeading;

    public int Released { get; private set; }
    public int Coalesced { get; private set; }
    public bool HasPending => _pending;

    /// The last window a heading was released in; `NoWindow` until the first, so the very
    /// first heading always goes out.
    private long _usedWindow = NoWindow;

    /// Decide one produced heading: returns whether it may be sent now (marking the window as
    /// used). `false` means the heading is parked, replacing any older parked one.
    public bool Offer(long window, double heading)
    {
        // Strictly later only: a second offer in the same window is parked.
        if (window > _usedWindow)
        {
            _usedWindow = window;
            // A fresh release drops any parked heading; the new one supersedes it.
            _pending = false;
            Released++;
            return true;
        }
        // Example: Offer(5, 10) sends; Offer(5, 20) parks 20; TryFlush(5) holds; TryFlush(6)
        // releases 20.
        _pending = true;
        _pendingHeading = heading;
        Coalesced++;
        return false;
    }

    /// Release the parked heading once the clock has moved past the used window: carries
    /// exactly once per window; an unreached window keeps it parked.
    public bool TryFlush(long window, out double heading)
    {
        // With nothing released the out value is 0.0, which callers must not treat as a heading.
        if (!_pending || window <= _usedWindow) { heading = 0.0; return false; }
        _usedWindow = window;
        _pending = false;
        heading = _pendingHeading;
        Released++;
        return true;
    }
}

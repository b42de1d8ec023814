namespace CustomerPortal.Services;

// The staff sign-in restrictions, cached just long enough that a request costs nothing while
// staying short enough that a change on the admin page takes effect in seconds on every worker.
// Written by the admin page and every request reads through it.
public sealed class StaffAccessCache
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(10);

    (StaffAccessSettings Settings, DateTimeOffset At)? _entry;

    // The settings if the last load is still fresh at `now`; null when there is none or it has aged out.
    public StaffAccessSettings? Get(DateTimeOffset now)
    {
        var entry = _entry;
        // An entry whose time is later than now (for example after a clock step back) counts as
        // stale, so such a skew can never keep settings alive past the 10 seconds.
        return entry is { } value && now - value.At < Lifetime && now >= value.At ? value.Settings : null;
    }

    /// <summary>
    /// The settings and their time are stored together as one value, so a reader never sees new
    /// settings paired with an old time.
    /// </summary>
    public void Set(StaffAccessSettings settings, DateTimeOffset now) => _entry = (settings, now);

    // Dropped where no load exists to share: a restriction can never be acted on from a stale copy.
    public void Clear() => _entry = null;
}

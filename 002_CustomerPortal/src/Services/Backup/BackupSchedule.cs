namespace CustomerPortal.Services.Backup;

public static class BackupSchedule
{
    public static DateTimeOffset NextRun(DateTimeOffset localNow, TimeOnly at, DateOnly? lastRunDay)
    {
        // localNow.DateTime is the local clock time, so "today" is the caller's local date.
        var today = DateOnly.FromDateTime(localNow.DateTime);
        var todayRun = new DateTimeOffset(today.ToDateTime(at), localNow.Offset);
        // If there was no run today, it is due now when the set time has passed, and otherwise at
        // that time.
        if (lastRunDay != today)
            return todayRun <= localNow ? localNow : todayRun;  // missed runs don't queue up; one run per day is enough
        // Already run today, so the next run is at the same time tomorrow.
        return new DateTimeOffset(today.AddDays(1).ToDateTime(at), localNow.Offset);
    }

    public static bool IsDue(DateTimeOffset localNow, TimeOnly at, DateOnly? lastRunDay) =>
        NextRun(localNow, at, lastRunDay) <= localNow;

    /// <summary>The start of the current hourly slot, if any: between <paramref name="from"/> and <paramref name="until"/> on a working day. On a weekend, outside that window, or when <paramref name="until"/> lies before <paramref name="from"/>, there is none.</summary>
    public static DateTimeOffset? HourlySlot(DateTimeOffset localNow, TimeOnly from, TimeOnly until)
    {
        if (localNow.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || until < from)
            return null;
        var time = TimeOnly.FromDateTime(localNow.DateTime);
        if (time < from)
            return null;
        // Slots start at `from` and every whole hour after it. Example: from 08:30, now 10:45 →
        // 2.25 h, floored to 2 → slot 10:30.
        var start = from.Add(TimeSpan.FromHours(Math.Floor((time - from).TotalHours)));
        // A slot may start exactly at `until`, but never later.
        if (start > until)
            return null;
        return new DateTimeOffset(DateOnly.FromDateTime(localNow.DateTime).ToDateTime(start), localNow.Offset);
    }

    /// <summary>Identifies an hourly slot, so each slot is backed up only once (see <see cref="NextHourly"/>).</summary>
    public static string SlotKey(DateTimeOffset slot) => slot.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>When the next hourly backup is due — right now if the current slot has not been backed up yet (<paramref name="lastSlot"/> compared against this slot decides), otherwise the first slot start after <paramref name="localNow"/>. Searches up to eight days ahead, so a run of weekend days is no hang; beyond that there is nothing.</summary>
    public static DateTimeOffset? NextHourly(DateTimeOffset localNow, TimeOnly from, TimeOnly until, string? lastSlot)
    {
        if (until < from)
            return null;  // a window across midnight has no slots (see HourlySlot)
        // The current slot counts as done only when its key equals lastSlot, so a null lastSlot
        // makes an open slot due at once.
        if (HourlySlot(localNow, from, until) is { } current && SlotKey(current) != lastSlot)
            return localNow;
        var date = DateOnly.FromDateTime(localNow.DateTime);  // today first
        for (var day = 0; day < 8; day++)
        {
            for (var time = from; ; time = time.Add(TimeSpan.FromHours(1)))  // the window's own hours, in order — stops at `until` and at midnight (TimeOnly.Add wraps around)
            {
                var next = new DateTimeOffset(date.ToDateTime(time), localNow.Offset);
                // HourlySlot rejects weekends and times outside the window, so those starts are
                // skipped.
                if (next > localNow && HourlySlot(next, from, until) is not null)
                    return next;
                // The second test catches TimeOnly wrapping past midnight, which would otherwise
                // loop forever.
                if (time.Add(TimeSpan.FromHours(1)) > until || time.Add(TimeSpan.FromHours(1)) < time)
                    break;
            }
            date = date.AddDays(1);
        }
        return null;
    }
}

using System.Globalization;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// Pure schedule arithmetic for the two timed jobs.
///
/// <para>The fetch runs once a day at a set time. If that time has already passed and today's
/// run has not happened yet, it is due at once rather than waiting a day. The digest runs once
/// a week on a set day and time.</para>
///
/// <para>Everything is decided from a day STAMP and an explicit `now`, so the whole schedule is
/// unit-testable with no service and no clock double.</para>
/// </summary>
public static class LawWatchSchedule
{
    /// <summary>The next fetch moment, local, from `now`.</summary>
    public static DateTimeOffset NextFetch(DateTimeOffset localNow, TimeOnly at, DateOnly? lastDay)
    {
        // The calendar day comes from the local wall clock in localNow, not UTC, so the day stamp
        // matches the offset the caller passes.
        var day = DateOnly.FromDateTime(localNow.DateTime);
        var todayAt = new DateTimeOffset(day.ToDateTime(at), localNow.Offset);

        // A null lastDay never equals today, so a job that has never run follows the catch-up
        // rule.
        if (lastDay != day)
            return todayAt <= localNow ? localNow : todayAt;   // catch-up the same day

        // already ran today → tomorrow
        var tomorrow = day.AddDays(1);
        return new DateTimeOffset(tomorrow.ToDateTime(at), localNow.Offset);
    }

    /// <summary>The most recent `day` at `at` that is not after `localNow`.</summary>
    public static DateTimeOffset LastSlot(DateTimeOffset localNow, DayOfWeek day, TimeOnly at)
    {
        var today = DateOnly.FromDateTime(localNow.DateTime);
        // Adding 7 before the modulo keeps the result in 0..6. Example: today Monday (1), day
        // Friday (5) gives (1-5+7)%7 = 3 days back.
        var back = ((int)today.DayOfWeek - (int)day + 7) % 7;
        var slot = new DateTimeOffset(today.AddDays(-back).ToDateTime(at), localNow.Offset);
        // When this week's slot is later today, the previous week's slot is the most recent one.
        return slot > localNow ? slot.AddDays(-7) : slot;      // this week's slot is still ahead
    }

    /// <summary>The moment the weekly digest is due, from `now`.</summary>
    public static DateTimeOffset NextDigest(
        DateTimeOffset localNow, DayOfWeek day, TimeOnly at, DateTimeOffset? lastRun)
    {
        // All digest timing is measured from the most recent slot, so a missed week is not carried
        // forward.
        var slot = LastSlot(localNow, day, at);

        // already sent for this slot → this slot is done, the next one is in 7 days.
        if (lastRun is not null && lastRun.Value >= slot)
            return slot.AddDays(7);

        // slot passed less than a day ago but unsent → due now.
        // slot passed longer ago → wait for the next one in 7 days.
        return localNow - slot < TimeSpan.FromDays(1) ? localNow : slot.AddDays(7);
    }

    /// <summary>
    /// This is true only on the catch-up path, where NextFetch returns localNow itself.
    /// </summary>
    public static bool FetchDue(DateTimeOffset localNow, TimeOnly at, DateOnly? lastDay)
        => NextFetch(localNow, at, lastDay) <= localNow;

    public static bool DigestDue(
        DateTimeOffset localNow, DayOfWeek day, TimeOnly at, DateTimeOffset? lastRun)
        => NextDigest(localNow, day, at, lastRun) <= localNow;

    /// <summary>
    /// Any input that is not exactly yyyy-MM-dd, including null or an empty string, gives null,
    /// which counts as never run.
    /// </summary>
    public static DateOnly? ParseDay(string? value)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var d)
            ? d : null;
}

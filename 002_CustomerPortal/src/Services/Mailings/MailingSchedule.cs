using CustomerPortal.Data;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Everything about <i>when</i> a mailing goes out. All the dates are entered in the time
/// zone of this application (<see cref="Zone"/>), and calculated
/// into UTC — the database holds UTC, which sorts and compares without any confusion. Saving
/// and reading the dates always run through here.
/// </summary>
public static class MailingSchedule
{
    /// <summary>The time zone of this application: the time zone of the server.</summary>
    public static TimeZoneInfo Zone => TimeZoneInfo.Local;

    /// <summary>The human-readable name of the zone.</summary>
    public static string ZoneName(TimeZoneInfo zone) => zone.DisplayName;

    /// <summary>
    /// Treats the wall-clock value as time in the given zone, whatever its Kind says.
    /// </summary>
    public static DateTimeOffset ToUtc(DateTime local, TimeZoneInfo zone)
    {
        // The DateTime could carry DateTimeKind.Local from the browser or the server.
        // Convert must not interpret that as the server time zone.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // Only the spring gap is shifted; an ambiguous autumn time is left to ConvertTimeToUtc as
        // it stands.
        if (zone.IsInvalidTime(local))
            local = local.AddHours(1); // a time in the spring gap does not exist: move an hour on
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero);
    }

    public static DateTime ToLocal(DateTimeOffset utc, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(utc, zone).DateTime;

    /// <summary>Formats a UTC moment for the screen, in the application time.</summary>
    public static string Format(DateTimeOffset? utc, TimeZoneInfo zone)
        => utc is { } d ? ToLocal(d, zone).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// The next run, strictly after <paramref name="after"/>, in the local time and back in
    /// UTC. Null if the mailing does not repeat or ended. Starting from that day and
    /// working forward, at most 400 days: every month always holds its day (a 31st still lands
    /// on the 30th, the 28th in February and the 29th in leap year — we round down).
    /// </summary>
    public static DateTimeOffset? NextAfter(Mailing mailing, DateTimeOffset after, TimeZoneInfo zone)
    {
        if (!IsRepeating(mailing.Repeat) || mailing.TimeOfDay is not { } time)
            return null;
        // The search starts on the local day of after, so a time later that same day can still
        // match.
        var day = DateOnly.FromDateTime(ToLocal(after, zone));
        // 401 days covers a full year plus a leap day, enough for a yearly repeat to find its next
        // day; a schedule that matches nothing in that span yields null.
        for (var i = 0; i <= 400; i++, day = day.AddDays(1))
        {
            // EndDate is a local day and is inclusive: a run on the end day itself still counts.
            if (mailing.EndDate is { } end && day > end)
                return null;
            if (!Matches(mailing, day))
                continue;
            // On the start day the time may already be past, so the candidate is only taken if it
            // lies strictly after after.
            var next = ToUtc(day.ToDateTime(time), zone);
            if (next > after)
                return next;
        }
        return null;
    }

    /// <summary>Does this mailing go out on the day in question (local)?</summary>
    private static bool Matches(Mailing mailing, DateOnly day) => mailing.Repeat switch
    {
        MailingRepeat.Daily => true,
        MailingRepeat.Weekly => mailing.Weekday is { } weekday && day.DayOfWeek == weekday,
        MailingRepeat.Monthly => mailing.DayOfMonth is { } dayOfMonth
                                 && day.Day == Math.Min(dayOfMonth, DateTime.DaysInMonth(day.Year, day.Month)),
        MailingRepeat.Yearly => mailing.MonthOfYear is { } month && mailing.DayOfMonth is { } dayOfMonth
                                 && day.Month == month && day.Day == Math.Min(dayOfMonth, DateTime.DaysInMonth(day.Year, day.Month)),
        MailingRepeat.Quarterly => InPeriod(mailing, day, 3),
        MailingRepeat.HalfYearly => InPeriod(mailing, day, 6),
        _ => false
    };

    /// <summary>
    /// The month of the period is its position within each period: 1 means January, April,
    /// July and October in a quarter — or January and July in half a year.
    /// </summary>
    private static bool InPeriod(Mailing mailing, DateOnly day, int months)
        => mailing.MonthOfPeriod is { } start && mailing.DayOfMonth is { } dayOfMonth
           && (day.Month - 1) % months + 1 == start
           && day.Day == Math.Min(dayOfMonth, DateTime.DaysInMonth(day.Year, day.Month));

    /// <summary>Is there a repeat time at all? (A one-off only has the single send moment.)</summary>
    public static bool IsRepeating(MailingRepeat repeat) => repeat is MailingRepeat.Daily
        or MailingRepeat.Weekly or MailingRepeat.Monthly or MailingRepeat.Quarterly
        or MailingRepeat.HalfYearly or MailingRepeat.Yearly;

    /// <summary>Months in one period. Only meaningful for Quarterly and HalfYearly.</summary>
    public static int MonthsInPeriod(MailingRepeat repeat) => repeat switch
    {
        MailingRepeat.Quarterly => 3,
        MailingRepeat.HalfYearly => 6,
        _ => 0
    };

    /// <summary>
    /// "The 31st" is a reasonable wish and not a feasible day in February. We do not let someone
    /// enter a day that never happens: the form tops out at the days of that month in a leap year.
    /// </summary>
    public static int MaxDayOfMonth(int month) => DateTime.DaysInMonth(2024, month);

    /// <summary>
    /// The first run according to the current repeat schedule. A new save starts at now.
    /// Resuming a paused mailing can skip an old fixed start date, so that the mail does not
    /// go out right away.
    /// </summary>
    public static DateTimeOffset? FirstRun(Mailing mailing, DateTimeOffset now, TimeZoneInfo zone, bool resuming = false)
        => mailing.Repeat switch
        {
            MailingRepeat.Now => now,
            MailingRepeat.Once => mailing.SendAt is { } start ? resuming && start < now ? now : start : null,
            _ => NextAfter(mailing, now, zone)
        };

    /// <summary>
    /// What the list shows: in one sentence, what the mailing does and when. Null while the
    /// picture is not complete yet (no time of day, no first date).
    /// </summary>
    public static string? Describe(Mailing mailing, DateTimeOffset now, TimeZoneInfo zone, IStringLocalizer L, System.Globalization.CultureInfo culture)
    {
        // Despite its name, this formats a full date, for example "1 December 2026".
        static string Month(DateTime d, System.Globalization.CultureInfo culture) => d.ToString("d MMMM yyyy", culture);

        // Now needs no date or time, so it is described before FirstRun is consulted.
        if (mailing.Repeat == MailingRepeat.Now)
            return L["It goes out right after saving, once."].Value;
        var first = FirstRun(mailing, now, zone);
        if (mailing.Repeat is MailingRepeat.Once)
            return first is { } firstSend ? L["Sending: {0}. Only this once.", Stamp(firstSend)].Value : null;
        // A repeating mailing without a time of day has no run at all yet, so no sentence is
        // shown.
        if (mailing.TimeOfDay is not { } time)
            return null;
        // With a time set, a null first run can only mean the end date cut every run off.
        if (first is null)
            return L["Nothing is planned: the last date comes before the first run."].Value;

        // Quarterly asks PeriodMonths for 4 runs and half-yearly for 2, one per month of the year
        // it lands in.
        var clock = time.ToString("HH:mm", culture);
        var repeat = mailing.Repeat switch
        {
            MailingRepeat.Daily => L["Then every day at {0}.", clock].Value,
            MailingRepeat.Weekly when mailing.Weekday is { } weekday
                => L["Then every week on {0} at {1}.", culture.DateTimeFormat.GetDayName(weekday), clock].Value,
            MailingRepeat.Monthly when mailing.DayOfMonth is { } dayOfMonth => L["Then every month on day {0} at {1}.", dayOfMonth, clock].Value
                                 + (dayOfMonth > 28 ? " " + L["In a shorter month it goes on the last day."].Value : ""),
            MailingRepeat.Quarterly or MailingRepeat.HalfYearly when PeriodMonths(mailing.Repeat == MailingRepeat.Quarterly ? 4 : 2) is { } months
                => (mailing.Repeat == MailingRepeat.Quarterly
                    ? L["Then every quarter on {0} at {1}.", months, clock].Value
                    : L["Then every half year on {0} at {1}.", months, clock].Value)
                   + (mailing.DayOfMonth > 28 ? " " + L["In a shorter month it goes on the last day."].Value : ""),
            MailingRepeat.Yearly when mailing.MonthOfYear is { } inMonth && mailing.DayOfMonth is { } dayOfMonth
                => L["Then every year on {0} at {1}.", new DateTime(2024, inMonth, Math.Min(dayOfMonth, MaxDayOfMonth(inMonth))).ToString("d MMMM", culture), clock].Value,
            _ => null
        };
        // A repeat whose needed fields are missing gives no sentence rather than a half one.
        if (repeat is null)
            return null;

        var text = L["First sending: {0}.", Stamp(first.Value)].Value + " " + repeat;
        if (mailing.EndDate is not { } end)
            return text;
        return text + " " + L["The last run is on or before {0}.", Month(end.ToDateTime(TimeOnly.MinValue), culture)].Value;

        // "1 December 2026 at 15:21" for the screen, out of the UTC value.
        string Stamp(DateTimeOffset utc) => L["{0} at {1}", Month(ToLocal(utc, zone), culture), ToLocal(utc, zone).ToString("HH:mm", culture)].Value;

        // The run day of each period, as the list gets to know it: "1 January, 1 April, 1 July and 1 October".
        string? PeriodMonths(int count)
        {
            // Walks forward from the first run with NextAfter, collecting at most count run days;
            // an end date can stop it sooner.
            var months = new List<DateTime>();
            var d = first;
            while (d is not null && months.Count < count)
            {
                months.Add(ToLocal(d.Value, zone));
                d = NextAfter(mailing, d.Value, zone);
            }
            if (months.Count == 0)
                return null;
            // Sorted by month so the list reads from January on, whichever month the first run
            // falls in.
            var names = months.OrderBy(d => d.Month).Select(d => d.ToString("d MMMM", culture)).ToList();
            // One name stands alone; for more, all but the last are comma-joined and the last is
            // added with the localized " and ".
            return names.Count == 1 ? names[0] : string.Join(", ", names.SkipLast(1)) + L[" and "].Value + names[^1];
        }
    }
}

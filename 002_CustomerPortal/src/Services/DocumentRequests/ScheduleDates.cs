/*
 * Works out the send date of a document request for a period from a send rule, a day number and a
 * month offset. It also walks forward through periods to find the first one not yet due and to
 * list upcoming sends. Upcoming starts from the schedule's stored next-period key.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

public static class ScheduleDates
{
    public const int MaxSendDay = 28;
    public const int MaxMonthOffset = 11;

    /// <summary>
    /// The send month is the month after the period ends, moved by an offset clamped to 0 to 11. A
    /// quarter ending in month 3 with offset 1 sends in month 5. A calendar day is capped at the
    /// month's length, so day 31 becomes day 30 in a 30-day month.
    /// </summary>
    public static DateOnly SendDate(ScheduleSendRule rule, int sendDay, int monthOffset, RequestPeriod period)
    {
        var month = period.End.AddDays(1).AddMonths(Math.Clamp(monthOffset, 0, MaxMonthOffset));
        if (rule == ScheduleSendRule.WorkingDay)
        {
            return WorkingDays.NthOfMonth(month, Math.Clamp(sendDay, 1, 23));
        }

        var day = Math.Clamp(sendDay, 1, 31);
        return new DateOnly(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));
    }

    public static DateOnly SendDate(DocumentRequestSchedule s, RequestPeriod period) =>
        SendDate(s.SendRule, s.SendDay, s.SendMonthOffset, period);

    public static RequestPeriod FirstUpcoming(ScheduleFrequency frequency, ScheduleSendRule rule, int sendDay, int monthOffset, DateOnly today)
    {
        // The search starts monthOffset+2 months back so that a period with a send date still
        // ahead is not passed over. The loop then moves forward, with at most 40 steps.
        var period = RequestPeriod.Containing(RequestPeriod.KindOf(frequency), today.AddMonths(-(monthOffset + 2)));
        for (var guard = 0; guard < 40 && SendDate(rule, sendDay, monthOffset, period) < today; guard++)
        {
            period = period.Next();
        }
        return period;
    }

    public static List<(RequestPeriod Period, DateOnly SendDate)> Upcoming(DocumentRequestSchedule s, DateOnly until, int perSchedule = 12)
    {
        var result = new List<(RequestPeriod Period, DateOnly SendDate)>();
        // A schedule whose key does not parse yields an empty list.
        if (!RequestPeriod.TryParse(s.NextPeriodKey, out var period))
        {
            return result;
        }

        for (var count = 0; count < perSchedule; count++)
        {
            var sendOn = SendDate(s, period);
            // The list stops at the first send date after the until date, or after perSchedule
            // entries.
            if (sendOn > until) break;
            result.Add((period, sendOn));
            period = period.Next();
        }
        return result;
    }
}

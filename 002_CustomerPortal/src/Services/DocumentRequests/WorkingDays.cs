/*
 * Decides whether a date is a working day, meaning not a Saturday or Sunday and not one of a fixed
 * set of public holidays, several of them set relative to Easter Sunday. It also finds the nth
 * working day of a month. NthOfMonth calls IsWorkingDay, which calls IsPublicHoliday, which uses
 * EasterSunday.
 */
namespace CustomerPortal.Services.DocumentRequests;

public static class WorkingDays
{
    public static bool IsWorkingDay(DateOnly date)
    {
        var weekend = date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
        return !weekend && !IsPublicHoliday(date);
    }

    public static bool IsPublicHoliday(DateOnly date)
    {
        var year = date.Year;
        var easter = EasterSunday(year);
        // When April 27 falls on a Sunday, the holiday moves back one day to Saturday.
        var kingsDay = new DateOnly(year, 4, 27);
        if (kingsDay.DayOfWeek == DayOfWeek.Sunday)
        {
            kingsDay = kingsDay.AddDays(-1);
        }

        // Easter+1 is Easter Monday, +39 is Ascension Thursday and +50 is Whit Monday. May 5
        // counts only in years divisible by 5.
        return date == new DateOnly(year, 1, 1)
            || date == easter.AddDays(1)
            || date == kingsDay
            || (year % 5 == 0 && date == new DateOnly(year, 5, 5))
            || date == easter.AddDays(39)
            || date == easter.AddDays(50)
            || date == new DateOnly(year, 12, 25)
            || date == new DateOnly(year, 12, 26);
    }

    /// <summary>
    /// Pure integer arithmetic for the Gregorian Easter date. The division by 31 gives month 3 or
    /// 4, and the remainder plus one gives the day.
    /// </summary>
    public static DateOnly EasterSunday(int year)
    {
        var golden = year % 19;
        var century = year / 100;
        var yearOfCentury = year % 100;
        var centuryQuarter = century / 4;
        var centuryRemainder = century % 4;
        var correction = (century + 8) / 25;
        var moonCorrection = (century - correction + 1) / 3;
        var epact = (19 * golden + century - centuryQuarter - moonCorrection + 15) % 30;
        var yearQuarter = yearOfCentury / 4;
        var yearRemainder = yearOfCentury % 4;
        var weekday = (32 + 2 * centuryRemainder + 2 * yearQuarter - epact - yearRemainder) % 7;
        var shift = (golden + 11 * epact + 22 * weekday) / 451;
        var month = (epact + weekday - 7 * shift + 114) / 31;
        var day = (epact + weekday - 7 * shift + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }

    /// <summary>
    /// Only the year and month of monthStart are used. Counting starts at day 1, and an n below 1
    /// is treated as 1.
    /// </summary>
    public static DateOnly NthOfMonth(DateOnly monthStart, int n)
    {
        var date = new DateOnly(monthStart.Year, monthStart.Month, 1);
        var count = 0;
        while (true)
        {
            if (IsWorkingDay(date) && ++count >= Math.Max(1, n))
            {
                return date;
            }
            date = date.AddDays(1);
        }
    }
}

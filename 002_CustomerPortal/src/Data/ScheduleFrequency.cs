namespace CustomerPortal.Data;

/// <summary>How often a repeating document request runs, relative to a day of the month.</summary>
public enum ScheduleFrequency
{
    /// <summary>
    /// Numbering starts at 1, so a zero frequency matches no schedule.
    /// </summary>
    Monthly = 1,
    Quarterly = 2,
    Yearly = 3,
}

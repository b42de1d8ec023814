namespace CustomerPortal.Data;

/// <summary>When within the cycle a scheduled request is created (Fase G5).</summary>
public enum ScheduleSendRule
{
    /// <summary>
    /// WorkingDay is zero, so a schedule with no rule set uses the working-day rule.
    /// </summary>
    WorkingDay = 0,
    DayOfMonth = 1,
}

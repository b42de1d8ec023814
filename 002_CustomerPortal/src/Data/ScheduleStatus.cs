namespace CustomerPortal.Data;

/// <summary>Whether a repeating document request is running (Fase G5).</summary>
public enum ScheduleStatus
{
    /// <summary>
    /// Active is zero, so a new schedule runs unless it is paused or stopped.
    /// </summary>
    Active = 0,
    Paused = 1,
    Stopped = 2,
}

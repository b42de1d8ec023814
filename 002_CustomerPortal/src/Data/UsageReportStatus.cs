/*
 * Send state of a usage report, with labels worded as phrases rather than member names.
 */
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>Where a usage report stands.</summary>
public enum UsageReportStatus
{
    /// <summary>
    /// Queued is 0, the default of an unset value.
    /// </summary>
    [Display(Name = "Waiting to be sent")] Queued = 0,
    [Display(Name = "Sent")]               Sent = 1,
    [Display(Name = "Could not be sent")]  Failed = 2,
    [Display(Name = "Cancelled")]          Cancelled = 3,
}

/*
 * Lifecycle of a mailing, from draft through scheduling and pausing to finished, archived or
 * failed.
 */
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>Where a mailing stands.</summary>
public enum MailingStatus
{
    /// <summary>
    /// Draft is 0, the default of an unset value.
    /// </summary>
    [Display(Name = "Draft")]     Draft = 0,
    [Display(Name = "Scheduled")] Scheduled = 1,
    [Display(Name = "Paused")]    Paused = 2,
    [Display(Name = "Finished")]  Finished = 3,
    [Display(Name = "Archived")]  Archived = 4,
    [Display(Name = "Failed")]    Failed = 5,
}

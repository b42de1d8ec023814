/*
 * Delivery state of an outgoing mail, each value with its Display label.
 */
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

public enum EmailStatus
{
    /// <summary>
    /// Pending is 0, the default of an unset value.
    /// </summary>
    [Display(Name = "Pending")]   Pending = 0,
    [Display(Name = "Sent")]      Sent = 1,
    [Display(Name = "Failed")]    Failed = 2,
    [Display(Name = "Cancelled")] Cancelled = 3,
}

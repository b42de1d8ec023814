/*
 * Send schedule choices for a mailing: at once, one fixed moment, or a repeating interval, each
 * with its label.
 */
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>When and how often a mailing is sent.</summary>
public enum MailingRepeat
{
    [Display(Name = "Send now")]                 Now = 0,
    [Display(Name = "Once, at a date and time")] Once = 1,
    [Display(Name = "Every day")]                Daily = 2,
    [Display(Name = "Every week")]               Weekly = 3,
    [Display(Name = "Every month")]              Monthly = 4,
    [Display(Name = "Every year")]               Yearly = 5,
    /// <summary>
    /// Quarterly (6) and HalfYearly (7) come after Yearly (5), so numeric order does not run from
    /// short to long intervals.
    /// </summary>
    [Display(Name = "Every quarter")]            Quarterly = 6,
    [Display(Name = "Every half year")]          HalfYearly = 7,
}

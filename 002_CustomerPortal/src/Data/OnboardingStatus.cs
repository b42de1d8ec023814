using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Where a card sits in its lifecycle (Fase 8.0 / 8.20): opened by staff, invited, being
/// filled in, submitted, completed (company link set), or stopped.
/// </summary>
public enum OnboardingStatus
{
    /// <summary>
    /// Some member names differ from their labels: Open is shown as "Started" and Cancelled as
    /// "Stopped". Search for both.
    /// </summary>
    [Display(Name = "Started")]     Open = 0,
    [Display(Name = "Invited")]     Invited = 1,
    [Display(Name = "In progress")] InProgress = 2,
    [Display(Name = "Submitted")]   Submitted = 3,
    [Display(Name = "Completed")]   Completed = 4,
    [Display(Name = "Stopped")]     Cancelled = 5,
}

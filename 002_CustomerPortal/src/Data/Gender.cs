using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// How a person is addressed in letters and e-mails (aanhef). Only Unknown / Male / Female are
/// offered, matching the gender codes of the old Exact pilot (0 = unknown, 1 = man, 2 = woman) so
/// the importer can map them one-to-one. Gender is added once a letter or mail needs it.
/// </summary>
public enum Gender
{
    /// <summary>
    /// The values 0, 1 and 2 must match the old pilot codes one to one, so they must never be
    /// renumbered.
    /// </summary>
    [Display(Name = "Unknown")]  Unknown = 0,
    [Display(Name = "Man")]      Male    = 1,
    [Display(Name = "Woman")]    Female  = 2,
}

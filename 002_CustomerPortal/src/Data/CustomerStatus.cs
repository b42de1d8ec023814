/*
 * Lifecycle states of a customer, each with the label its Display attribute gives.
 */
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

public enum CustomerStatus
{
    /// <summary>
    /// Active is 0, the enum default, so an unset value reads as Active.
    /// </summary>
    [Display(Name = "Active")]         Active = 0,
    [Display(Name = "Suspended")]      Suspended = 1,
    [Display(Name = "Archived")]       Archived = 2,
    [Display(Name = "Structure only")] StructureOnly = 3,
}

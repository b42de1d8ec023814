/*
 * Position of a company in a group structure, each with a label; the STAK label spells out the
 * abbreviation.
 */
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>The place of a company in a group structure.</summary>
public enum StructureKind
{
    /// <summary>
    /// Auto is 0, the enum default, so an unset value shows as "Automatic".
    /// </summary>
    [Display(Name = "Automatic")]                      Auto = 0,
    [Display(Name = "Holding")]                        Holding = 1,
    [Display(Name = "Operating company")]              OperatingCompany = 2,
    [Display(Name = "Independent company")]            Independent = 3,
    [Display(Name = "STAK (trust office foundation)")] Stak = 4,
    [Display(Name = "Foundation holding")]             FoundationHolding = 5,
}

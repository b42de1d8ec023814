using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// The PEP (politically exposed person) risk-assessment result of a person — the advisor's
/// reading of whether the Dutch PEP rules apply (ADR-025). The answers behind it stay on the
/// questionnaire, the result and the reason live here (free text, Phase 17.8).
/// </summary>
public enum WwftPepStatus
{
    /// <summary>
    /// Unknown is zero and is labelled as not a PEP. It stays separate from NotPep, which records a
    /// reading the advisor has confirmed.
    /// </summary>
    [Display(Name = "Not a PEP (not confirmed)")]                  Unknown = 0,

    [Display(Name = "Not a PEP")]                                  NotPep = 1,

    [Display(Name = "PEP")]                                        Pep = 2,

    [Display(Name = "Family member or close associate of a PEP")] FamilyOrAssociate = 3,
}

using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Where a round of unusual-transaction questions stands (10.2 Fase 17.4). Open while the
/// customer fills in or may still send a file; Submitted once answered; Accepted once the
/// advisor marked it read; Cancelled if superseded by a corrected round before anyone
/// answered — a Cancelled round was never flagged and gets no letter (formalities 24.12).
/// </summary>
public enum WwftQuestionnaireStatus
{
    [Display(Name = "Waiting for the customer")] Open = 0,

    [Display(Name = "Answered")]                 Submitted = 1,

    [Display(Name = "Accepted")]                 Accepted = 2,

    /// <summary>
    /// A round only reaches Cancelled when it is replaced before any answer. Such a round was never
    /// flagged and gets no letter.
    /// </summary>
    [Display(Name = "Cancelled")]                Cancelled = 3,
}

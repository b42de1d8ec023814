using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Where a detected ID document is in the companies' file (10.2 Fase 17.9 — advisor's choice:
/// recording is always the advisor's action, never the uploader's or an automatic one).
/// Recorded marks a proposed row "already in the file" without entering the details.
/// </summary>
public enum WwftIdDocumentStatus
{
    /// <summary>
    /// Some member names differ from their labels: Proposed is shown as "To check" and Confirmed as
    /// "Recorded".
    /// </summary>
    [Display(Name = "To check")]  Proposed = 0,
    [Display(Name = "Recorded")]  Confirmed = 1,
    [Display(Name = "Dismissed")] Dismissed = 2,
}

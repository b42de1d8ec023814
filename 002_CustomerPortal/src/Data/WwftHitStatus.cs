using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// A name matched against a freeze list — the file's UBO list or the revoked-documents list
/// (Phase 10.2b). "Possible" is the standing question that stops the routine upload until someone
/// decides; the two decided states keep the row for the trail (never overwritten by the next
/// screening run, hence the unique key on name+list).
/// </summary>
public enum WwftHitStatus
{
    /// <summary>
    /// Possible is zero, so a new hit holds the routine upload until someone decides on it.
    /// </summary>
    [Display(Name = "Possible match")]  Possible = 0,
    [Display(Name = "False positive")]  FalsePositive = 1,
    [Display(Name = "Confirmed match")] Confirmed = 2,
}

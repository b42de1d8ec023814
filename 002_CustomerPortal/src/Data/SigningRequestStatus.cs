using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>Where a folder stands.</summary>
public enum SigningRequestStatus
{
    [Display(Name = "Waiting for signatures")] Open = 0,
    [Display(Name = "Signed")]                 Completed = 1,
    [Display(Name = "Declined")]               Declined = 2,
    [Display(Name = "Withdrawn")]              Withdrawn = 3,
    /// <summary>
    /// SealFailed is 4, after Withdrawn. Every signature is in, but the folder never reached
    /// Completed.
    /// </summary>
    [Display(Name = "Signed, finishing failed")] SealFailed = 4, // 11.16b: every page signed, the sealed close gave up
}

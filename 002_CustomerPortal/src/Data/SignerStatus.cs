using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>Where one signer stands in a folder.</summary>
public enum SignerStatus
{
    /// <summary>
    /// Pending is zero, so a new signer counts as not signed by default.
    /// </summary>
    [Display(Name = "Not signed yet")] Pending = 0,
    [Display(Name = "Signed")]         Signed = 1,
    [Display(Name = "Declined")]       Declined = 2,
}

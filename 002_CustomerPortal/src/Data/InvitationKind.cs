using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Customer is zero, so an invitation with no kind set becomes a customer invitation. The staff
/// kinds have to be chosen explicitly.
/// </summary>
public enum InvitationKind
{
    /// <summary>
    /// Invites a Customer or a private client to sign in. Which portal they get depends on the
    /// client: an individual with company roles already has a company (co-signer invite); one
    /// without gets a fresh private client (Phase 8b — pilot decision 9b, the retired Person
    /// portal's private client takes over).
    /// </summary>
    [Display(Name = "Customer")]
    Customer = 0,
    /// <summary>Invites an Admin.</summary>
    [Display(Name = "Admin")]
    Admin = 1,
    /// <summary>Invites a Manager.</summary>
    [Display(Name = "Manager")]
    Manager = 2,
    /// <summary>Invites an External user.</summary>
    [Display(Name = "External relation")]
    External = 3,
}

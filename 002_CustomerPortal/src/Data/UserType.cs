using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Product role of an <see cref="AppUser"/>.
///
/// The portal front door is <c>/portal/{slug}/login</c> only (Fase 8.5m): a customer or external user
/// signs in at their own portal, an admin or manager at the /staff back door (the staff login).
/// </summary>
public enum UserType
{
    /// <summary>
    /// Admin is zero, which is the value a user type takes when it is left unset. Each user's type
    /// is therefore set explicitly.
    /// </summary>
    [Display(Name = "Admin")]    Admin = 0,
    [Display(Name = "Customer")] Customer = 1,
    [Display(Name = "Manager")]  Manager = 2,
    [Display(Name = "External relation")] External = 3,
}

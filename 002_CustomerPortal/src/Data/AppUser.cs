/*
 * Extends the Guid-keyed Identity user with portal fields: optional customer and person links,
 * language, an active flag, primary-owner and stakeholder flags, and the details of a linked
 * Microsoft account.
 */
using Microsoft.AspNetCore.Identity;

namespace CustomerPortal.Data;

public class AppUser : IdentityUser<Guid>
{
    public string DisplayName { get; set; } = "";
    public UserType UserType { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid? PersonId { get; set; }
    public Person? Person { get; set; }
    public bool StakeholderOnly { get; set; }
    public string? Language { get; set; } // "nl" | "en"
    /// <summary>
    /// Defaults to true, so a user created without setting it starts out active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsPrimaryOwner { get; set; }
    public string? MicrosoftObjectId { get; set; }  // AAD oid
    public string? MicrosoftTenantId { get; set; }
    public string? MicrosoftUserName { get; set; }  // UPN at linking time
    public DateTimeOffset? MicrosoftLinkedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastSignInAt { get; set; }
}

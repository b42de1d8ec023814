/*
 * Holds an invitation to an email address with a token hash, a kind and optional targets such as a
 * customer, account manager, external contact or person, and tracks redemption, revocation and
 * expiry.
 */
namespace CustomerPortal.Data;

public class Invitation
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public InvitationKind Kind { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid? AccountManagerId { get; set; }
    public Guid? ExternalContactId { get; set; }
    public string? Language { get; set; }
    public Guid? PersonId { get; set; }
    public bool StakeholderOnly { get; set; }
    public string TokenHash { get; set; } = "";
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RedeemedAt { get; set; }
    public Guid? RedeemedByUserId { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }

    /// <summary>
    /// Open only when the invitation is neither redeemed nor revoked and now is strictly before
    /// ExpiresAt; when now equals ExpiresAt, it is already closed.
    /// </summary>
    public bool IsOpen(DateTimeOffset now) => RedeemedAt is null && RevokedAt is null && ExpiresAt > now;
}

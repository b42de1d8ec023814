/*
 * Records a user's access to customers and writes an audit entry for each change. RedeemedAsync
 * handles a redeemed invitation. It finds other open customer invitations for the same email or
 * person and grants a membership once per distinct customer through EnsureAsync. When the user has
 * a person and the invitation is not stakeholder-only, it also adds a Contact role through
 * EnsureContactRoleAsync, and finally marks the sibling invitations redeemed. No method here saves
 * changes, so the caller must save the context.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

public static class MembershipStore
{
    public const string GrantedEvent = "access.granted";
    public const string RemovedEvent = "access.removed";

    /// <summary>
    /// Grants the user a membership on the customer. Idempotent; logs <c>access.granted</c>
    /// and returns whether a membership was added.
    /// </summary>
    public static async Task<bool> EnsureAsync(AppDbContext db, AuditLog audit, Guid userId, Guid customerId,
                                         bool companyAccess, string byName, DateTimeOffset now, CancellationToken ct)
    {
        // Checking Local as well as the database catches memberships added earlier in the same
        // unsaved context, so repeated calls before saving add no duplicate.
        if (await db.CustomerMemberships.AnyAsync(m => m.UserId == userId && m.CustomerId == customerId, ct)
            || db.CustomerMemberships.Local.Any(m => m.UserId == userId && m.CustomerId == customerId))
        {
            return false;
        }
        db.CustomerMemberships.Add(new CustomerMembership
        {
            UserId = userId, CustomerId = customerId, CompanyAccess = companyAccess,
            CreatedAt = now, CreatedByName = byName,
        });
        // Only feeds the audit payload; it is null when no user matches.
        var email = await db.Users.Where(u => u.Id == userId).Select(u => u.Email).SingleOrDefaultAsync(ct);
        audit.Add(GrantedEvent, customerId, "AppUser", userId.ToString(),
            new { Email = email, CompanyAccess = companyAccess });
        return true;
    }

    public static async Task RedeemedAsync(AppDbContext db, AuditLog audit, Invitation invitation,
                                           AppUser user, DateTimeOffset now, CancellationToken ct)
    {
        // Trimmed and upper-cased so siblings match without regard to case.
        var normalized = invitation.Email.Trim().ToUpperInvariant();
        // Siblings must be customer invitations that are not redeemed, revoked or expired. Each
        // one matches the email or, when the invitation has one, the person; the redeemed
        // invitation itself is excluded.
        var siblings = await db.Invitations
            .Where(i => i.Id != invitation.Id && i.Kind == InvitationKind.Customer
                        && i.CustomerId != null && i.RedeemedAt == null
                        && i.RevokedAt == null && i.ExpiresAt > now &&
                        (i.Email.ToUpper() == normalized
                         || (invitation.PersonId != null && i.PersonId == invitation.PersonId)))
            .ToListAsync(ct);

        // The redeemed invitation comes first, so DistinctBy keeps it over a sibling for the same
        // customer. Its StakeholderOnly flag then decides for that customer.
        foreach (var inv in new[] { invitation }.Concat(siblings).DistinctBy(i => i.CustomerId))
        {
            var customerId = inv.CustomerId!.Value;
            // Company access goes only to users with no person on a non-stakeholder invitation;
            // users with a person get a Contact role instead.
            await EnsureAsync(db, audit, user.Id, customerId,
                companyAccess: user.PersonId == null && !inv.StakeholderOnly,
                user.Email, now, ct);
            if (user.PersonId is { } personId && !inv.StakeholderOnly)
            {
                await EnsureContactRoleAsync(db, audit, personId, customerId, user.Email, now, ct);
            }
        }

        // Only siblings are stamped here; the passed invitation's fields are left unchanged.
        foreach (var inv in siblings)
        {
            inv.RedeemedAt = now;
            inv.RedeemedByUserId = user.Id;
            audit.Add("invitation.redeemed", inv.CustomerId, "Invitation", inv.Id.ToString(),
                new { inv.Email, InitiatedFrom = invitation.Id }, user.Id, user.Email);
        }
    }

    /// <summary>
    /// A Contact PersonCompanyRole on the customer, idempotently (the portal roster's baseline row).
    /// </summary>
    public static async Task<bool> EnsureContactRoleAsync(AppDbContext db, AuditLog audit,
        Guid personId, Guid customerId, string byName, DateTimeOffset now, CancellationToken ct)
    {
        var access = new[] { CompanyRole.Contact };
        // Taken in UTC, so a role whose EndDate is today still counts as active.
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        var existing = await db.PersonCompanyRoles.Where(r => r.PersonId == personId).ToListAsync(ct);
        // Any role that CompanyAccessRoles.Gives accepts counts, not only Contact. Tracked roles
        // in the Added state count regardless of end date.
        var hasContactRole = existing.Any(r => r.CustomerId == customerId && CompanyAccessRoles.Gives(r.Role)
                                               && (r.EndDate == null || r.EndDate >= today))
                             || db.PersonCompanyRoles.Local.Any(r => db.Entry(r).State == EntityState.Added
                                 && r.PersonId == personId
                                 && r.CustomerId == customerId && CompanyAccessRoles.Gives(r.Role));
        if (hasContactRole)
        {
            return false;
        }
        db.PersonCompanyRoles.Add(new PersonCompanyRole
        {
            PersonId = personId, CustomerId = customerId, Role = CompanyRole.Contact, IsCurrent = true,
            Source = "register-redeem", CreatedAt = now, CreatedByName = byName,
        });
        // Falls back to byName when the person is missing or has no display name.
        var contact = await db.Persons.Where(c => c.Id == personId).Select(c => c.DisplayName)
            .SingleOrDefaultAsync(ct) ?? byName;
        audit.Add(ContactRoles.Set, customerId, nameof(Person), personId.ToString(),
            new { contact, roles = access.Select(r => r.ToString()).ToArray(), exposedToPortal = false });
        return true;
    }
}

using System.Security.Claims;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Who may see which mailings, and which addresses belong to an account manager's customers.
/// The list itself is <see cref="MailingAudience"/>'s concern; this is only the gate on it.
/// </summary>
public class MailingAccess(AppDbContext db, StaffScopes scopes)
{
    /// <summary>Viewer for the signed-in user, the scope being held beside the identifier.</summary>
    public async Task<MailingViewer> ForAsync(ClaimsPrincipal user, CancellationToken ct = default)
    {
        // Throws when the principal carries no NameIdentifier claim or one that is not a Guid.
        var userId = Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!);
        var scope = await scopes.ForAsync(user, ct);

        return new MailingViewer(userId, scope.SeesAll, scope.AccountManagerId);
    }

    /// <summary>Mailings the viewer may see — a full scope sees all; managers see their own.</summary>
    public IQueryable<Mailing> Visible(MailingViewer viewer) => viewer.SeesAll
        ? db.Mailings
        : db.Mailings.Where(m => viewer.AccountManagerId != null
            && m.ScopeAccountManagerId == viewer.AccountManagerId);

    /// <summary>
    /// Every email address a manager's customers could be reached through — company contacts and
    /// the company's general addresses, normalised. Subscription state never enters the set.
    /// </summary>
    public async Task<HashSet<string>> AddressesOfAsync(Guid accountManagerId,
        CancellationToken ct = default)
    {
        // Left as a query rather than materialised, so both lookups below send it as a subquery
        // instead of a list of ids.
        var customers = db.Customers.Where(c => c.AccountManagerId == accountManagerId)
            .Select(c => c.Id);

        // Memberships are taken as of today's UTC date, so a contact whose membership has ended or
        // not yet begun adds no address.
        var contacts = await db.ContactMemberships(DateOnly.FromDateTime(DateTime.UtcNow)).AsNoTracking()
            .Where(m => customers.Contains(m.CustomerId) && m.User.Email != null)
            .Select(m => m.User.Email!)
            .ToListAsync(ct);

        var general = await db.CompanyProfiles.AsNoTracking()
            .Where(p => customers.Contains(p.CustomerId) && p.Email != null)
            .Select(p => p.Email!)
            .ToListAsync(ct);

        // Normalize may return null for an address; OfType<string> drops those, and ordinal
        // comparison means two spellings count as one only when Normalize maps them to the same
        // string.
        return contacts.Concat(general).Select(MailingAudience.Normalize).OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
    }
}

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// External relations: people on the outside who are stored for themselves,
/// not as a colleague and not as a login. They receive secure message mail
/// and cannot sign in.
/// </summary>
public class ExternalContacts
{
    private readonly AppDbContext db;
    private readonly OwnDomains ownDomains;
    private readonly AuditLog audit;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;

    public ExternalContacts(AppDbContext db, OwnDomains ownDomains, AuditLog audit,
        TimeProvider clock, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.ownDomains = ownDomains;
        this.audit = audit;
        this.clock = clock;
        this.L = L;
    }

    public async Task<List<ExternalContact>> ListAsync(bool activeOnly, CancellationToken ct = default)
    {
        // The filter runs in the database; activeOnly false makes the condition true for every
        // row, so inactive relations come along too.
        var query = db.ExternalContacts.AsNoTracking().Where(e => !activeOnly || e.IsActive);
        var all = await query.ToListAsync(ct);
        // Sorting happens in memory so the order follows the current culture, case-insensitive,
        // rather than the database collation.
        return all.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Own domains are staff, not an external relation. Same message everywhere.</summary>
    public static string OwnDomainError(IStringLocalizer L) =>
        L["This address belongs to your own organisation. Colleagues are staff, not an external relation."];

    /// <summary>
    /// The edit card (also used by Add): normalise the three fields and check
    /// them. Returns the cleaned input and, when something was wrong, the
    /// message for the staff member.
    /// </summary>
    private async Task<(ExternalCardInput Clean, string Error)> CheckAsync(
        ExternalCardInput input, Guid? self, CancellationToken ct)
    {
        var name = (input.Name ?? "").Trim();
        var email = (input.Email ?? "").Trim();
        // Blank or whitespace becomes null rather than an empty string, and the trimmed value is
        // cut to at most 200 characters.
        var organisation = string.IsNullOrWhiteSpace(input.Organisation) ? null : input.Organisation.Trim()[..Math.Min(200, input.Organisation.Trim().Length)];
        var clean = new ExternalCardInput(name, organisation, email, null);

        // A name of only spaces trims to length zero and is refused the same as a missing one.
        if (name.Length == 0 || name.Length > 200) return (clean, L["Fill in the name."]);

        // A valid address, and more than just a name: it must hold a dot.
        if (email.Length > 320
            || !new EmailAddressAttribute().IsValid(email) || !email.Contains('.'))
            return (clean, L["Fill in a valid email address."]);

        var mobile = PhoneNumbers.NormalizeMobile(input.Mobile);
        // A null from NormalizeMobile means the number was not accepted; the normalised form is
        // what gets stored and compared.
        if (mobile == null) return (clean, L["Fill in a mobile number, for example 06 12345678."]);

        // The own-domain check comes after the format checks, so it only sees an address that
        // already passed them.
        if (await ownDomains.IsOwnAsync(email, ct)) return (clean, OwnDomainError(L));

        var lower = email.ToLowerInvariant();
        // Case-insensitive duplicate check; self excludes the card being edited, and null on Add
        // compares against no id so every row counts.
        if (await db.ExternalContacts.AnyAsync(e => e.Email.ToLower() == lower && e.Id != self, ct))
            return (clean, L["An external relation with this email address already exists."]);

        // Mobile is set only on success; the clean value returned with an error carries a null
        // mobile.
        return (clean with { Mobile = mobile }, null);
    }

    public async Task<(ExternalContact Contact, string Error)> AddAsync(
        ExternalCardInput input, string byName, CancellationToken ct = default)
    {
        var (clean, error) = await CheckAsync(input, null, ct);
        if (error != null) return (null, error);

        var contact = new ExternalContact
        {
            Id = Guid.NewGuid(), Name = clean.Name, Organisation = clean.Organisation,
            Email = clean.Email, Mobile = clean.Mobile,
            CreatedAt = clock.GetUtcNow(), CreatedByName = byName
        };
        db.ExternalContacts.Add(contact);

        // The mobile in the log is the masked form - the full number stays on the card.
        audit.Add("external.created", targetType: "ExternalContact", targetId: contact.Id.ToString(),
            detail: new { contact.Name, contact.Organisation, contact.Email, Mobile = PhoneNumbers.Masked(contact.Mobile) });
        // The audit entry and the new row are saved together in one SaveChanges.
        await db.SaveChangesAsync(ct);
        return (contact, null);
    }

    /// <summary>Edit the card. The names of the fields that changed go in the log,
    /// with the mobile only in masked form.</summary>
    public async Task<string> UpdateAsync(Guid contactId, ExternalCardInput input, CancellationToken ct = default)
    {
        var contact = await db.ExternalContacts.SingleOrDefaultAsync(e => e.Id == contactId, ct);
        if (contact == null) return L["This external relation was not found."];

        var (clean, error) = await CheckAsync(input, contact.Id, ct);
        if (error != null) return error;

        var changed = new List<string>();
        if (contact.Name != clean.Name) changed.Add("Name");
        if (contact.Organisation != clean.Organisation) changed.Add("Organisation");
        // Ordinal comparison, so a change in letter case alone counts as an email change and is
        // copied to running messages.
        if (!string.Equals(contact.Email, clean.Email, StringComparison.Ordinal)) changed.Add("Email");
        if (contact.Mobile != clean.Mobile) changed.Add("Mobile");
        // Nothing changed means no save and no audit line; null still means success.
        if (changed.Count == 0) return null;

        contact.Name = clean.Name;
        contact.Organisation = clean.Organisation;
        contact.Email = clean.Email;
        contact.Mobile = clean.Mobile;

        // A running message copies the email and the mobile to its own roster
        // when it goes out, and from then on each row stands on its own. Bring
        // it along, so the sending opens on the right address and number.
        var now = clock.GetUtcNow();
        if (changed.Contains("Email") || changed.Contains("Mobile"))
        {
            // IgnoreQueryFilters so rows hidden by global filters are updated as well. Only
            // messages neither retracted nor expired are touched; a null ExpiresAt counts as never
            // expiring.
            var running = await db.SecureMessageRecipients.IgnoreQueryFilters()
                .Where(r => r.ExternalContactId == contact.Id
                    && r.Message.RetractedAt == null
                    && (r.Message.ExpiresAt == null || r.Message.ExpiresAt > now))
                .ToListAsync(ct);
            foreach (var recipient in running)
            {
                recipient.Email = contact.Email;
                recipient.Mobile = contact.Mobile;
            }
        }

        audit.Add("external.changed", targetType: "ExternalContact", targetId: contact.Id.ToString(),
            detail: new { contact.Name, contact.Organisation, contact.Email, Mobile = PhoneNumbers.Masked(contact.Mobile), Changed = changed });
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Switch an external relation back on.
    /// </summary>
    public async Task<bool> TurnOnAsync(Guid contactId, CancellationToken ct = default)
    {
        var contact = await db.ExternalContacts.SingleOrDefaultAsync(e => e.Id == contactId, ct);
        // Returns false both for an unknown id and for a relation that is already active, so no
        // second audit line is written.
        if (contact == null || contact.IsActive) return false;

        contact.IsActive = true;
        contact.DeactivatedAt = null;
        contact.DeactivatedReason = null;

        audit.Add("external.activated", targetType: "ExternalContact", targetId: contact.Id.ToString(),
            detail: new { contact.Name, contact.Email });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Switch an external relation off: it is kept, but no new message can be sent to it.
    /// </summary>
    public async Task<bool> TurnOffAsync(Guid contactId, CancellationToken ct = default)
    {
        var contact = await db.ExternalContacts.SingleOrDefaultAsync(e => e.Id == contactId, ct);
        if (contact == null || !contact.IsActive) return false;

        contact.IsActive = false;
        contact.DeactivatedAt = clock.GetUtcNow();

        audit.Add(SecureMessageEvents.ExternalDeactivated, targetType: "ExternalContact", targetId: contact.Id.ToString(),
            detail: new { contact.Name, contact.Email });
        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<bool> DeleteAsync(Guid contactId, string byName, CancellationToken ct = default)
    {
        var contact = await db.ExternalContacts.SingleOrDefaultAsync(e => e.Id == contactId, ct);
        if (contact == null) return false;

        var now = clock.GetUtcNow();
        // All recipient rows of this relation, past and running, are detached before the relation
        // itself is removed.
        var recipients = await db.SecureMessageRecipients.IgnoreQueryFilters()
            .Where(r => r.ExternalContactId == contact.Id).ToListAsync(ct);
        var logins = 0;
        foreach (var recipient in recipients)
        {
            // Count the rows that still had an invitation or a session.
            if (recipient.TokenHash != null || recipient.SessionHash != null) logins++;

            // The recipient row keeps the name, organisation and address it had
            // when the message was sent; nothing on it depends on the relation
            // any more.
            if (string.IsNullOrWhiteSpace(recipient.Name)) recipient.Name = contact.Name;
            // Only fills gaps; values the row already held are kept as they were at sending.
            recipient.Organisation ??= contact.Organisation;
            recipient.Email ??= contact.Email;
            // The link is cleared so removing the contact does not leave rows pointing at it.
            recipient.ExternalContactId = null;

            // No way in once the relation is gone: no invitation, no sign-in
            // code, no session, and access ends at this moment.
            recipient.TokenHash = null;
            recipient.CodeHash = null;
            recipient.CodeExpiresAt = null;
            recipient.SessionHash = null;
            recipient.SessionExpiresAt = null;
            // An earlier end date is kept; only a missing or later one is pulled back to now.
            if (recipient.AccessExpiresAt == null || recipient.AccessExpiresAt > now)
                recipient.AccessExpiresAt = now;
        }

        // Sendings still on the way to her are taken away the same moment.
        var invitations = await db.Invitations
            .Where(i => i.ExternalContactId == contact.Id && i.RedeemedAt == null && i.RevokedAt == null)
            .ToListAsync(ct);
        // Only open invitations are revoked; redeemed or already revoked ones keep their times.
        foreach (var invitation in invitations) invitation.RevokedAt = now;

        db.ExternalContacts.Remove(contact);
        audit.Add("external.deleted", targetType: "ExternalContact", targetId: contact.Id.ToString(),
            detail: new { contact.Name, contact.Organisation, contact.Email, RecipientsCleared = recipients.Count, Logins = logins },
            byName: byName);
        // Recipients, invitations, removal and audit go in one SaveChanges, so they succeed or
        // fail together.
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Switch off the logins of external users and revoke the external
    /// invitations that are still open.
    /// </summary>
    /// <returns>How many logins were switched off.</returns>
    public async Task<int> SwitchOffLoginsAsync(CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var externalUsers = await db.Users.Where(u => u.UserType == UserType.External).ToListAsync(ct);
        // A login that is already off and locked out for good needs no new
        // step, and the audit trail does not carry a line for it either.
        var users = externalUsers.Where(u => u.IsActive || u.LockoutEnd == null
            || u.LockoutEnd < DateTimeOffset.MaxValue.AddYears(-1)).ToList();
        foreach (var user in users)
        {
            user.IsActive = false;
            user.LockoutEnabled = true;
            // MaxValue keeps the account locked out indefinitely.
            user.LockoutEnd = DateTimeOffset.MaxValue;
            // A new security stamp makes Identity reject cookies and tokens issued before this
            // moment.
            user.SecurityStamp = Guid.NewGuid().ToString("N");
            audit.Add("external.login_switched_off", targetType: "AppUser", targetId: user.Id.ToString(),
                detail: new { user.Email }, byName: "System");
        }

        var invitations = await db.Invitations
            .Where(i => i.Kind == InvitationKind.External && i.RedeemedAt == null && i.RevokedAt == null).ToListAsync(ct);
        foreach (var invitation in invitations) invitation.RevokedAt = now;

        // With nothing to change, no save is made; the return value counts only logins switched
        // off now, not revoked invitations.
        if (users.Count > 0 || invitations.Count > 0) await db.SaveChangesAsync(ct);
        return users.Count;
    }
}

using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Onboarding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Automatic portal invitations for a customer's people: inviting them,
/// listing those still to invite, and taking a standing invite or granted
/// access back again.
/// </summary>
public class AutoInvitations(AppDbContext db, PortalAccess access, InvitationService invitations,
    AuditLog audit, TimeProvider clock)
{
    /// <summary>Notes to show once, carried one request (PRG) in TempData as JSON.</summary>
    public const string TempDataKey = "AutoInvite";

    /// <summary>The audit event written when an invite or access is withdrawn.</summary>
    public const string WithdrawnEvent = "access.withdrawn";

    /// <summary>Note kinds: invitation sent, access added, or failed.</summary>
    public const string Invited = "invited", Added = "added", Failed = "failed";

    /// <summary>True when the customer is active and has no unfinished wizard
    /// onboarding that has not yet reached advisor step 5.</summary>
    public async Task<bool> AutomaticAsync(Guid customerId, CancellationToken ct = default)
    {
        var active = await db.Customers.AsNoTracking()
            .AnyAsync(c => c.Id == customerId && c.Status == CustomerStatus.Active, ct);
        // A wizard onboarding that is neither completed nor cancelled blocks automatic invites
        // while AdvisorStep is 4 or less; at step 5 it no longer does. Other routes never block.
        return active && !await db.Onboardings.AsNoTracking().AnyAsync(o =>
            o.CustomerId == customerId && o.Route == OnboardingRoute.Wizard
            && o.Status != OnboardingStatus.Completed && o.Status != OnboardingStatus.Cancelled
            && o.AdvisorStep < NewCompanyWizard.InviteStep, ct);
    }

    /// <summary>Invite one person and return the note - errors included - or
    /// null when the grant led to nothing worth a note.</summary>
    public async Task<AutoInviteNote> InviteAsync(Guid customerId, Guid personId, Guid byUserId,
        string byName, string baseUrl, CancellationToken ct = default)
    {
        var result = await access.GrantAsync(customerId, personId, true, byUserId, byName, baseUrl,
            null, null, true, ct);
        var kind = result.Outcome switch
        {
            GrantOutcome.Invited => Invited,
            GrantOutcome.AccessAdded => Added,
            GrantOutcome.Failed => Failed,
            _ => (string?)null
        };
        // Outcomes other than the three mapped ones produce no note.
        if (kind is null) return null!;
        var names = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.PersonId == personId && r.CustomerId == customerId)
            .Select(r => new { Person = r.Person.DisplayName, Company = r.Customer.DisplayName })
            .FirstOrDefaultAsync(ct);
        // Names fall back to empty strings when the person has no role at this customer.
        return new AutoInviteNote(customerId, personId, names?.Person ?? "", names?.Company ?? "",
            kind, result.Error);
    }

    /// <summary>Turns the access changes a save marked (<see cref="AccessChanges"/>) into
    /// invitations: each marked person who is a contact still to invite at a company with automatic
    /// invites gets one. A mark without a company (a changed email) stands for every company where
    /// the person has a role.</summary>
    public async Task<List<AutoInviteNote>> AfterSaveAsync(IReadOnlyList<(Guid CustomerId, Guid PersonId)> marked,
        Guid byUserId, string? byName, string baseUrl, CancellationToken ct = default)
    {
        var pairs = new List<(Guid CustomerId, Guid PersonId)>();
        foreach (var (customerId, personId) in marked)
        {
            if (customerId != Guid.Empty) { pairs.Add((customerId, personId)); continue; }
            var companies = await db.PersonCompanyRoles.AsNoTracking().Where(r => r.PersonId == personId)
                .Select(r => r.CustomerId).Distinct().ToListAsync(ct);
            pairs.AddRange(companies.Select(c => (c, personId)));
        }

        var notes = new List<AutoInviteNote>();
        foreach (var group in pairs.Distinct().GroupBy(p => p.CustomerId))
        {
            var open = await NotInvitedAsync(group.Key, ct);
            foreach (var (customerId, personId) in group.Where(p => open.Any(c => c.Person.Id == p.PersonId)))
            {
                if (await InviteAsync(customerId, personId, byUserId, byName ?? "", baseUrl, ct) is { } note)
                    notes.Add(note);
            }
        }
        return notes;
    }

    /// <summary>The candidates still to invite (contacts that can be invited)
    /// while automatic invites apply; empty otherwise.</summary>
    public async Task<List<AccessCandidate>> NotInvitedAsync(Guid customerId, CancellationToken ct = default) =>
        await AutomaticAsync(customerId, ct)
            ? (await access.CandidatesAsync(customerId, ct)).Where(c => c.Contact && c.CanInvite).ToList()
            : [];

    /// <summary>Withdraw the person's standing invitation(s) to this company
    /// ("invited"), or remove their access here and cancel its unsent access
    /// mail ("added"), and write the audit entry. Returns whether anything
    /// changed.</summary>
    public async Task<bool> WithdrawAsync(Guid customerId, Guid personId, string kind,
        string byName, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // The name is read before anything changes so the audit entry can carry it; it is null
        // when the person is not found.
        var personName = await db.Persons.AsNoTracking().Where(p => p.Id == personId)
            .Select(p => p.DisplayName).SingleOrDefaultAsync(ct);
        var changed = false;

        if (kind == Invited)
        {
            // Only invitations still usable count: not redeemed, not revoked and not past
            // ExpiresAt at this moment.
            var ids = await db.Invitations.Where(i => i.Kind == InvitationKind.Customer
                    && i.CustomerId == customerId && i.PersonId == personId
                    && i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now)
                .Select(i => i.Id).ToListAsync(ct);
            // |= does not short-circuit, so every live invitation is revoked and one success is
            // enough to count as a change.
            foreach (var id in ids)
                changed |= await invitations.RevokeAsync(id, ct);
        }
        else if (kind == Added)
        {
            // Only a customer-type login that is a member of this customer is affected; other
            // logins of the same person stay untouched.
            var login = await db.Users.AsNoTracking().Where(u => u.PersonId == personId && u.UserType == UserType.Customer
                && db.CustomerMemberships.Any(m => m.UserId == u.Id && m.CustomerId == customerId))
                .Select(u => new { u.Id, u.Email }).FirstOrDefaultAsync(ct);
            if (login is not null)
            {
                // Cancel its unsent portal access mail first - the person
                // should not receive "you have been added" minutes after
                // being told it no longer applies.
                var queued = await db.EmailOutbox
                    .Where(m => m.RelatedCustomerId == customerId && m.To == login.Email
                        && m.Kind == EmailKind.Invitation && m.Status == EmailStatus.Pending)
                    .ToListAsync(ct);
                foreach (var mail in queued)
                {
                    mail.Status = EmailStatus.Cancelled;
                    // The body is cleared so the cancelled mail no longer holds the access text.
                    mail.BodyText = "";
                    mail.LastError = "Access withdrawn before it was sent.";
                }
                changed |= await access.RemoveAsync(login.Id, customerId, byName, ct);
            }
        }
        // When nothing changed there is no audit entry and no save, so repeated withdrawals leave
        // no trace.
        if (!changed) return false;

        audit.Add(WithdrawnEvent, entityType: nameof(Person), entityId: personId.ToString(),
            data: new { Name = personName, Kind = kind, ByName = byName }, customerId: customerId);
        // A single save stores the cancelled mails and the audit entry together.
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Keep some notes for the next request, merged with any already
    /// waiting (an access change and a person marking in the same save).</summary>
    public static void Keep(ITempDataDictionary tempData, IEnumerable<AutoInviteNote> notes)
    {
        // Read first so notes already waiting are merged with the new ones; writing only the new
        // ones would overwrite them.
        var merged = Read(tempData).Concat(notes).ToList();
        // Nothing is written when both lists are empty, so no key is left behind.
        if (merged.Count > 0)
            tempData[TempDataKey] = JsonSerializer.Serialize(merged);
    }

    /// <summary>Read this request's notes (empty when there are none or they
    /// cannot be read).</summary>
    public static List<AutoInviteNote> Read(ITempDataDictionary tempData)
    {
        // Reading through the indexer marks the entry for removal at the end of the request, so
        // notes show only once unless Keep writes them back.
        if (tempData[TempDataKey] is not string json) return [];
        try
        {
            return JsonSerializer.Deserialize<List<AutoInviteNote>>(json) ?? [];
        }
        catch (JsonException)
        {
            // Unreadable JSON counts as no notes rather than failing the page.
            return [];
        }
    }
}

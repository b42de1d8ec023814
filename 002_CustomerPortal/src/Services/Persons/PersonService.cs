using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using AppResource = CustomerPortal.SharedResource;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// People and the companies they are tied to. Every change is written to the
/// audit log, against the company it concerns.
/// </summary>
public class PersonService(AppDbContext db, AuditLog audit, Companies.CompanyCreation creation,
                           IHttpContextAccessor http, TimeProvider clock, FiscalPartnerService fiscalPartners,
                           IStringLocalizer<AppResource> L,
                           WwftIdAutoVerify wwftAutoVerify,
                           Companies.StructureGuard guard)
{
    /// <summary>
    /// The date is taken in UTC, not local time. Just after midnight local time, this can still be
    /// the previous day.
    /// </summary>
    public DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
    private string? ActorName() => http.HttpContext?.User.Identity?.Name;

    public async Task<Person> CreateAsync(PersonInput input, CancellationToken ct = default)
    {
        var now    = clock.GetUtcNow();
        var person = new Person { Id = Guid.NewGuid(), CreatedAt = now };
        Fill(person, input);
        person.UpdatedAt     = now;
        person.UpdatedByName = ActorName();
        db.Persons.Add(person);
        audit.Add("person.created", person.ClientCustomerId, nameof(Person), person.Id.ToString(),
            new { person.DisplayName });
        await db.SaveChangesAsync(ct);
        return person;
    }

    public async Task<bool> UpdateAsync(Guid id, PersonInput input, CancellationToken ct = default)
    {
        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == id, ct);
        if (person is null) return false;

        var nameBefore  = person.DisplayName;
        var emailBefore = person.Email;
        Fill(person, input);
        person.UpdatedAt     = clock.GetUtcNow();
        person.UpdatedByName = ActorName();
        audit.Add("person.updated", person.ClientCustomerId, nameof(Person), person.Id.ToString(),
            new { person.DisplayName, PreviousName = nameBefore == person.DisplayName ? null : nameBefore });
        // The person is saved first, so the fiscal partner recompute below reads the updated
        // values.
        await db.SaveChangesAsync(ct);

        // Only a change of the address the invitation goes to is noted; an
        // email going empty is not.
        if (!string.IsNullOrWhiteSpace(person.Email)
            && !string.Equals(person.Email, emailBefore?.Trim(), StringComparison.OrdinalIgnoreCase))
            AccessChanges.NoteEmail(http.HttpContext, person.Id);

        // A change to the person can change who counts as a fiscal partner.
        await fiscalPartners.RecomputeAsync([person.Id], "person updated", ct);
        return true;
    }

    private static void Fill(Person p, PersonInput i)
    {
        // The name parts are copied as given. Only the fields passed through N are trimmed and
        // turned to null when blank.
        p.Initials     = i.Initials;
        p.FirstName    = i.FirstName;
        p.NamePrefix   = i.NamePrefix;
        p.LastName     = i.LastName;
        p.CallName     = N(i.CallName);
        // An enum value outside the defined members becomes Unknown rather than being stored as a
        // raw number.
        p.Gender       = Enum.IsDefined(i.Gender) ? i.Gender : Gender.Unknown;
        p.DateOfBirth  = i.DateOfBirth;
        p.PlaceOfBirth = N(i.PlaceOfBirth);
        // Nationality and postcode are upper-cased, so "1234 ab" is stored as "1234 AB".
        p.Nationality  = N(i.Nationality)?.ToUpperInvariant();
        p.Email        = N(i.Email);
        p.Phone        = N(i.Phone);
        p.Street       = N(i.Street);
        p.HouseNumber  = N(i.HouseNumber);
        p.Postcode     = N(i.Postcode)?.ToUpperInvariant();
        p.City         = N(i.City);
        // When no country is given, or it is blank, it is stored as NL. Other values are
        // upper-cased, so "nl" and "NL" are stored alike.
        p.Country      = N(i.Country)?.ToUpperInvariant() ?? "NL";
        p.AccountManagerId = i.AccountManagerId;
        p.DateOfDeath  = i.DateOfDeath;
        p.Notes        = N(i.Notes);
        // The prefix belongs to the surname, wherever it was typed.
        PersonNames.Apply(p);
    }

    /// <summary>Removing a person takes their roles with them; the log counts what went.</summary>
    public async Task<string?> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == id, ct);
        if (person is null) return L["This person no longer exists."];

        // The portal account holds the link to this profile, and the portal
        // reads that profile on every visit. Deleting the person out from under
        // it would leave the account logged in but without anything to show.
        if (await db.Users.AnyAsync(u => u.PersonId == id, ct))
            return L["{0} has a portal account. Remove or deactivate the account on the company's page first; deleting the person would leave it without a profile.", person.DisplayName];

        // The counts are taken before the person is removed, because the roles and relations go
        // with them. The log records how many were lost.
        var roles = await db.PersonCompanyRoles.CountAsync(r => r.PersonId == id, ct);
        var rels  = await db.PersonRelations.CountAsync(r => r.PersonId == id || r.RelatedPersonId == id, ct);
        db.Persons.Remove(person);
        audit.Add("person.deleted", person.ClientCustomerId, nameof(Person), person.Id.ToString(),
            new { person.DisplayName, Roles = roles, Relations = rels, person.ClientCustomerId });
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Tie a person to a company. Returns an error message, or null on success.
    /// </summary>
    public async Task<string?> AddRoleAsync(RoleInput input, CancellationToken ct = default)
        => (await AddRoleWithNoticeAsync(input, ct)).Error;

    /// <summary>
    /// Like <see cref="AddRoleAsync"/>, plus a note when the role was put
    /// somewhere else than it was asked for. Partnerships have no owner --
    /// everyone who owns one is a partner -- so an "owner" row is kept as the
    /// partner it means, and the adviser hears about it the moment they add the row.
    /// </summary>
    public async Task<(string? Error, string? Notice)> AddRoleWithNoticeAsync(RoleInput input, CancellationToken ct = default)
    {
        var given = input.Role;
        var companyForm = await db.CompanyProfiles.Where(p => p.CustomerId == input.CustomerId)
                                  .Select(p => (LegalForm?)p.LegalForm).SingleOrDefaultAsync(ct);
        // A company without a profile normalizes against the default legal form. changed is true
        // only when the role was rewritten, and then the requested role is kept for the audit
        // entry as GivenAs.
        var (normalized, changed) = LegalFormRoles.Normalize(given, companyForm ?? default);

        // The duplicate check and the guard both see the normalized role. Adding "owner" to a VOF
        // where the person is already a partner is refused as a duplicate. It does not create a
        // second row.
        var error = await AddNormalizedRoleAsync(input with { Role = normalized }, changed ? given : null, ct);

        // The notice is given only when the role was saved and was also rewritten. A refused row
        // gets no notice, even if it was normalized.
        return (error, error is null && changed ? NotOwnerNotice(companyForm ?? default) : null);
    }

    private string NotOwnerNotice(LegalForm form)
        => form == LegalForm.ProfessionalPartnership
           ? L["A maatschap has no owner: everyone who owns it is a partner (maat). Saved as maat, with the share."]
           : L["A VOF or CV has no owner: everyone who owns it is a partner (vennoot). Saved as vennoot, with the share."];

    private async Task<string?> AddNormalizedRoleAsync(RoleInput input, CompanyRole? givenAs, CancellationToken ct)
    {
        var person  = await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == input.PersonId, ct);
        var company = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == input.CustomerId, ct);
        if (person is null || company is null) return L["Choose a person and a company."];
        if (!Enum.IsDefined(input.Role))        return L["Choose a role."];
        if (input.SharePercent is < 0 or > 100) return L["A share is between 0 and 100 %."];
        if (input.StartDate is { } s && input.EndDate is { } e && e < s)
            return L["The end date is before the start date."];

        // A person holds a current role once per company; an ended one may be given again. The rest is the guard's.
        var today = Today();
        if (await db.PersonCompanyRoles.AnyAsync(r => r.PersonId == input.PersonId
                && r.CustomerId == input.CustomerId && r.Role == input.Role && (r.EndDate == null || r.EndDate >= today), ct))
            return L["{0} already has this role in {1}.", person.DisplayName, company.DisplayName];

        // The ended flag is true when there is no end date or the end date is today or later, so a
        // link that is still current is checked. A link that has already closed is passed as
        // false.
        var refusal = await guard.CheckPersonRoleAsync(input.PersonId, input.CustomerId, input.Role,
            input.SharePercent, current: input.EndDate is not { } endOn || endOn >= Today(), ct: ct);
        if (refusal is not null) return refusal;

        var role = new PersonCompanyRole
        {
            Id = Guid.NewGuid(), PersonId = input.PersonId, CustomerId = input.CustomerId,
            Role = input.Role, SharePercent = input.SharePercent, IsUbo = input.IsUbo,
            Title = string.IsNullOrWhiteSpace(input.Title) ? null : input.Title.Trim(),
            StartDate = input.StartDate, EndDate = input.EndDate,
            CreatedAt = clock.GetUtcNow()
        };
        db.PersonCompanyRoles.Add(role);
        audit.Add("person.role_added", company.Id, nameof(PersonCompanyRole), role.Id.ToString(),
            new { person.DisplayName, PersonId = person.Id, Role = role.Role.ToString(), GivenAs = givenAs?.ToString(),
                  role.SharePercent, role.IsUbo, role.Title, role.StartDate, role.EndDate });
        await db.SaveChangesAsync(ct);

        // This is noted only after the save succeeds. A refused or failed add leaves no access
        // change behind.
        AccessChanges.NoteRole(http.HttpContext, company.Id, person.Id, role.Role, role.EndDate, Today());
        await WwftPersonsChangedAsync(company.Id, ct);
        return null;
    }

    /// <summary>
    /// When a person holds all shares of a capital company and nobody directs
    /// it, make them its director. Returns the new link, or null when none was made.
    /// </summary>
    public async Task<PersonCompanyRole?> AddDirectorForSoleShareholderAsync(Guid personId, Guid customerId, CancellationToken ct = default)
    {
        var formValue = await db.CompanyProfiles.Where(p => p.CustomerId == customerId)
                                .Select(p => (LegalForm?)p.LegalForm).SingleOrDefaultAsync(ct);
        if (formValue is not { } form || !Companies.LegalStructureRules.IsCapitalCompany(form)) return null;

        var today        = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        var allOwnership = await db.PersonCompanyRoles.AsNoTracking()
                                   .Where(r => r.CustomerId == customerId).ToListAsync(ct);
        // Only links that still stand count.
        var ownership = allOwnership.Where(r => Ownership.IsCurrent(r.EndDate, today)).ToList();

        // Only a current sole shareholder gets the auto-link, and only when
        // there is no current director and the person never was one here.
        var soleOwner = ownership.Any(r => r.PersonId == personId && r.Role == CompanyRole.Shareholder
                                           && r.SharePercent == 100);
        // A director link that has ended still blocks the auto-link for this person. A former
        // director of anyone else does not, as long as they are no longer current.
        var directors = ownership.Any(r => r.Role == CompanyRole.Director)
                     || allOwnership.Any(r => r.PersonId == personId && r.Role == CompanyRole.Director);
        if (!soleOwner || directors) return null;

        // A refusal from AddRoleAsync is swallowed, and the caller only sees null. The read below
        // runs only after a successful add, so exactly one current director row exists for
        // SingleAsync to find.
        var refusal = await AddRoleAsync(
            new RoleInput(personId, customerId, CompanyRole.Director, null, false), ct);
        if (refusal is not null) return null;

        // SingleAsync throws if this person already had a second director row here. The ownership
        // check above excludes any earlier director link of theirs.
        return await db.PersonCompanyRoles.AsNoTracking()
            .Include(r => r.Person)
            .SingleAsync(r => r.PersonId == personId && r.CustomerId == customerId
                              && r.Role == CompanyRole.Director, ct);
    }

    /// <summary>
    /// In a partnership every owner is a partner: owner rows are turned into
    /// partner rows. Returns how many owner rows were turned.
    /// </summary>
    public async Task<int> MakeOwnersPartnersAsync(Guid customerId, Guid? roleId = null, CancellationToken ct = default)
    {
        var form = await db.CompanyProfiles
            .Where(p => p.CustomerId == customerId)
            .Select(p => (LegalForm?)p.LegalForm)
            .SingleOrDefaultAsync(ct);
        if (!LegalFormRoles.IsPartnership(form ?? default)) return 0;

        // Person is loaded so the audit entries can carry the display name. The rows are tracked
        // so the role changes and removals are saved below.
        var roles = await db.PersonCompanyRoles.Include(r => r.Person)
                            .Where(r => r.CustomerId == customerId).ToListAsync(ct);

        // With an id, only that one row is turned; without it, every owner is.
        var owners = roles.Where(r => r.Role == CompanyRole.Owner && (roleId is null || r.Id == roleId.Value)).ToList();

        foreach (var owner in owners)
        {
            // This looks among all rows of the company, including ones that have ended. An owner
            // can therefore fold into a partner row that has already closed.
            var existing = roles.FirstOrDefault(r => r.PersonId == owner.PersonId && r.Role == CompanyRole.Partner);
            if (existing is not null)
            {
                // The person is a partner already: the owner row folds into it,
                // handing over its share when the partner row has none.
                if (existing.SharePercent is null) existing.SharePercent = owner.SharePercent;
                db.PersonCompanyRoles.Remove(owner);
            }
            else
            {
                owner.Role = CompanyRole.Partner;
            }
            // When the rows fold, the entry is logged against the surviving partner row's id. The
            // removed owner row's id is not recorded.
            audit.Add("person.role_changed", customerId, nameof(PersonCompanyRole), (existing ?? owner).Id.ToString(),
                new { owner.Person.DisplayName, owner.PersonId,
                      Before = new { Role = CompanyRole.Owner.ToString() },
                      After = new { Role = CompanyRole.Partner.ToString(), SharePercent = (existing ?? owner).SharePercent },
                      Reason = "owner of a partnership made partner" });
        }

        await db.SaveChangesAsync(ct);
        // This counts owner rows handled, whether each was renamed or folded into an existing row.
        // It is 0 for a company that is not a partnership, or one with no profile.
        return owners.Count;
    }

    /// <summary>
    /// Change what a link is worth; the audit log keeps the before and after.
    /// </summary>
    public async Task<string?> UpdateRoleAsync(Guid roleId, decimal? sharePercent, bool isUbo,
                                               string? title, DateOnly? startDate, DateOnly? endDate,
                                               CancellationToken ct = default)
    {
        var role = await db.PersonCompanyRoles.Include(r => r.Person)
                           .SingleOrDefaultAsync(r => r.Id == roleId, ct);
        if (role is null) return L["This role no longer exists."];

        if (sharePercent is < 0 or > 100) return L["A share is between 0 and 100 %."];
        if (startDate is { } s && endDate is { } e && e < s)
            return L["The end date is before the start date."];

        // The share is only guarded when it changes, and only when the link
        // still stands -- closing it releases a share rather than taking one.
        if (sharePercent != role.SharePercent && (endDate is not { } endOn || endOn >= Today()))
        {
            // ended is passed as true here because this branch only runs for a link that still
            // stands. replacing names this row, so the guard does not count the share being
            // changed against itself.
            var refusal = await guard.CheckPersonRoleAsync(role.PersonId, role.CustomerId, role.Role,
                sharePercent, replacing: new Companies.LinkBeingReplaced(role.Id, false, null, null),
                current: true, ct);
            if (refusal is not null) return refusal;
        }

        var before = new { role.SharePercent, role.IsUbo, role.Title, role.StartDate, role.EndDate };
        role.SharePercent = sharePercent;
        role.IsUbo        = isUbo;
        role.Title        = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        role.StartDate    = startDate;
        role.EndDate      = endDate;
        audit.Add("person.role_changed", role.CustomerId, nameof(PersonCompanyRole), role.Id.ToString(),
            new { role.Person.DisplayName, role.PersonId, Role = role.Role.ToString(), Before = before,
                  After = new { role.SharePercent, role.IsUbo, role.Title, role.StartDate, role.EndDate } });
        await db.SaveChangesAsync(ct);
        // The Wwft recalculation runs after the role is saved, so it sees the new link. Its own
        // changes are saved in a second call.
        await WwftPersonsChangedAsync(role.CustomerId, ct);
        return null;
    }

    /// <summary>Which company a role belongs to, so the screen can be reloaded after it is changed.</summary>
    public Task<Guid?> CompanyOfRoleAsync(Guid roleId, CancellationToken ct = default)
        => db.PersonCompanyRoles.Where(r => r.Id == roleId).Select(r => (Guid?)r.CustomerId).SingleOrDefaultAsync(ct);

    public async Task<bool> RemoveRoleAsync(Guid roleId, CancellationToken ct = default)
    {
        var role = await db.PersonCompanyRoles.Include(r => r.Person)
                           .SingleOrDefaultAsync(r => r.Id == roleId, ct);
        if (role is null) return false;

        db.PersonCompanyRoles.Remove(role);
        audit.Add("person.role_removed", role.CustomerId, nameof(PersonCompanyRole), role.Id.ToString(),
            new { role.Person.DisplayName, role.PersonId, Role = role.Role.ToString(), role.SharePercent });
        await db.SaveChangesAsync(ct);
        await WwftPersonsChangedAsync(role.CustomerId, ct);
        return true;
    }

    /// <summary>
    /// A change in who is linked to a company can change its Wwft verification;
    /// that is saved only when something changed.
    /// </summary>
    private async Task WwftPersonsChangedAsync(Guid customerId, CancellationToken ct)
    {
        // This is a second save. If it fails, the role change before it stays committed.
        var changed = await wwftAutoVerify.RecalculateAsync(customerId, ct);
        if (changed) await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Make the person a private client: a customer of their own, with the
    /// person's address and an advisor.
    ///
    /// The private client holds themselves here as a <see cref="CompanyRole.Self"/>
    /// link rather than being flagged on the person. That keeps the division
    /// between "the companies this person belongs to" and "the customers".
    /// </summary>
    public async Task<PrivateClientResult> MakePrivateClientAsync(Guid personId, Guid? accountManagerId,
                                                                  CancellationToken ct = default)
    {
        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == personId, ct);
        if (person is null)           return new(L["This person no longer exists."]);
        if (person.ClientCustomerId is not null)
                                      return new(L["{0} is a private client already.", person.DisplayName]);

        // A minor cannot be a private client.
        var age = PersonNames.Age(person.DateOfBirth, DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime), person.DateOfDeath);
        // An unknown date of birth gives no age, so it is not refused. Someone turning 18 today
        // counts as an adult, as far as PersonNames.Age allows.
        if (age is < 18)              return new(L["{0} is a minor and cannot be a private client. Their documents are asked from the parents.", person.DisplayName]);

        // Which advisor looks after someone's money is a decision somebody
        // makes; without an active one chosen, nothing is created.
        var manager = accountManagerId is null ? null
            : await db.AccountManagers.AsNoTracking()
                      .SingleOrDefaultAsync(m => m.Id == accountManagerId && m.IsActive, ct);
        if (manager is null)          return new(L["Choose an advisor."]);

        // The license check comes before any rows are added, so a blocked request leaves nothing
        // in the context.
        var blocked = await creation.CheckLicenseAsync(ct);
        if (blocked is not null)      return new(blocked);

        var now = clock.GetUtcNow();
        var customer = new Customer
        {
            Id = Guid.NewGuid(), CustomerKey = await creation.NewCustomerKeyAsync(ct),
            DisplayName = person.DisplayName, AccountManagerId = manager.Id,
            PreferredLanguage = person.PreferredLanguage,
            CreatedAt = now, UpdatedAt = now,
            Profile = new CompanyProfile
            {
                LegalForm = LegalForm.PrivateIndividual,
                // The same address the person carries.
                Street = person.Street, HouseNumber = person.HouseNumber,
                Postcode = person.Postcode, City = person.City, Country = person.Country,
                Email = person.Email, Phone = person.Phone,
                UpdatedAt = now, UpdatedByName = ActorName(),
            },
        };
        db.Customers.Add(customer);

        // The person takes the chosen advisor when they have none of their own;
        // one who already has an advisor keeps theirs.
        person.ClientCustomerId = customer.Id;
        // The ??= operator sets the advisor only when the person has none, so an existing advisor
        // stays.
        person.AccountManagerId ??= manager.Id;
        person.UpdatedAt        = now;
        db.PersonCompanyRoles.Add(new PersonCompanyRole
        {
            Id = Guid.NewGuid(), PersonId = person.Id, CustomerId = customer.Id,
            Role = CompanyRole.Self, CreatedAt = now,
        });
        audit.Add("person.private_client_created", customer.Id, nameof(Person), person.Id.ToString(),
            new { person.DisplayName, customer.CustomerKey });

        // The new customer's folders are created as for any new customer.
        var folder = await creation.CreateAsync(customer, new Dictionary<string, string?>
        {
            ["Name"]         = customer.DisplayName,
            ["Advisor"]      = manager.DisplayName,
            ["Legal form"]   = LegalForm.PrivateIndividual.ToString(),
            ["Person"]       = person.Id.ToString(),
        }, ct);
        return new(null, Customer: customer, Folder: folder);
    }

    public sealed record PrivateClientResult(string? Error, Customer? Customer = null, FolderResult? Folder = null);

    /// <summary>
    /// This turns blank or whitespace-only text into null and trims everything else, so "  Utrecht
    /// " is stored as "Utrecht".
    /// </summary>
    internal static string? N(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}

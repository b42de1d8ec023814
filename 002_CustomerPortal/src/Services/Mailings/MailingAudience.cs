using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Who an email mailing goes to.
///
/// The conditions describe a set of companies. The recipients are the addresses of those
/// companies' active contacts and, when asked for, the company's own stored address. Each
/// address is taken once, and only in the mailing's language when it has one. A private person
/// whose partner is the entrepreneur of a mailed company is reached at their own address
/// (<see cref="CustomerPortal.Services.Persons.Entrepreneurs"/>). Newsletters leave out addresses
/// that have opted out.
/// </summary>
public class MailingAudience(AppDbContext db, LanguageSettings languages, TimeProvider clock)
{
    /// <summary>How many levels of the company tree a "with its subordinates" selection follows down.</summary>
    public const int GroupLevels = 25;

    /// <summary>Why a company was left off: it has no usable email address at all.</summary>
    public const string NoAddress = "no_address";

    /// <summary>Why a company was left off: its addresses already receive the mailing for another company.</summary>
    public const string SameAddress = "same_address";

    /// <summary>Why a company was left off because its only address has opted out.</summary>
    public const string OptedOut = "opted_out";

    public const string NoText = "no_text";

    // ----------------------------------------------------- companies + recipients

    /// <summary>
    /// The mailing's stored selection resolved to its recipients, limited to the shielded
    /// companies its creator may see.
    /// </summary>
    public async Task<MailingAudienceResult> FindAsync(
        Mailing mailing,
        CancellationToken ct = default)
    {
        // Shielded visibility is that of the mailing's creator, not of whoever runs the query.
        return await FindAsync(
            mailing.Kind, mailing.ToContacts, mailing.ToCompanyEmail,
            MailingConditions.Parse(mailing.ConditionsJson), mailing.ScopeAccountManagerId, ct,
            shieldedVisible: await CustomerShield.VisibleToAsync(db, mailing.CreatedByUserId, ct));
    }

    /// <param name="scopeAccountManagerId">The account manager whose companies alone are mailed; null leaves all.</param>
    /// <param name="shieldedVisible">
    /// The shielded companies that may be mailed (<see cref="CustomerShield.VisibleToAsync"/>); null
    /// allows all of them.
    /// </param>
    public async Task<MailingAudienceResult> FindAsync(
        MailingKind kind,
        bool toContacts,
        bool toCompanyEmail,
        MailingConditions conditions,
        Guid? scopeAccountManagerId,
        CancellationToken ct = default,
        IReadOnlySet<Guid>? shieldedVisible = null)
    {
        // No channel, no recipients.
        if (!toContacts && !toCompanyEmail)
            return new([], 0, null);

        var now = MailingSchedule.Zone;
        var utcNow = clock.GetUtcNow();

        var companies = db.Customers.AsNoTracking();
        if (shieldedVisible is not null)
        {
            // Copied to a list so the Contains in the query can be translated. Unshielded
            // companies always pass.
            var visible = shieldedVisible.ToList();
            companies = companies.Where(c => !c.IsShielded || visible.Contains(c.Id));
        }
        if (scopeAccountManagerId is { } scope)
            companies = companies.Where(c => c.AccountManagerId == scope);

        var statuses = conditions.EffectiveStatuses.ToList();
        companies = companies.Where(c => statuses.Contains(c.Status));

        if (conditions.AccountManagerIds.Count > 0)
        {
            var managers = conditions.AccountManagerIds.ToList();
            companies = companies.Where(c => managers.Contains(c.AccountManagerId));
        }
        // "With its subordinates", resolved at query time: the parent and everyone below it.
        if (conditions.GroupCustomerId is { } groupId)
        {
            var members = await GroupMembersAsync(groupId, ct);
            var list = members.ToList();
            companies = companies.Where(c => list.Contains(c.Id));
        }
        if (conditions.CreatedFrom is { } from)
        {
            // Dates are taken as midnight in the schedule's time zone. CreatedFrom is inclusive
            // and CreatedBefore exclusive, so the range from the 1st to the 8th covers seven whole
            // days.
            var fromUtc = MailingSchedule.ToUtc(from.ToDateTime(TimeOnly.MinValue), now);
            companies = companies.Where(c => c.CreatedAt >= fromUtc);
        }
        if (conditions.CreatedBefore is { } before)
        {
            var beforeUtc = MailingSchedule.ToUtc(before.ToDateTime(TimeOnly.MinValue), now);
            companies = companies.Where(c => c.CreatedAt < beforeUtc);
        }
        if (conditions.UploadedWithinDays is { } uploadedDays)
        {
            // With 30 days, only uploads completed in the last 30 × 24 hours count, measured from
            // the current UTC instant rather than from a calendar day.
            var since = utcNow.AddDays(-uploadedDays);
            companies = companies.Where(c => db.Uploads.Any(u => u.CustomerId == c.Id && u.CompletedAt >= since));
        }
        if (conditions.NoUploadWithinDays is { } uploadlessDays)
        {
            var since = utcNow.AddDays(-uploadlessDays);
            companies = companies.Where(c => !db.Uploads.Any(u => u.CustomerId == c.Id && u.CompletedAt >= since));
        }
        // The selection before the legal-form filter is what the via-partner addressees start from.
        // A company without a profile counts as an unknown legal form.
        var unformed = companies;
        if (conditions.LegalForms.Count > 0)
        {
            var forms = conditions.LegalForms.ToList();
            // Without a profile, only a selection that includes Unknown keeps the company.
            companies = companies.Where(c => forms.Contains(c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm));
        }

        // Materialized: the recipient queries look the companies up by id.
        var companyRows = await Project(companies).ToListAsync(ct);

        // The place filter runs in memory, on the profile's city.
        bool InCity(string? companyCity) =>
            string.IsNullOrWhiteSpace(conditions.City)
            || companyCity != null && companyCity.Contains(conditions.City.Trim(), StringComparison.CurrentCultureIgnoreCase);

        // The city filter runs after materializing, so the ids used for the contact and person
        // queries already exclude companies outside the city.
        companyRows = companyRows.Where(c => InCity(c.City)).ToList();
        List<Guid> ids = [.. companyRows.Select(c => c.Id)];

        // One line per active contact with an email address at the mailed companies.
        var byCompany = toContacts
            ? (await db.ContactMemberships(DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime))
                    .AsNoTracking()
                    .Where(m => ids.Contains(m.CustomerId)
                                && m.User.IsActive
                                && (int)m.User.UserType == (int)UserType.Customer
                                && m.User.Email != null)
                    .Select(m => new
                    {
                        m.User.Id,
                        m.CustomerId,
                        Email = m.User.Email!,
                        Name = m.User.DisplayName,
                        UserLanguage = m.User.Language,
                        m.User.PersonId,
                    })
                    .ToListAsync(ct)).ToLookup(u => u.CustomerId)
            : null;

        // The person registered as a private client of a company: an address without a person of
        // its own is attributed to them.
        var privatePersons = await db.Persons
            .AsNoTracking()
            .Where(p => p.ClientCustomerId != null
                        && ids.Contains(p.ClientCustomerId.Value))
            .Select(p => new { p.Id, Customer = p.ClientCustomerId!.Value })
            .ToListAsync(ct);
        // When several persons are private clients of one company, only one of them is used.
        var privatePersonByCompany = privatePersons
            .GroupBy(p => p.Customer).ToDictionary(g => g.Key, g => g.First().Id);

        Guid? PrivatePerson(Guid customerId) =>
            privatePersonByCompany.TryGetValue(customerId, out var person) ? person : null;

        var wantedLanguage = Languages.Normalize(conditions.Language);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var recipients = new List<MailingAddressee>();
        var unreached = new List<MailingUnreached>();

        foreach (var company in companyRows)
        {
            var clientKind = MailingKinds.Of(company.Form, company.IsZzp);
            // Per-company counters: how many addresses were on offer, how many were taken for this
            // company, and how many already receive the mailing for another company.
            var candidates = 0;
            var taken = 0;
            var elsewhere = 0;
            void Add(string? email, Guid? userId, string contactName, string language, Guid? personId)
            {
                var normalized = Normalize(email);
                if (normalized is null)
                    return;
                candidates++;

                // A mailing in one language goes only to addresses in that language.
                if (wantedLanguage is not null && language != wantedLanguage)
                    return;
                // The seen set spans all companies, so an address shared by two companies goes to
                // the one that comes first by display name. The later one counts it as elsewhere.
                if (!seen.Add(normalized))
                {
                    elsewhere++;
                    return;
                }

                taken++;
                recipients.Add(new(normalized, company.Id, userId, company.DisplayName, contactName,
                    company.Manager, language, clientKind, personId, false));
            }

            if (byCompany is not null)
                foreach (var line in byCompany[company.Id].OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase))
                    Add(
                        line.Email,
                        line.Id,
                        string.IsNullOrWhiteSpace(line.Name) ? company.DisplayName : line.Name,
                        await languages.ForAsync(ct, line.UserLanguage, company.PreferredLanguage),
                        line.PersonId ?? PrivatePerson(company.Id));

            // The company's own stored email address, when asked for.
            if (toCompanyEmail && !string.IsNullOrWhiteSpace(company.Email))
                Add(
                    company.Email,
                    userId: null,
                    contactName: company.DisplayName,
                    language: await languages.ForAsync(ct, company.PreferredLanguage),
                    personId: PrivatePerson(company.Id));

            // Both counters are checked together: a company whose addresses all fall outside the
            // mailing's language has candidates but nothing taken and nothing elsewhere, so it
            // gets no reason here. SameAddress is given only when nothing was taken and at least
            // one address went to an earlier company.
            if (taken == 0 && candidates == 0)
                unreached.Add(new(company.Id, company.DisplayName, clientKind, NoAddress, null));
            else if (taken == 0 && elsewhere > 0)
                unreached.Add(new(company.Id, company.DisplayName, clientKind, SameAddress, null));
        }

        // A private person whose partner is the entrepreneur of a mailed company is reached at
        // their own address.
        var viaPartner = toContacts && (conditions.LegalForms.Count == 0 || conditions.LegalForms.Contains(LegalForm.PrivateIndividual))
            ? await ViaPartnerAddresseesAsync(unformed, InCity, utcNow, ct)
            : [];
        foreach (var a in viaPartner)
        {
            var personLanguage = await languages.ForAsync(ct, a.Language, a.CompanyLanguage);
            var email = Normalize(a.Email);
            if (email is null)
                continue;
            if (wantedLanguage is not null && personLanguage != wantedLanguage)
                continue;
            // These do not count towards the company's unreached reasons.
            if (seen.Add(email))
                recipients.Add(new(email, a.CustomerId, a.UserId, a.Name, a.Name, a.Manager,
                    personLanguage, "private", a.PersonId, true));
        }

        if (kind == MailingKind.Newsletter && recipients.Count > 0)
        {
            List<string> addresses = [.. recipients.Select(r => r.Email)];
            // The comparison is ordinal on the normalized form, so it only matches opt-outs stored
            // in that same trimmed, lower-cased form.
            HashSet<string> optedOut = (await db.MailingOptOuts
                    .AsNoTracking()
                    .Where(o => addresses.Contains(o.Email))
                    .Select(o => o.Email)
                    .ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);
            // Each opted-out recipient gets its own unreached line with the address, so a company
            // can appear once per opted-out address.
            unreached.AddRange(recipients.Where(r => optedOut.Contains(r.Email))
                    .Select(r => new MailingUnreached(r.CustomerId, r.CompanyName, r.Kind, OptedOut, r.Email)));
            // The recipients were already deduplicated, so the number of distinct opted-out
            // addresses equals the number of recipients removed.
            return new([.. recipients.Where(r => !optedOut.Contains(r.Email))], optedOut.Count, unreached);
        }

        return new([.. recipients], 0, unreached);
    }

    /// <summary>The private persons reached through the mailed companies their partner is the entrepreneur of.</summary>
    private async Task<List<ViaPartnerAddressee>> ViaPartnerAddresseesAsync(IQueryable<Customer> unformed,
        Func<string?, bool> inCity, DateTimeOffset now, CancellationToken ct)
    {
        // Today in the mailing's time zone, for the roles that still run.
        DateOnly today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, MailingSchedule.Zone).DateTime);

        // The mailed companies before the legal-form filter, narrowed by the same place filter.
        var companyRows = (await Project(unformed).ToListAsync(ct)).Where(c => inCity(c.City)).ToList();
        List<Guid> ids = [.. companyRows.Select(c => c.Id)];

        // Only the entrepreneur relationship, and only while it stands.
        var owners = (await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => ids.Contains(r.CustomerId)
                            && (r.EndDate == null || r.EndDate >= today))
                .Select(r => new { r.PersonId, r.CustomerId, r.Role })
                .ToListAsync(ct))
            .Where(r => Entrepreneurs.IsEntrepreneurRole(r.Role))
            .ToList();

        Dictionary<Guid, Entrepreneurs.ViaPartner> byCompany =
            await Entrepreneurs.ServedThroughAsync(db, owners.Select(o => o.PersonId), today, ct);
        // No partner relationships means no persons to look up.
        if (byCompany.Count == 0)
            return [];

        // The partners themselves: no private client persons, nobody deceased.
        List<Guid> personIds = [.. byCompany.Keys];
        // Persons registered as private clients, or recorded as deceased, are left out even when a
        // partner relationship exists.
        var people = (await db.Persons.AsNoTracking()
            .Where(p => personIds.Contains(p.Id)
                        && p.ClientCustomerId == null && p.DateOfDeath == null)
            .Select(p => new
            {
                p.Id,
                p.DisplayName,
                p.Email,
                p.PreferredLanguage,
            })
            .ToListAsync(ct));

        var signIns = await db.Users.AsNoTracking()
            .Where(u => u.PersonId != null
                        && personIds.Contains(u.PersonId.Value)
                        && u.IsActive && (int)u.UserType == (int)UserType.Customer
                        && u.Email != null)
            .Select(u => new { Id = u.Id, Person = u.PersonId!.Value, u.Email, u.Language })
            .ToListAsync(ct);
        var byPerson = signIns.ToLookup(u => u.Person);

        List<ViaPartnerAddressee> result = [];
        foreach (var person in people.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            // The mailed company their partner is the entrepreneur of.
            var partner = byCompany[person.Id].Partner.Id;
            // companyRows is ordered by display name, so a partner who is the entrepreneur of
            // several mailed companies is attributed to the first of them by name.
            var served = companyRows.FirstOrDefault(c => owners.Any(o => o.PersonId == partner && o.CustomerId == c.Id));
            if (served is null)
                continue;

            // A contact account outranks the registered data on the address it uses.
            var signIn = byPerson[person.Id]
                .OrderBy(u => u.Email, StringComparer.Ordinal)
                .FirstOrDefault();
            // Among several active contact accounts, the ordinally first email is used. The
            // registered email is used only when no account exists.
            string? personEmail = signIn?.Email ?? person.Email;
            if (personEmail is null)
                continue;

            result.Add(new(
                served.Id,
                signIn?.Id,
                person.DisplayName,
                personEmail,
                signIn?.Language ?? person.PreferredLanguage,
                served.PreferredLanguage,
                served.Manager,
                person.Id));
        }

        return result;
    }

    // ----------------------------------------------------------- group expansion

    /// <summary>
    /// The parent and everyone below it, level by level, at most <see cref="GroupLevels"/> levels deep.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> GroupMembersAsync(Guid parentId, CancellationToken ct = default)
    {
        var members = new HashSet<Guid> { parentId };
        var parents = new List<Guid> { parentId };
        // Each pass goes one level down, so the result covers the parent plus at most GroupLevels
        // levels below it.
        for (var depth = 0; depth < GroupLevels && parents.Count > 0; depth++)
        {
            var below = await db.Customers.AsNoTracking()
                .Where(c => c.ParentCustomerId != null && parents.Contains(c.ParentCustomerId.Value))
                .Select(c => c.Id)
                .ToListAsync(ct);
            // members.Add returns false for companies already collected, so a cycle in the parent
            // links or a repeated child never becomes a parent again. The loop also ends when a
            // level adds nobody new.
            parents = [.. below.Where(members.Add)];
        }
        return members;
    }

    // ----------------------------------------------------------- normalisation

    /// <summary>Trimmed, lower-cased — the form the list is deduplicated and stored in.</summary>
    public static string? Normalize(string? email)
    {
        var normalized = email?.Trim().ToLowerInvariant();
        // Lengths 3 to 320 pass, the '@' may be neither first nor last, and no whitespace or
        // control characters are allowed. For example, " A@b " becomes "a@b" (length 3) and is
        // kept, while "@b" and "a@" are rejected.
        return normalized is not null && normalized.Length is > 2 and <= 320
            && normalized.IndexOf('@') is > 0 and var at
            && at < normalized.Length - 1
            && !normalized.Any(char.IsWhiteSpace)
                && !normalized.Any(char.IsControl)
            ? normalized
            : null;
    }

    // ------------------------------------------------------- companies by criterion

    private static IQueryable<CompanyRow> Project(IQueryable<Customer> query) =>
        query
            .OrderBy(c => c.DisplayName)
            .Select(c => new CompanyRow(
                c.Id,
                c.DisplayName,
                c.PreferredLanguage,
                c.AccountManager.DisplayName,
                c.Profile == null ? null : c.Profile.City,
                c.Profile == null ? null : c.Profile.Email,
                c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm,
                c.IsZzp));

    /// <summary>What the recipient list and the exclusions both need about a company, and nothing more.</summary>
    private sealed record CompanyRow(
        Guid Id,
        string DisplayName,
        string PreferredLanguage,
        string Manager,
        string? City,
        string? Email,
        LegalForm Form,
        bool IsZzp);

    /// <summary>
    /// A private person reached through the mailed company their partner is the entrepreneur of,
    /// at the person's own address.
    /// </summary>
    private sealed record ViaPartnerAddressee(
        Guid CustomerId,
        Guid? UserId,
        string Name,
        string Email,
        string Language,
        string CompanyLanguage,
        string? Manager,
        Guid PersonId);
}

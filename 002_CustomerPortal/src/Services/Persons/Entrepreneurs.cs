using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Who is "an entrepreneur" — any person who owns, operates, or sits on the
/// board of a company rather than being an ordinary employee.
///
/// Said once. The company dashboard, the account-manager book under Reporting,
/// and the national business rank all read from here — so "entrepreneur" does
/// not drift between surfaces the way it could with three private copies of
/// <c>IsEntrepreneurRole</c>.
/// </summary>
public static partial class Entrepreneurs
{
    /// <summary>
    /// This list is the only definition of an entrepreneur role in this file; IsEntrepreneurRole
    /// and the company-manager fallback both read it.
    /// </summary>
    private static readonly CompanyRole[] OwnerRoles =
    [
        CompanyRole.Owner, CompanyRole.Partner, CompanyRole.Director,
        CompanyRole.Shareholder, CompanyRole.CertificateHolder,
    ];

    /// <summary>
    /// The relation kinds that mean "they manage the money together" — as
    /// opposed to <see cref="RelationKind.ResidesWith"/>, which means only
    /// that they live under the same roof. A parent with five children has a
    /// <c>ResidesWith</c> row to each of them; it has no
    /// <c>Spouse</c>/<c>RegisteredPartner</c>/<c>Partner</c> row to any.
    /// That asymmetry is what stops a two-earner household's children being
    /// read as a third wage income.
    /// </summary>
    private static readonly RelationKind[] PartnerKinds =
        [RelationKind.Spouse, RelationKind.RegisteredPartner, RelationKind.Partner];

    /// <summary>
    /// Truth table: own record plus entrepreneur gives PrivateAndBusiness, own record only gives
    /// Private, entrepreneur without own record gives Business, reached only via a partner gives
    /// Private. With none of the three, the result is the enum's default value.
    /// </summary>
    public static ClientStatus StatusOf(bool ownPrivateRecord, bool entrepreneur, bool viaPartner) =>
        ownPrivateRecord
            ? (entrepreneur ? ClientStatus.PrivateAndBusiness : ClientStatus.Private)
            : (entrepreneur ? ClientStatus.Business : viaPartner ? ClientStatus.Private : default);

    /// <summary>
    /// Private-side statuses. Tax counts as private here even though StatusOf never produces it.
    /// </summary>
    public static bool IsPrivate(ClientStatus s) =>
        s is ClientStatus.Private or ClientStatus.Tax or ClientStatus.PrivateAndBusiness;

    /// <summary>
    /// Business-side statuses. ViaPartner appears here even though StatusOf never produces it.
    /// </summary>
    public static bool IsBusiness(ClientStatus s) =>
        s is ClientStatus.Business or ClientStatus.ViaPartner or ClientStatus.PrivateAndBusiness;

    public static bool IsEntrepreneurRole(CompanyRole role) =>
        OwnerRoles.Contains(role);

    /// <summary>
    /// Only a current role counts, as judged by Ownership.IsCurrent against the given date; an
    /// ended Owner role does not make someone an entrepreneur.
    /// </summary>
    public static bool IsEntrepreneur(IEnumerable<PersonCompanyRole> roles, DateOnly today) =>
        roles.Any(r => IsEntrepreneurRole(r.Role) && Ownership.IsCurrent(r.EndDate, today));

    /// <summary>The ids of everyone with a current entrepreneur role, as a query to compose.</summary>
    public static IQueryable<Guid> AllQuery(AppDbContext db, DateOnly today) =>
        db.PersonCompanyRoles
            .Where(r => OwnerRoles.Contains(r.Role) && (r.EndDate == null || r.EndDate >= today))
            .Select(r => r.PersonId).Distinct();

    /// <summary>
    /// Every person served through a partner's business: each partner of a
    /// current entrepreneur who is not an entrepreneur themselves. These are
    /// not a third class — they keep their
    /// <see cref="ClientStatus.Private"/> status, which reads "the private
    /// customer overall" rather than "this person personally". They sit here
    /// instead, so the rank can say "of which 2 reached via partner".
    ///
    /// <para>
    /// Keyed by person id, so a person with more than one entrepreneur
    /// partner stays in the count once, not twice. Without this the subset
    /// tile could exceed the client count it was meant to break down.
    /// </para>
    /// </summary>
    public static async Task<HashSet<Guid>> AllViaPartnerAsync(
        AppDbContext db, DateOnly today, CancellationToken ct = default)
    {
        // Loads every current entrepreneur id into memory, then resolves their partners from that
        // full list.
        var entrepreneurs = await AllQuery(db, today).ToListAsync(ct);

        var served = await ServedThroughAsync(db, entrepreneurs, today, ct);
        // The dictionary is keyed by person id, so this set holds each served person once.
        return [.. served.Keys];
    }

    /// <summary>
    /// The entrepreneurs from among <paramref name="personIds"/> only — a
    /// single query rather than one per id, because this sits on every account
    /// manager's list page.
    /// </summary>
    public static async Task<HashSet<Guid>> WhoAsync(
        AppDbContext db, IEnumerable<Guid> personIds, DateOnly today,
        CancellationToken ct = default)
    {
        // Distinct keeps the IN list short. An empty list returns at once instead of sending a
        // query that can match nothing.
        var ids = personIds.Distinct().ToList();
        if (ids.Count == 0)
            return [];

        // The id filter is composed onto AllQuery, so both run as one query on the database.
        var who = await AllQuery(db, today)
            .Where(id => ids.Contains(id))
            .ToListAsync(ct);
        return [.. who];
    }

    /// <summary>
    /// The people served through the given entrepreneurs — each current
    /// partner of one of them who is not an entrepreneur themselves — with the
    /// partner who serves them and whose desk to land on.
    ///
    /// <para>
    /// Read the return value as "these people have a customer, and here is the
    /// business they belong to". Anyone absent from the result is either
    /// unmanaged or managed directly — which is what tells the two apart
    /// without a third enum member to mis-set.
    /// </para>
    /// </summary>
    public static async Task<Dictionary<Guid, ViaPartner>> ServedThroughAsync(
        AppDbContext db, IEnumerable<Guid> entrepreneurIds, DateOnly today,
        CancellationToken ct = default)
    {
        // Same empty-input short cut as WhoAsync, which also skips the relation query completely.
        var ids = entrepreneurIds.Distinct().ToList();
        if (ids.Count == 0)
            return [];

        // Every partnership is stored once, with the direction recorded in
        // Kind rather than duplicated, so both ends of the pair are needed to
        // be counted from either side.
        var pairs = await db.PersonRelations.AsNoTracking()
            .Where(r => (PartnerKinds.Contains(r.Kind)
                         || r.FiscalPartner)
                        && (r.Until == null || r.Until >= today)
                        && (ids.Contains(r.PersonId) || ids.Contains(r.RelatedPersonId)))
            .Select(r => new { r.PersonId, r.RelatedPersonId })
            .ToListAsync(ct);

        // Either end of a pair can be the entrepreneur. Dropping the given ids keeps only the
        // other side, and an entrepreneur partnered with another entrepreneur still yields nobody,
        // because ViaPartnersAsync excludes entrepreneurs as the served person.
        var partnerIds = pairs
            .SelectMany(r => new[] { r.PersonId, r.RelatedPersonId })
            .Where(id => !ids.Contains(id));

        var served = await ViaPartnersAsync(db, partnerIds, today, ct);
        // Keeps only people whose chosen partner is among the given entrepreneurs.
        // ViaPartnersAsync picks the first entrepreneur partner per person, so someone whose first
        // match is an entrepreneur outside this list drops out here even if another partner is in
        // it.
        return served
            .Where(v => ids.Contains(v.Value.Partner.Id))
            .ToDictionary(v => v.Key, v => v.Value);
    }

    /// <summary>
    /// The people among <paramref name="personIds"/> who are not entrepreneurs
    /// themselves but have a current partner who is, keyed by their own id,
    /// each with that partner and the account manager they land with.
    /// </summary>
    public static async Task<Dictionary<Guid, ViaPartner>> ViaPartnersAsync(
        AppDbContext db, IEnumerable<Guid> personIds, DateOnly today,
        CancellationToken ct = default)
    {
        // No empty-input short cut here. An empty list still runs the relation query, and every
        // later step then yields nothing.
        var ids = personIds.Distinct().ToList();

        var relations = await db.PersonRelations.AsNoTracking()
            .Where(r => (PartnerKinds.Contains(r.Kind)
                         || r.FiscalPartner)
                        && (r.Until == null || r.Until >= today)
                        && (ids.Contains(r.PersonId) || ids.Contains(r.RelatedPersonId)))
            .Select(r => new { r.PersonId, r.RelatedPersonId })
            .ToListAsync(ct);

        // One batched entrepreneur check across both ends of every relation found, so each pair
        // can be judged without a query per person.
        var entrepreneurs = await WhoAsync(
            db, relations.SelectMany(r => new[] { r.PersonId, r.RelatedPersonId }), today, ct);

        // Each person paired with an entrepreneur partner, read from either
        // end of the stored row; the first such partner wins.
        var partnerOf = relations
            .SelectMany(r => new[] { (r.PersonId, r.RelatedPersonId), (r.RelatedPersonId, r.PersonId) })
            .Where(p => ids.Contains(p.Item1)
                        && !entrepreneurs.Contains(p.Item1)
                        && entrepreneurs.Contains(p.Item2))
            .GroupBy(p => p.Item1)
            .ToDictionary(g => g.Key, g => g.First().Item2);

        // Distinct, because two people sharing the same entrepreneur partner would otherwise
        // repeat that id in the next two queries.
        var partnerIds = partnerOf.Values.Distinct().ToList();

        var partners = await db.Persons.AsNoTracking()
            .Include(p => p.AccountManager)
            .Where(p => partnerIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // The manager of a company the partner owns, for a partner who has
        // no manager of their own.
        var companyManagers = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => partnerIds.Contains(r.PersonId)
                        && OwnerRoles.Contains(r.Role)
                        && (r.EndDate == null || r.EndDate >= today)
                        && r.Customer.AccountManager != null)
            .Select(r => new
            {
                r.PersonId,
                AccountManagerId = r.Customer.AccountManager!.Id,
                r.Customer.AccountManager.DisplayName,
            })
            .ToListAsync(ct);

        return partnerOf.ToDictionary(p => p.Key, p =>
        {
            var partner = partners[p.Value];
            // Throws KeyNotFoundException if a partner id from partnerOf has no Persons row, for
            // example when the relation points at a person not found by this query.
            var manager = partner.AccountManager;
            if (manager is not null)
            {
                return new ViaPartner(partner, manager.Id, manager.DisplayName);
            }

            // A partner owning several companies with different managers gets whichever row the
            // query returned first, and that order is not fixed by the query.
            var companyManager = companyManagers.FirstOrDefault(m => m.PersonId == partner.Id);
            // With no own manager and no managed company, both advisor fields stay null, but the
            // person is still returned as served via the partner.
            return new ViaPartner(partner, companyManager?.AccountManagerId, companyManager?.DisplayName);
        });
    }

    /// <summary>
    /// A person served through their partner's business: the partner, and the
    /// account manager whose desk they land on — the partner's own manager, or
    /// failing that the manager of a company the partner owns.
    /// </summary>
    public sealed record ViaPartner(
        Person Partner, Guid? AdvisorId, string? AdvisorName);
}

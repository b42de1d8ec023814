using CustomerPortal.Data;
using CustomerPortal.Services.SelfService;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// Sees what is already known about a person across every company a login may act for.
///
/// Everything is matched by the person's id, across every company the login may act for, and
/// by nothing else. A fact that is already known is not asked again; it is shown.
/// </summary>
public class KnownAcross
{
    private readonly AppDbContext _db;

    public KnownAcross(AppDbContext db) => _db = db;

    /// Every company this login may act for, the company it is working in included.
    public async Task<List<Guid>> CompaniesOfLoginAsync(Guid userId, CancellationToken ct = default) =>
        await _db.CustomerMemberships.AsNoTracking()
            .Where(m => m.UserId == userId && m.Customer.Status == CustomerStatus.Active)
            .Select(m => m.CustomerId)
            .ToListAsync(ct);

    /// <summary>
    /// The newest value still waiting for each of these people and fields. It counts values
    /// proposed in any company this login may act for, and values the login proposed itself.
    ///
    /// One query covers all of them.
    /// </summary>
    public async Task<Dictionary<(Guid PersonId, string Field), WaitingValue>> WaitingAsync(
        IReadOnlyCollection<Guid> personIds, Guid userId, CancellationToken ct = default)
    {
        var ids = personIds.Distinct().ToList();
        // With no people there is nothing to match, so the memberships are never loaded.
        if (ids.Count == 0) return [];

        var companies = await CompaniesOfLoginAsync(userId, ct);

        // Pending proposals are grouped in memory by person and field. The one with the newest
        // ProposedAt is kept, together with the company it was proposed in.
        var proposed = (await (from p in _db.PersonProposals.AsNoTracking()
                               where p.PersonId != null
                                  && ids.Contains(p.PersonId!.Value)
                                  && p.Status == ProposalStatus.Pending
                                  && (companies.Contains(p.CustomerId) || p.ProposedByUserId == userId)
                               select new { PersonId = p.PersonId!.Value, p.Field, NewValue = p.NewValue,
                                            p.CustomerId, p.ProposedAt })
                .ToListAsync(ct))
            .GroupBy(p => (p.PersonId, p.Field))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.ProposedAt)
                          .Select(p => new WaitingValue(p.NewValue, p.CustomerId)).First());

        return proposed;
    }

    /// <summary>
    /// The people this anchor stands in a family relation to, with the name they are known by.
    ///
    /// A person nobody has opened yet has no row of their own. Their name therefore comes from the
    /// proposals that created them.
    ///
    /// When a login is given, a person is returned only if one of their proposals was made in a
    /// company the login acts for, or by the login itself. Without a login, every waiting relation
    /// is returned.
    /// </summary>
    public async Task<List<WaitingPerson>> WaitingFamilyAsync(
        Guid anchorPersonId, Guid? userId, CancellationToken ct = default)
    {
        // A null list means no login was given, so the relation filter below lets every group
        // through.
        var companies = userId is { } u ? await CompaniesOfLoginAsync(u, ct) : null;

        var rows = await _db.PersonProposals
            .AsNoTracking()
            .Where(p => p.NewPersonKey != null
                     && p.RelatedToPersonId == anchorPersonId
                     && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);

        // A group is one not-yet-opened person, keyed by NewPersonKey. Groups that
        // PersonProposals.IsCompanyPerson flags are left out.
        return rows
            .GroupBy(p => p.NewPersonKey!.Value)
            .Where(g => !PersonProposals.IsCompanyPerson(g))
            .Where(g => companies is null
                        || g.Any(p => companies.Contains(p.CustomerId) || p.ProposedByUserId == userId))
            .Select(g =>
            {
                // A missing or unparsable relation falls back to Other rather than failing.
                var relation = Enum.TryParse<RelationKind>(FirstValue("RelationKind"), out var r)
                    ? r : RelationKind.Other;
                // Blank parts are skipped, so "Anna", null, "Dijk" gives "Anna Dijk". A person
                // with no name parts at all ends up with an empty name and is dropped below.
                var name = string.Join(" ", new[] { FirstValue("FirstName"), FirstValue("NamePrefix"),
                                                    FirstValue("LastName") }
                    .Where(v => !string.IsNullOrWhiteSpace(v)));
                // The company reported is that of the first proposal in the group, which need not
                // be one the login acts for.
                return new WaitingPerson(g.Key, name, relation, FirstValue("DateOfBirth"),
                    g.First().CustomerId);

                // The first proposal for a field supplies its value, so a field proposed twice
                // yields whichever row came first.
                string? FirstValue(string f) =>
                    g.FirstOrDefault(p => p.Field == f)?.NewValue;
            })
            .Where(p => p.Name.Length > 0)
            .OrderBy(p => p.IsPartner ? 0 : 1).ThenBy(p => p.DateOfBirth,
                StringComparer.Ordinal)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// What each of these people has already been asked about pep-qualification.
    ///
    /// First comes the newest person check with a known status, held by any company this login
    /// may act for or made about the login's own person. Otherwise it is what a submitted
    /// questionnaire of any of those companies declared, the newest first. The staff member's
    /// reading wins. People nothing is known about are simply absent.
    /// </summary>
    public async Task<Dictionary<Guid, KnownPep>> PepsAsync(
        IReadOnlyCollection<Guid> personIds, Guid userId, Guid currentCustomerId,
        CancellationToken ct = default)
    {
        var ids = personIds.Distinct().ToList();
        // With no people there is nothing to match, so neither checks nor questionnaires are
        // loaded.
        if (ids.Count == 0) return [];

        // The current company is added even when it is not among the login's active memberships,
        // so its own checks and questionnaires still count. The set drops it when it is already
        // there.
        var companies = (await CompaniesOfLoginAsync(userId, ct))
            .Append(currentCustomerId)
            .ToHashSet();
        // This is null when the user row is missing or has no person, and then only the company
        // filter applies.
        var own = await _db.Users
            .AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.PersonId)
            .SingleOrDefaultAsync(ct);

        // The company filter runs in memory after loading every check for these people. A check on
        // the login's own person counts whichever company holds it. Among the rest, the newest
        // PepCheckedOn wins, and UpdatedAt breaks ties.
        var checks = (await (from c in _db.WwftPersonChecks.AsNoTracking()
                             where ids.Contains(c.PersonId)
                                && c.PepStatus != WwftPepStatus.Unknown
                             select new { c.PersonId, c.CustomerId, c.PepStatus, c.PepCheckedOn, c.UpdatedAt })
                .ToListAsync(ct))
            .Where(c => own != null && c.PersonId == own.Value || companies.Contains(c.CustomerId))
            .GroupBy(c => c.PersonId)
            .Select(g => g.OrderByDescending(c => c.PepCheckedOn)
                          .ThenByDescending(c => c.UpdatedAt)
                          .First())
            .ToDictionary(c => c.PersonId,
                c => new KnownPep(c.PepStatus, Recorded: true, Detail: null));

        var list = companies.ToList();
        var questionnaires = await _db.WwftQuestionnaires.AsNoTracking()
            .Where(q => list.Contains(q.CustomerId) && q.Status == WwftQuestionnaireStatus.Submitted
                     && q.PepAnswersJson != null)
            .OrderByDescending(q => q.SubmittedAt)
            .ToListAsync(ct);
        // Staff checks are already in the dictionary, so TryAdd never overwrites them.
        // Questionnaires come newest first, so the first answer seen for a person is the one kept.
        foreach (var q in questionnaires)
            foreach (var a in WwftQuestionnaires.Peps(q).Where(a => a.Pep.HasValue && ids.Contains(a.PersonId)))
                checks.TryAdd(a.PersonId,   // newest questionnaire wins
                    new KnownPep(a.Pep!.Value
                        ? (a.Family ? WwftPepStatus.FamilyOrAssociate : WwftPepStatus.Pep)
                        : WwftPepStatus.NotPep,
                        Recorded: false, Detail: a.Detail));

        return checks;
    }
}

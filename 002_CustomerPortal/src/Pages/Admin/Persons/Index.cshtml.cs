/*
 * Builds the admin list of persons that the current staff member may see. It loads those persons
 * together with their companies, accounts, entrepreneur flags and mutual relations, then puts each
 * current couple on one line and each other person on a line of their own, with young children
 * listed under their parents. After that it applies the text search, unfolds lines from cookies,
 * sorts by last and first name and trims the result to a limit. OnGetAsync sets Today before it
 * calls FilterByStatusAsync, because both the status filter and the age checks read Today.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Persons;

public class IndexModel(
    AppDbContext db,
    PersonPhotos photos,
    MinorChildren minors,
    TimeProvider clock,
    StaffScopes scopes) : PageModel
{
    /// <summary>
    /// The display data for one person; Status is worked out from the private-client, entrepreneur
    /// and via-partner flags.
    /// </summary>
    public record Row(Person Person, List<string> Companies,
        bool PrivateClient, bool HasAccount, bool Entrepreneur = false,
        Entrepreneurs.ViaPartner? ViaPartner = null)
    {
        public ClientStatus Status => Entrepreneurs.StatusOf(PrivateClient, Entrepreneur, ViaPartner is not null);
    }

    /// <summary>A person, optionally paired.</summary>
    public record Line(Row Person, Row? Partner, List<Person> Children, bool Unfolded = false)
    {
        /// <summary>
        /// This key is part of the cookie name "pc-{Key}", so a single person gives "pc-{id}" and a
        /// couple gives "pc-{id}-{partnerId}".
        /// </summary>
        public string Key => Partner is null
            ? Person.Person.Id.ToString()
            : $"{Person.Person.Id}-{Partner.Person.Id}";
    }

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    [BindProperty(SupportsGet = true, Name = "hidden")]
    public bool ShowHidden { get; set; }

    /// <summary>Status chip: nothing, "private", or "business". An unknown value
    /// is treated as nothing, so a stray URL never 404s.</summary>
    [BindProperty(SupportsGet = true, Name = "status")]
    public string? StatusFilter { get; set; }

    /// <summary>
    /// These constants are the only status values that StatusRoute passes through and that
    /// FilterByStatusAsync acts on.
    /// </summary>
    public const string PrivateFilter = "private";
    public const string BusinessFilter = "business";

    /// <summary>The filter as put into the URL, null when the value is stray.</summary>
    public string? StatusRoute => StatusFilter is PrivateFilter or BusinessFilter ? StatusFilter : null;

    [BindProperty(SupportsGet = true, Name = "limit")]
    public int? Limit { get; set; }

    /// <summary>
    /// Until OnGetAsync runs, the window shows nothing, with a limit of 50.
    /// </summary>
    public ListWindow Window { get; private set; } = new(0, 0, 50);
    public List<Line> Lines { get; private set; } = [];
    public int PersonCount { get; private set; }
    public int HiddenCount { get; private set; }
    public HashSet<Guid> NoOwnAdministration { get; private set; } = [];
    public Dictionary<Guid, string> Photos { get; private set; } = [];
    public DateOnly Today { get; private set; }
    public List<CompanyNamedPersons.Suspect> CompanyNamed { get; private set; } = [];

    /// <summary>
    /// In these relations, PersonId is the parent and RelatedPerson is the child, which is how
    /// ChildrenOf reads them.
    /// </summary>
    private static readonly RelationKind[] ParentKinds =
        [RelationKind.ParentOf, RelationKind.StepParentOf, RelationKind.FosterParentOf];

    /// <summary>Under 19 today.</summary>
    public static bool IsYoung(Person p, DateOnly today) =>
        PersonNames.Age(p.DateOfBirth, today, p.DateOfDeath) is { } years && years < 19;

    /// <summary>True when only a child of the line matched, not the person or the partner.</summary>
    public static bool OnlyChildMatched(Line line, IReadOnlySet<Guid> matchedIds) =>
        line.Children.Any(k => matchedIds.Contains(k.Id)) &&
        !matchedIds.Contains(line.Person.Person.Id) &&
        (line.Partner is null || !matchedIds.Contains(line.Partner.Person.Id));

    public async Task OnGetAsync(CancellationToken ct)
    {
        Today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        // Every later query starts from this scope, so persons outside the staff member's scope
        // never appear, not even as children or partners.
        var visible = scopes.Persons(await scopes.ForAsync(User, ct));
        CompanyNamed = await CompanyNamedPersons.FindAsync(db, ct);
        // Counted before the search and status filters, so the notice stays the same while
        // searching.
        PersonCount = await visible.CountAsync(ct);
        HiddenCount = await visible.CountAsync(p => p.HiddenFromLists, ct);

        // All visible persons are loaded, including hidden and status-filtered ones, so search can
        // match a person who heads no line.
        var all = await visible.AsNoTracking().ToListAsync(ct);
        var ids = all.Select(p => p.Id).ToList();
        // Heads are the persons allowed to start a line. With hidden=true only hidden persons
        // qualify, not hidden plus visible ones.
        var heads = (await (await FilterByStatusAsync(visible)).Where(p => p.HiddenFromLists == ShowHidden)
            .Select(p => p.Id).ToListAsync(ct)).ToHashSet();
        // The Self role is excluded. An id with no roles gets an empty sequence from the lookup
        // rather than an error.
        var companies = (await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => ids.Contains(r.PersonId) && r.Role != CompanyRole.Self)
                .Select(r => new { r.PersonId, r.Customer.DisplayName }).ToListAsync(ct))
            .ToLookup(r => r.PersonId, r => r.DisplayName);
        var accounts = (await db.Users.AsNoTracking().Where(u => u.PersonId != null && ids.Contains(u.PersonId.Value))
            .Select(u => u.PersonId!.Value).ToListAsync(ct)).ToHashSet();
        var entrepreneurs = await Entrepreneurs.WhoAsync(db, ids, Today, ct);
        var viaPartner = await Entrepreneurs.ViaPartnersAsync(db, ids, Today, ct);
        // Only relations between two visible persons are loaded, so a parent or partner outside
        // the scope is never linked.
        var relations = await db.PersonRelations.AsNoTracking().Include(r => r.Person).Include(r => r.RelatedPerson)
            .Where(r => ids.Contains(r.PersonId) && ids.Contains(r.RelatedPersonId)).ToListAsync(ct);
        NoOwnAdministration = await minors.WithoutOwnAdministrationAsync(ids, ct);

        // Company names are deduplicated and sorted, so a person with two roles at one customer
        // shows that customer once.
        Row RowOf(Person p) => new(p, [.. companies[p.Id].Distinct().Order()], p.ClientCustomerId != null,
            accounts.Contains(p.Id), entrepreneurs.Contains(p.Id), viaPartner.GetValueOrDefault(p.Id));
        // The young children of one or two parents, wherever they stand in the lists.
        List<Person> ChildrenOf(params Guid[] parents) => [.. relations
            .Where(r => ParentKinds.Contains(r.Kind) && parents.Contains(r.PersonId) && IsYoung(r.RelatedPerson, Today))
            .Select(r => r.RelatedPerson).DistinctBy(k => k.Id).OrderBy(k => k.DateOfBirth)];

        var byId = all.ToDictionary(p => p.Id);
        var lines = new List<Line>();
        var placed = new HashSet<Guid>();
        // Current couples where both are listed share one line.
        foreach (var couple in Couples.Find(relations.Where(r => r.Until == null).ToList())
                     .Where(c => c.Style != CoupleStyle.Divorced && heads.Contains(c.First.Id) && heads.Contains(c.Second.Id)))
        {
            placed.UnionWith([couple.First.Id, couple.Second.Id]);
            // The children of both partners are merged, DistinctBy drops a shared child, and they
            // are ordered from oldest to youngest.
            lines.Add(new Line(RowOf(byId[couple.First.Id]), RowOf(byId[couple.Second.Id]), ChildrenOf(couple.First.Id, couple.Second.Id)));
        }
        // Every head that is not in a listed couple gets a line of its own.
        foreach (var id in heads.Where(id => !placed.Contains(id)))
            lines.Add(new Line(RowOf(byId[id]), null, ChildrenOf(id)));
        // A young child under a listed parent's line has no line of its own.
        var underParents = lines.SelectMany(l => l.Children).Select(k => k.Id).ToHashSet();
        // Only a single line with no children is dropped. A young person who has a partner line or
        // children of their own keeps that line even when they also appear under a parent.
        lines.RemoveAll(l => l.Partner is null && underParents.Contains(l.Person.Person.Id) && l.Children.Count == 0);

        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Folding is applied to both the needle and the fields, so the comparison is made on
            // the same normalised form. Year of birth and age must equal the needle exactly: "42"
            // matches age 42, not 142.
            var needle = ListSearch.Fold(Search.Trim());
            bool Matches(Person p) =>
                ListSearch.Fold(p.DisplayName).Contains(needle) || ListSearch.Fold(p.Email).Contains(needle)
                || ListSearch.Fold(p.City).Contains(needle)
                || p.DateOfBirth?.Year.ToString() == needle
                || PersonNames.Age(p.DateOfBirth, Today, p.DateOfDeath)?.ToString() == needle
                || companies[p.Id].Any(c => ListSearch.Fold(c).Contains(needle));
            var matched = all.Where(Matches).Select(p => p.Id).ToHashSet();
            // A line stays when any of its members matched. If only a child matched, the line
            // opens unfolded so the match can be seen.
            lines = [.. lines.Where(l => matched.Contains(l.Person.Person.Id) || (l.Partner != null && matched.Contains(l.Partner.Person.Id))
                    || l.Children.Any(k => matched.Contains(k.Id)))
                .Select(l => OnlyChildMatched(l, matched) ? l with { Unfolded = true } : l)];
        }

        // A card's saved "1" or "0" in its cookie decides whether its children show.
        lines = [.. lines.Select(l => l.Children.Count > 0 && Request.Cookies[$"pc-{l.Key}"] is "1" ? l with { Unfolded = true } : l)
            .OrderBy(l => l.Person.Person.LastName).ThenBy(l => l.Person.Person.FirstName)];
        // Sorting happens before the limit, so each page shows the first names alphabetically.
        var limit = ListSearch.Limit(Limit);
        Lines = [.. lines.Take(limit)];
        // The window records the shown count, the total after filtering and the limit.
        Window = new ListWindow(Lines.Count, lines.Count, limit);
        // Photo versions are fetched only for the people on the shown lines, including the
        // children.
        Photos = await photos.VersionsAsync(Lines.SelectMany(l => new[] { l.Person.Person, l.Partner?.Person }
            .OfType<Person>().Concat(l.Children)).Select(p => p.Id), ct);
    }

    /// <summary>
    /// Any status other than the two known values leaves the query as it is.
    /// </summary>
    private async Task<IQueryable<Person>> FilterByStatusAsync(IQueryable<Person> query)
    {
        switch (StatusRoute)
        {
            case BusinessFilter:
                // The entrepreneur query is composed into the person query, so the filtering is
                // done within that single query.
                var entrepreneurs = Entrepreneurs.AllQuery(db, Today);
                return query.Where(p => entrepreneurs.Contains(p.Id));
            case PrivateFilter:
                // The via-partner ids are loaded into a list first, and Contains then checks the
                // persons against that list.
                var viaPartner = (await Entrepreneurs.AllViaPartnerAsync(db, Today)).ToList();
                return query.Where(p => p.ClientCustomerId != null || viaPartner.Contains(p.Id));
            default:
                return query;
        }
    }
}

using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Persons;

public class IndexModel(
    AppDbContext db,
    PersonPhotos photos,
    MinorChildren minors,
    TimeProvider clock,
    StaffScopes scopes) : PageModel
{
    public record Row(Person Person, List<string> Companies,
        bool PrivateClient, bool HasAccount, bool Entrepreneur = false,
        Entrepreneurs.ViaPartner? ViaPartner = null)
    {
        /// <summary>
        /// Status comes from the three flags alone; a ViaPartner value counts only as present or
        /// absent.
        /// </summary>
        public ClientStatus Status => Entrepreneurs.StatusOf(PrivateClient, Entrepreneur, ViaPartner is not null);
    }

    /// <summary>A person, optionally paired.</summary>
    public record Line(Row Person, Row? Partner, List<Person> Children, bool Unfolded = false)
    {
        /// <summary>
        /// The key differs for a single person and a pair, so the same person gets a different key
        /// once paired.
        /// </summary>
        public string Key => Partner is null
            ? Person.Person.Id.ToString()
            : $"{Person.Person.Id}-{Partner.Person.Id}";
    }

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    /// <summary>
    /// Bound as "hidden" in the query string, not under the property name.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "hidden")]
    public bool ShowHidden { get; set; }

    /// <summary>Status chip: nothing, "private", or "business". An unknown value
    /// is treated as nothing, so a stray URL never 404s.</summary>
    [BindProperty(SupportsGet = true, Name = "status")]
    public string? StatusFilter { get; set; }

    public const string PrivateFilter = "private";
    public const string BusinessFilter = "business";

    /// <summary>The filter as put into the URL, null when the value is stray.</summary>
    public string? StatusRoute => StatusFilter is PrivateFilter or BusinessFilter ? StatusFilter : null;

    /// <summary>
    /// Null when the query string has no "limit".
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "limit")]
    public int? Limit { get; set; }

    /// <summary>
    /// Starts at zero items with a window size of 50 until the handler replaces it.
    /// </summary>
    public ListWindow Window { get; private set; } = new(0, 0, 50);
    public List<Line> Lines { get; private set; } = [];
    public int PersonCount { get; private set; }
    public int HiddenCount { get; private set; }
    public HashSet<Guid> NoOwnAdministration { get; private set; } = [];
    public Dictionary<Guid, string> Photos { get; private set; } = [];
    public DateOnly Today { get; private set; }
    public List<CompanyNamedPersons.Suspect> CompanyNamed { get; private set; } = [];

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

    private async Task<IQueryable<Person>> FilterByStatusAsync(IQueryable<Person> query)
    {
        // StatusRoute rather than StatusFilter, so a stray status value falls through to the
        // unfiltered list instead of failing.
        switch (StatusRoute)
        {
            case BusinessFilter:
                // Kept as a query so the entrepreneur test stays inside the database query.
                var entrepreneurs = Entrepreneurs.AllQuery(db, Today);
                return query.Where(p => entrepreneurs.Contains(p.Id));
            case PrivateFilter:
                // The via-partner ids are loaded into memory first; only the list of ids is then
                // sent back into the query.
                var viaPartner = (await Entrepreneurs.AllViaPartnerAsync(db, Today)).ToList();
                // A private client either has a client customer id or reaches entrepreneur status
                // through a partner.
                return query.Where(p => p.ClientCustomerId != null || viaPartner.Contains(p.Id));
            default:
                return query;
        }
    }
}

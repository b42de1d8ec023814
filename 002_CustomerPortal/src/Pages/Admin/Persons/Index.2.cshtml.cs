using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Persons;

/// <summary>
/// Admin register of persons: owners, partners, shareholders, directors, contacts, family members, everyone.
/// </summary>
/// <remarks>
/// Everyone under 18 on 1 January has no administration of their own and shows under the parents' card;
/// a notice counts them and "hidden" lists them.
/// </remarks>
public class IndexModel(ApplicationDbContext db, UserManager<ApplicationUser> users,
    PersonPhotoService photos, PersonWindowService windows, FiscalCalendar calendar) : PageModel
{
    public sealed record Row(Person Person, List<string> Companies, bool HasAccount,
        ClientStatus Status, PartnerClient? ViaPartner, List<string> AccountRoles);

    /// <summary>One card on the list: a person, plus - for a couple - their partner on the same card.</summary>
    /// <remarks>The rule for who pairs with whom lives in <see cref="Pairing"/>.</remarks>
    public sealed record Line(Row Person, Row? Partner, List<Person> Children, bool Unfolded, string Key);

    public string? Search { get; set; }
    public bool ShowHidden { get; set; }
    public List<Line> Lines { get; set; } = [];
    public HashSet<Guid> NoOwnAdministration { get; set; } = [];
    public int PersonCount { get; set; }
    public int HiddenCount { get; set; }
    public List<CompanyNamedPersons.Suspect> CompanyNamed { get; set; } = [];
    public Dictionary<Guid, string> Photos { get; set; } = [];
    public DateOnly Today { get; set; }
    public PersonWindow Window { get; set; }

    /// <summary>
    /// Which clients to show: none is everyone, "private" is private clients, "business" is business clients only.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "status")]
    public string? StatusRoute { get; set; }

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        // Query keys are matched case-insensitively, so the lowercase "search" that the filter
        // buttons send lands here too.
        Search = Request.Query["Search"].ToString();
        // Only the exact value "true" turns the hidden list on. Anything else, including "True",
        // leaves it off.
        ShowHidden = Request.Query["hidden"] == "true";
        Today = calendar.Today();

        var persons = await db.Persons.OrderBy(person => person.LastName).ThenBy(person => person.FirstName).ToListAsync(cancellationToken);
        CompanyNamed = CompanyNamedPersons.Find(persons); // 'ING Groep NV' and the like, what a KVK import created

        // A blank or whitespace-only search means no filter. Otherwise matching uses the trimmed
        // text.
        var needle = string.IsNullOrWhiteSpace(Search) ? null : Search.Trim();
        Photos = photos.Urls(persons.Select(person => person.Id));
        List<CompanyMembership> memberships = await db.CompanyMembers.AsNoTracking().Include(membership => membership.Company).ToListAsync(cancellationToken);
        // An account links to a family the same way it does to a person: through his companies. Most account holders
        // declare through a family, not their own ID, and the list has to show them as clients too.
        Guid? PoaFamily(ApplicationUser user) => user.Persoon?.FamilyId
            ?? memberships.Where(membership => membership.CompanyId == user.CompanyId && membership.FamilyId != null)
                .Select(membership => membership.FamilyId).FirstOrDefault();

        // Several partnerships can share a PartnerId. Grouping first keeps one per partner, so
        // ToDictionary never meets a duplicate key.
        var partnersByPerson = await db.PartnerClients.AsNoTracking().GroupBy(partnership => partnership.PartnerId).Select(group => group.First()).ToDictionaryAsync(partnership => partnership.PartnerId, cancellationToken);
        // PoaFamily reads the in-memory memberships and cannot become SQL, so the users are
        // filtered after loading.
        var poaByFamily = users.Users.AsNoTracking().AsEnumerable()
            .Where(user => PoaFamily(user) != null)
            .GroupBy(user => PoaFamily(user)!.Value)
            .ToDictionary(group => group.Key, group => group.Select(others => others.Email ?? others.UserName).OrderBy(name => name).ToList());

        // Families without any entrepreneur are absent here and read as 0 clients further down.
        Dictionary<Guid, int> clientsByFamily = await db.Entrepreneurs.AsNoTracking().Include(company => company.Company)
            .Select(company => new { company.Id, company.Company.FamilyId })
            .GroupBy(pair => pair.FamilyId)
            .Select(group => new { group.Key, Clients = group.Select(pair => pair.Id).Distinct().Count() })
            .ToDictionaryAsync(pair => pair.Key, pair => pair.Clients, cancellationToken);

        var all = persons.Select(person =>
        {
            List<string> companies = person.IsAgent ? [] : memberships.Where(membership => membership.FamilyUserId == person.Id && membership.CompanyId != null)
                .Select(membership => membership.Company?.Name).Where(name => !string.IsNullOrEmpty(name)).Cast<string>().Distinct().OrderBy(name => name).ToList();
            // The person's own id is in this list too. Sorting by id keeps Classify's input
            // independent of the name order.
            var family = person.IsAgent ? [] : persons.Where(member => member.FamilyId == person.FamilyId).Select(member => member.Id).OrderBy(id => id).ToList();
            List<string> roles = poaByFamily.TryGetValue(person.FamilyId, out List<string>? accounts) ? accounts : [];
            partnersByPerson.TryGetValue(person.Id, out PartnerClient? partnership);
            return new Row(person, companies, roles.Count > 0,
                Entrepreneurs.Classify(person.DateOfBirth, family, person.Gender, clientsByFamily.GetValueOrDefault(person.FamilyId), roles.Count > 0),
                partnership is { Status: ClientStatus.PrivateViaPartner } ? partnership : null,
                roles);
        }).ToList();

        // Years and ages match whole, never as substrings. "1967" finds everyone born in 1967 and
        // "38" everyone whose age on Today is 38, while "196" finds neither.
        bool Matches(Row row, string needle) =>
            row.Person.FirstName.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || row.Person.LastName.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || (row.Person.Email?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
            // A year of birth or an age, "1967" or "38".
            || (row.Person.DateOfBirth is { } birth && (birth.Year.ToString() == needle
                || PersonNames.Age(row.Person.DateOfBirth, Today, row.Person.DateOfDeath)?.ToString() == needle))
            || row.Companies.Any(name => name.Contains(needle, StringComparison.OrdinalIgnoreCase));

        // A child joins his parents' card only when the parents are on the list too - a child shown alone on his
        // partner's card would come out as a second client.
        var forCards = needle == null ? all : all.Where(row => Matches(row, needle)).ToList();
        // The hidden rows ignore the status filter, and a search narrows them to matches. Without
        // ShowHidden this list is empty, so SameCouple changes nothing.
        var forSlider = ShowHidden && needle != null
            ? forCards.Where(row => row.Person.HiddenFromLists).ToList()
            : ShowHidden ? all.Where(row => row.Person.HiddenFromLists).ToList() : [];

        // A person who is a private client via a partner pairs under the partner's surname.
        string? Surname(Row row) => row.ViaPartner?.Partner.LastName ?? row.Person.LastName;

        List<Line> Cards(List<Row> rows)
        {
            // Only adults go to Pairing, so a minor never heads a card.
            List<Row> adults = rows.Where(row => row.Person.IsAdult).ToList();
            List<Pairing.Couple> couples = Pairing.Couples(adults.Select(row => row.Person).ToList(), Surname);
            // Children are listed in the tab but not on his own row; he joins the parents' card first.
            var childIds = rows.Select(row => row.Person).Where(person => !person.IsAdult).Select(person => person.Id).ToHashSet();

            List<Line> cards = [];
            var used = new HashSet<Guid>();
            foreach (var card in couples)
            {
                // Pairing must return only ids of the adults it was given, since First throws
                // otherwise.
                Row first = rows.First(row => row.Person.Id == card.FirstId);
                // A partner id that is not in these rows yields a single-person card.
                Row? second = card.PartnerId == null ? null : rows.FirstOrDefault(row => row.Person.Id == card.PartnerId);
                used.Add(first.Person.Id);
                if (second != null) used.Add(second.Person.Id);

                Guid[] faces = [.. new[] { first.Person.Id, second?.Person.Id }.OfType<Guid>()];
                // A couple's children: everyone who has one of the two as a parent, in the tab and under 18. Who the
                // parents are is the household tie, not a same-surname guess.
                List<Person> kids = [.. rows.Where(row => childIds.Contains(row.Person.Id))
                    .Where(row => row.Person.HouseholdId is { } id && faces.Contains(id) || (row.ViaPartner is { } via && faces.Contains(via.FirstId)))
                    .Select(row => row.Person).OrderBy(person => person.DateOfBirth)];

                // A saved "1" or "0" in the card's cookie wins over FoldedByDefault, and any other
                // value is ignored. A card without children is never unfolded.
                bool? unfolded = kids.Count == 0 ? null
                    : Request.Cookies[$"pc-{first.Person.Id}"] is "1" or "0" ? Request.Cookies[$"pc-{first.Person.Id}"] == "1" : !first.Person.FoldedByDefault;
                // The key is the first person's id. SameCouple joins the two card lists on it, so
                // both lists must head a couple with the same person.
                cards.Add(new Line(first, second, kids, unfolded ?? false, first.Person.Id.ToString()));
                used.UnionWith(kids.Select(child => child.Id));
            }

            // Whoever is left over without a partner from the same list, falls back to a plain per-person card.
            foreach (Row row in rows.Where(row => !childIds.Contains(row.Person.Id)).Where(row => !used.Contains(row.Person.Id) && row.Person.IsAdult))
                cards.Add(new Line(row, null, [], false, row.Person.Id.ToString()));
            return cards.OrderBy(card => card.Person.Person.LastName).ThenBy(card => card.Person.Person.FirstName).ToList();
        }

        // Private and both, business alone, everything else only in the broad view.
        List<Row> shown = StatusRoute switch
        {
            "business" => forCards.Where(row => row.Status == ClientStatus.Business).ToList(),
            "private" => forCards.Where(row => Entrepreneurs.IsPrivate(row.Status)).ToList(),
            _ => forCards,
        };

        Lines = SameCouple(Cards(shown), Cards(forSlider));
        // Counted over all persons, before the search and status filters, so the notice stays the
        // same while searching.
        NoOwnAdministration = all.Where(row => row.Person.HiddenFromLists).Select(row => row.Person.Id).ToHashSet();
        PersonCount = all.Count;
        HiddenCount = NoOwnAdministration.Count;
        // Figures use the year before the current one: with calendar.Year 2025 the default window
        // runs from 1 January to 31 December 2024.
        int mine = calendar.Year - 1;
        DateOnly january = new(mine, 1, 1);
        var windowOf = persons.Where(person => person.FiscalYearChange31Oct2021).ToDictionary(person => person.Id);
        Window = company => company.FiscalYearChange31Oct2021 ? windows.Window(windowOf[company.CompanyId], mine) : new(january, new(mine, 12, 31), "window.fullYear", "");
    }

    /// <summary>A couple on both lists shows as one unfolded card, with the children of both.</summary>
    List<Line> SameCouple(List<Line> cards, List<Line> under18)
    {
        // Duplicate keys collapse to the first card.
        var slider = under18.GroupBy(card => card.Key).ToDictionary(group => group.Key, group => group.First());
        List<Line> merged = [];
        foreach (Line card in cards)
        {
            var kid = slider.GetValueOrDefault(card.Key);
            // A card on both lists takes the hidden children it lacks, compared by Id, and opens
            // so they are seen.
            merged.Add(kid == null
                ? card
                : card with { Children = [.. card.Children, .. kid.Children.Where(child => card.Children.All(have => have.Id != child.Id))], Unfolded = true });
        }
        // Cards found only among the hidden ones are appended after the rest, outside the name
        // order.
        merged.AddRange(under18.Where(card => cards.All(have => have.Key != card.Key)));
        return merged;
    }
}

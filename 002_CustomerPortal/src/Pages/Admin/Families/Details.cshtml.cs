/*
 * Shows one family for administration: its members grouped into generations, the relations among
 * them, their fiscal-partnership views, company names, photos, and a person search for adding
 * members. OnGetAsync calls LoadAsync, which reads the family by Id and fills every collection the
 * page renders. The POST handlers call FamilyService or PersonService and store a localized
 * outcome in TempData["Message"]. Then they redirect to the page with Id, or return NotFound, so
 * the following GET rebuilds all state. None of the handlers reloads the view data itself.
 */
using System.Globalization;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Pages.Admin.Families;

/// <summary>
/// The services arrive through the primary constructor; clock supplies the date, and L supplies the
/// localized messages stored in TempData.
/// </summary>
public class DetailsModel(AppDbContext db, FamilyService families, PersonService persons,
                          PersonPhotos photos, TimeProvider clock,
                          IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// One card in the family: the person, the companies they hold a role at,
    /// and their client status.
    /// </summary>
    public record Member(Person Person, List<string> Companies,
                         ClientStatus Status = ClientStatus.None,
                         Entrepreneurs.ViaPartner? ViaPartner = null);

    /// <summary>One member, and the page — for the member card partial.</summary>
    public record MemberCard(Member Member, DetailsModel Page);

    /// <summary>
    /// LoadAsync fills this. It is keyed by the generation of each couple's First person, so a
    /// couple is filed under one generation only.
    /// </summary>
    public Dictionary<int, List<Couple>> CouplesByGeneration { get; private set; } = new();
    public Dictionary<Guid, Member> MembersById { get; private set; } = new();

    /// <summary>
    /// Returns a generation's members that belong to no couple filed under that same generation.
    /// For example, generation 1 with A, B and C plus couple (A, B) yields only C. When the
    /// generation has no couples, every member is returned.
    /// </summary>
    public IEnumerable<Member> Singles(IGrouping<int, Member> generation)
    {
        var inCouple = (CouplesByGeneration.GetValueOrDefault(generation.Key) ?? [])
            .SelectMany(c => new[] { c.First.Id, c.Second.Id }).ToHashSet();
        return generation.Where(m => !inCouple.Contains(m.Person.Id));
    }

    /// <summary>
    /// It also binds on POST, and every handler uses it both to scope its work to this family and
    /// to redirect back.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    public Family? Family { get; private set; }

    /// <summary>
    /// The family, generation by generation from the eldest down.
    /// </summary>
    public List<IGrouping<int, Member>> Generations { get; private set; } = [];

    public List<PersonRelation> Relations { get; private set; } = [];
    public Dictionary<Guid, string> Photos { get; private set; } = new();
    public List<SelectListItem> MemberOptions { get; private set; } = [];

    /// <summary>Adding a member: a search box over everyone.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Q { get; set; }

    public List<PersonHit> Found { get; private set; } = [];
    public int FoundTotal { get; private set; }

    /// <summary>Today's date (UTC), the date this page measures against.</summary>
    public DateOnly Today { get; private set; }

    /// <summary>Each member's fiscal-partnership status, as of Today.</summary>
    public Dictionary<Guid, FiscalView> Fiscal { get; private set; } = new();

    /// <summary>
    /// LoadAsync returns false when no family has this Id, which produces a 404.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
        => await LoadAsync() ? Page() : NotFound();

    /// <summary>
    /// A request that matches no handler only reaches the page as a GET;
    /// any other method is refused before it gets there.
    /// </summary>
    public override async Task OnPageHandlerExecutionAsync(
        Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context,
        Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutionDelegate next)
    {
        // Setting the result and returning without calling next keeps the page and handler from
        // running at all.
        if (context.HandlerMethod == null && !HttpMethods.IsGet(Request.Method))
        {
            context.Result = NotFound();
            return;
        }
        await next();
    }

    public async Task<IActionResult> OnPostAddMemberAsync(Guid? personId)
    {
        // A null from AddMemberAsync means success; any other string is an error shown as is. A
        // missing personId skips the service call entirely.
        TempData["Message"] = personId is { } p
            ? await families.AddMemberAsync(Id, p) ?? L["Member added."].Value
            : L["Choose a person."].Value;
        // With a search query present, the redirect keeps q and the add-member fragment, so the
        // results and the form stay in view.
        return string.IsNullOrWhiteSpace(Q)
            ? RedirectToPage(new { Id })
            : RedirectToPage(null, null, new { Id, q = Q }, "add-member");
    }

    /// <summary>
    /// A new person is created and added to the family straight away, so the
    /// relations that follow have someone to point at.
    /// </summary>
    public async Task<IActionResult> OnPostNewMemberAsync(string firstName,
        string? namePrefix, string lastName, DateOnly? dateOfBirth)
    {
        // The family is checked before the person is created, so a bad Id never leaves a newly
        // created person behind.
        if (!await db.Families.AnyAsync(f => f.Id == Id)) return NotFound();
        // Blank names, names over 100 characters or a prefix over 20 characters are reported
        // through TempData instead of failing the request.
        if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName)
            || firstName.Length > 100 || lastName.Length > 100 || namePrefix?.Length > 20)
        {
            TempData["Message"] = L["Enter a first name and a last name."].Value;
            return RedirectToPage(new { Id });
        }
        var person = await persons.CreateAsync(new PersonInput(
            null, firstName, namePrefix, lastName, dateOfBirth,
            null, null, null, null, null, null, null, null, "NL", null, null,
            null, null, Gender.Unknown));
        // An error returned by AddMemberAsync takes precedence over the success text, which names
        // the new person.
        TempData["Message"] = await families.AddMemberAsync(Id, person.Id)
                              ?? L["{0} added.", person.DisplayName].Value;
        return RedirectToPage(new { Id });
    }

    public async Task<IActionResult> OnPostRemoveMemberAsync(Guid personId)
    {
        // Only the membership is removed.
        TempData["Message"] = await families.RemoveMemberAsync(Id, personId)
                              ? L["Member removed. Their relations stay."].Value
                              : L["Not a member."].Value;
        return RedirectToPage(new { Id });
    }

    /// <summary>One birth date per member, yyyy-MM-dd, for the add-relation form.</summary>
    public Dictionary<string, string> MemberBirths { get; private set; } = new();

    public async Task<IActionResult> OnPostAddRelationAsync(Guid personId, RelationKind kind,
        Guid relatedPersonId, DateOnly? since, DateOnly? until, string? description,
        CohabitationConditions[] conditions)
    {
        // Both people must currently belong to this family; otherwise nothing is added.
        var members = await db.FamilyMembers.Where(m => m.FamilyId == Id)
                              .Select(m => m.PersonId).ToListAsync();
        if (!members.Contains(personId) || !members.Contains(relatedPersonId))
        {
            TempData["Message"] = L["Choose two members of this family."].Value;
            return RedirectToPage(new { Id });
        }
        // Over-long text is cut rather than refused: a 620-character description keeps its first
        // 500 characters.
        if (description?.Length > 500) description = description[..500];
        TempData["Message"] = await families.AddRelationAsync(new RelationInput(
            personId, kind, relatedPersonId, since, until, description,
            Combine(conditions!))) ?? L["Relation added."].Value;
        return RedirectToPage(new { Id });
    }

    public async Task<IActionResult> OnPostFiscalAsync(Guid relationId, DateOnly? since,
        DateOnly? until, FiscalSeparation separation, DateOnly? separatedSince,
        CohabitationConditions[] conditions, bool wholeYear)
    {
        var members = await db.FamilyMembers.Where(m => m.FamilyId == Id)
                              .Select(m => m.PersonId).ToListAsync();
        // The relation must exist and both of its people must be members here. A relation from
        // another family therefore gets the same message as one that was deleted.
        if (!await db.PersonRelations.AnyAsync(r => r.Id == relationId
                && members.Contains(r.PersonId) && members.Contains(r.RelatedPersonId)))
        {
            TempData["Message"] = L["This relation no longer exists."].Value;
            return RedirectToPage(new { Id });
        }
        TempData["Message"] = await families.UpdateFiscalAsync(relationId, new FiscalInput(
            since, until, separation, separatedSince, Combine(conditions!), wholeYear))
            ?? L["Fiscal partner details saved."].Value;
        return RedirectToPage(new { Id });
    }

    /// <summary>
    /// ORs the chosen flags together. A null or empty array gives None, and [A, B] gives A | B.
    /// </summary>
    private static CohabitationConditions Combine(CohabitationConditions[] conditions)
        => (conditions ?? []).Aggregate(CohabitationConditions.None, (all, c) => all | c);

    public async Task<IActionResult> OnPostRemoveRelationAsync(Guid relationId)
    {
        // False means the relation was not found.
        TempData["Message"] = await families.RemoveRelationAsync(relationId)
                              ? L["Relation removed."].Value
                              : L["This relation no longer exists."].Value;
        return RedirectToPage(new { Id });
    }

    async Task<bool> LoadAsync()
    {
        // The read is untracked because the page only displays this data. Members come with their
        // Person loaded, which later steps rely on.
        Family = await db.Families.AsNoTracking()
            .Include(f => f.AccountManager)
            .Include(f => f.Members).ThenInclude(m => m.Person)
            .SingleOrDefaultAsync(f => f.Id == Id);
        if (Family == null) return false;
        // The injected clock drives Today, so the fiscal, entrepreneur and search results all use
        // one date.
        Today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

        var ids = Family.Members.Select(m => m.PersonId).ToList();

        // Every relation with both sides in the family, suppressed ones left out.
        Relations = await db.PersonRelations.AsNoTracking()
            .Include(r => r.Person).Include(r => r.RelatedPerson)
            .Where(r => !r.Suppressed && ids.Contains(r.PersonId) && ids.Contains(r.RelatedPersonId)).ToListAsync();
        // Relations are sorted by the first person's name and then by kind, giving a stable list
        // order.
        Relations = [.. Relations.OrderBy(r => r.Person.DisplayName).ThenBy(r => r.Kind)];

        Fiscal = await FiscalPartnership.ViewsAsync(db, ids, Today);

        // A person's companies come from their company roles.
        var companies = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => ids.Contains(r.PersonId) && (int)r.Role != 10)
            .Select(r => new { r.PersonId, r.Customer.DisplayName }).Distinct().ToListAsync();
        // This maps person id to generation number. A member missing from the map falls into
        // generation 0 through GetValueOrDefault below.
        var generation = CustomerPortal.Services.Persons.Relations.Generations(ids, Relations);

        // Who is an entrepreneur now, and who is one through a partner.
        var entrepreneurs = await Entrepreneurs.WhoAsync(db, ids, Today);
        var viaPartners = await Entrepreneurs.ViaPartnersAsync(db, ids, Today);

        // Birth date sorting puts unknown dates last through MaxValue, then sorts by name. GroupBy
        // keeps that order inside each group, and the groups are sorted by ascending key.
        Generations = [.. Family.Members
                             .Select(m => new Member(m.Person,
                                 [.. companies.Where(c => c.PersonId == m.PersonId).Select(c => c.DisplayName)],
                                 entrepreneurs.Contains(m.PersonId) ? ClientStatus.Business : ClientStatus.None,
                                 viaPartners.GetValueOrDefault(m.PersonId)))
                             .OrderBy(m => m.Person.DateOfBirth ?? DateOnly.MaxValue).ThenBy(m => m.Person.DisplayName)
                             .GroupBy(m => generation.GetValueOrDefault(m.Person.Id))
                             .OrderBy(g => g.Key)];
        // This expects each person to appear once among the members, because ToDictionary throws
        // on a repeated id.
        MembersById = Generations.SelectMany(g => g).ToDictionary(m => m.Person.Id);
        // Couples found in the loaded relations are grouped by the generation of their First
        // person, which Singles relies on.
        CouplesByGeneration = Couples.Find(Relations).GroupBy(c => generation.GetValueOrDefault(c.First.Id))
                                     .ToDictionary(g => g.Key, g => g.ToList());
        Photos = await photos.VersionsAsync(ids);
        // Only members with a birth date appear. Keys are Guid strings, and the invariant culture
        // keeps the date digits the same in every request culture.
        MemberBirths = Family.Members.Where(m => m.Person.DateOfBirth != null)
            .ToDictionary(m => m.PersonId.ToString(),
                          m => m.Person.DateOfBirth!.Value.ToString("yyyy-MM-dd",
                              CultureInfo.InvariantCulture));
        // The dropdown lists members alphabetically. The search that follows truncates Q to 100
        // characters and is cancelled when the request is aborted.
        MemberOptions = DisplayOrder.Alphabetical(Family.Members.Select(m =>
            new SelectListItem(m.Person.DisplayName, m.PersonId.ToString())));
        (Found, FoundTotal) = await PersonSearch.FindAsync(db,
            Q?.Length > 100 ? Q[..100] : Q, ids, HttpContext.RequestAborted);
        // Reaching this point means the family was found and every view collection is filled.
        return true;
    }
}

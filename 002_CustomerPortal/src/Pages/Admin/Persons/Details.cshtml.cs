using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Persons;

[PersonScope]
public class DetailsModel(AppDbContext db, PersonService persons, PersonPhotos photos, PersonAccounts personAccounts,
    MinorChildren minors, TimeProvider clock, IStringLocalizer<SharedResource> L, WwftService wwft,
    WwftIdDocuments idDocuments, DocumentRequestService documentRequests, ChildNationality childNationality) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    public Person Person { get; private set; }
    public string PhotoVersion { get; private set; }
    public List<PersonCompanyRole> Roles { get; private set; } = [];

    /// <summary>
    /// The nationality that could be taken over from the parents, with its per-parent detail. Null when there is
    /// nothing sensible to offer.
    /// </summary>
    public NationalityFromParents NationalityProposal { get; private set; }

    /// <summary>
    /// The result message names the nationality taken over, or says there was nothing to take over;
    /// the page then reloads through GET.
    /// </summary>
    public async Task<IActionResult> OnPostTakeOverNationalityAsync()
    {
        var taken = await childNationality.TakeOverAsync(Id);
        TempData["Message"] = taken is not null
            ? L["Nationality filled in: {0}.", L[Countries.NationalityName(taken)].Value].Value
            : L["No nationality to take over."].Value;
        return RedirectToPage(new { id = Id });
    }

    /// <summary>The partner this person trades via; null if they operate on their own.</summary>
    public Entrepreneurs.ViaPartner ViaPartner { get; private set; }

    /// <summary>The advisor behind the BV they trade through, if any.</summary>
    public Guid? ViaPartnerAdvisorId => ViaPartner?.AdvisorId;
    public List<Family> Families { get; private set; } = [];

    /// <summary>All kinds of relation this person has, in both directions, leaving out suppressed ones.</summary>
    public List<RelationRow> Relations { get; private set; } = [];

    public record RelationRow(PersonRelation Relation, string Label, Person Other);

    /// <summary>The fiscal-partnership view for this person.</summary>
    public Dictionary<Guid, FiscalView> Fiscal { get; private set; } = [];
    public List<AppUser> Accounts { get; private set; } = [];

    /// <summary>Which companies each portal account works for, by customer display name.</summary>
    public Dictionary<Guid, List<(Guid CustomerId, string DisplayName)>> AccountCompanies { get; private set; } = [];

    /// <summary>The latest documents uploaded privately for this person, with the company they came in under.</summary>
    public List<PrivateDocument> PrivateDocuments { get; private set; } = [];

    public sealed record PrivateDocument(Guid UploadId, Guid CustomerId, string Company, string FileName, DateTimeOffset At);
    public List<SelectListItem> Companies { get; private set; } = [];

    /// <summary>The legal form each customer is registered in.</summary>
    public Dictionary<Guid, LegalForm> CompanyForms { get; private set; } = [];
    public List<SelectListItem> AccountManagers { get; private set; } = [];
    public DateOnly Today { get; private set; }

    /// <summary>Whether this person has no administration of their own.</summary>
    public bool WithoutOwnAdministration { get; private set; }

    /// <summary>The parents, from the relations.</summary>
    public List<Person> Parents { get; private set; } = [];

    /// <summary>The person's pending account proposals, for the companies the viewer may manage.</summary>
    public List<AccountProposal> Proposals { get; private set; } = [];

    /// <summary>
    /// Portal console access per company: the same status the customer screen shows, from the person's side - what
    /// this person sees signing in.
    /// </summary>
    public List<(Guid CustomerId, string Name, PortalStatus StatusForThis, bool CanGivePermission)> Portal { get; private set; } = [];

    /// <summary>The person's identity and residence document and the privacy agreement - with the file ready for a takeover.</summary>
    public List<PersonIdDocumentRow> IdDocuments { get; private set; } = [];

    /// <summary>This person's document requests the viewer may see; null when there are none.</summary>
    public DocumentRequestList DocumentRequests { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }
        return Page();
    }

    /// <summary>Only the GET loads anything; a non-GET that falls through is a request for a handler this class does not have.</summary>
    public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // Only handlerless non-GET requests are stopped; a GET with no named handler still reaches
        // OnGetAsync, and every named POST handler runs without LoadAsync, so the handlers read
        // nothing but Id.
        if (context.HandlerMethod is null && !HttpMethods.IsGet(Request.Method))
        {
            context.Result = NotFound();
            return;
        }
        await next();
    }

    /// <summary>
    /// On an error the message is shown and the person page reloads; on success it goes to the new
    /// customer's page, even if the SharePoint folder could not be made.
    /// </summary>
    public async Task<IActionResult> OnPostPrivateClientAsync(Guid? accountManagerId)
    {
        var made = await persons.MakePrivateClientAsync(Id, accountManagerId);
        if (made.Error is not null)
        {
            TempData["Message"] = made.Error;
            return RedirectToPage(new { id = Id });
        }

        TempData["Message"] = L["{0} is now a private client.", made.Customer.DisplayName].Value + " "
            + (made.Folder.Ok ? L["Its SharePoint folder is ready."].Value
                              : L["The SharePoint folder was not created yet: {0}", made.Folder.Message].Value);
        return RedirectToPage("/Admin/Customers/Details", new { id = made.Customer.Id });
    }

    public async Task<IActionResult> OnPostHideAsync()
    {
        // SetHiddenAsync returns false for a person with their own administration, and the message
        // then says they were not hidden.
        var hidden = await minors.SetHiddenAsync(Id, true);
        TempData["Message"] = hidden
            ? L["Hidden from the lists. Still shown under the parents' row, in the family and in the parents' tax overview."].Value
            : L["This person has an administration of their own and is not hidden."].Value;
        return RedirectToPage(new { id = Id });
    }

    public async Task<IActionResult> OnPostShowAsync()
    {
        // The result is ignored, so the same message is shown whether or not anything changed.
        await minors.SetHiddenAsync(Id, false);
        TempData["Message"] = L["Shown in the lists again."].Value;
        return RedirectToPage(new { id = Id });
    }

    private async Task<bool> LoadAsync()
    {
        // Runs before the person is read, so anyone this call brings back into the lists is
        // already unhidden in what the page shows.
        await minors.ShowOutgrownAsync();
        // Null here becomes a 404 from OnGetAsync; the remaining properties keep their empty
        // defaults.
        var person = await db.Persons.AsNoTracking().Include(p => p.AccountManager).Include(p => p.ClientCustomer).SingleOrDefaultAsync(p => p.Id == Id);
        if (person is null)
        {
            return false;
        }
        Person = person;
        Today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        PhotoVersion = (await photos.VersionsAsync([Id])).GetValueOrDefault(Id);
        NationalityProposal = (await childNationality.ForAsync([Id])).GetValueOrDefault(Id);
        var viewer = await wwft.ViewerAsync(User);
        IdDocuments = await PersonIdDocuments.ForPersonAsync(db, wwft.Visible(viewer), Id, Today);
        var requestViewer = await documentRequests.ViewerAsync(User);
        // A viewer who neither sees all requests nor has an account manager id gets no rows, and
        // the query is not run at all.
        var requestRows = requestViewer.SeesAll || requestViewer.AccountManagerId is not null
            ? await DocumentRequestRows.LoadAsync(db, documentRequests.Visible(requestViewer).Where(r => r.PersonId == (Guid?) Id), 300)
            : new List<DocumentRequestRow>();
        // Null rather than an empty list when there are no rows, matching the DocumentRequests
        // summary.
        DocumentRequests = requestRows.Count != 0
            ? new DocumentRequestList(requestRows,
                documentRequests.Today(), "/Admin/Persons/Details/" + Id + "#person-document-requests", ShowPerson: true)
            : null;
        // Only proposed documents are checked for a takeover offer; the others keep OfferTakeOver
        // as loaded.
        var takeOverOffers = await idDocuments.TakeOverOffersAsync(IdDocuments.Where(d => d.Proposed).Select(d => d.Id));
        // The rows are replaced with copies, so OfferTakeOver is set only on ids returned in
        // takeOverOffers.
        IdDocuments = [.. IdDocuments.Select(d => takeOverOffers.Contains(d.Id) ? d with { OfferTakeOver = true } : d)];
        Roles = await db.PersonCompanyRoles.AsNoTracking().Include(r => r.Customer)
            .ThenInclude(c => c.Profile)
            .Where(r => r.PersonId == Id).ToListAsync();
        // Sorted in memory after loading, by company display name and then role, so the same
        // company's roles sit together.
        Roles = [.. Roles.OrderBy(r => r.Customer.DisplayName).ThenBy(r => r.Role)];
        ViaPartner = (await Entrepreneurs.ViaPartnersAsync(db, [Id], Today)).GetValueOrDefault(Id);
        Families = await db.FamilyMembers.AsNoTracking()
            .Where(m => m.PersonId == Id).Select(m => m.Family).OrderBy(f => f.Name).ToListAsync();
        var relations = await db.PersonRelations.AsNoTracking().Include(r => r.Person).Include(r => r.RelatedPerson)
            .Where(r => !r.Suppressed && (r.PersonId == Id || r.RelatedPersonId == Id)).ToListAsync();
        // The label is taken from the other side of the relation: when this person is PersonId,
        // the reciprocal label with this person's gender is used, otherwise the plain label with
        // this person's gender as RelatedPerson.
        Relations = [.. relations
            .Select(r => r.PersonId == Id
                ? new RelationRow(r, CustomerPortal.Services.Persons.Relations.Label(r.Kind, fromFirstPerson: true, r.Person.Gender), r.RelatedPerson)
                : new RelationRow(r, CustomerPortal.Services.Persons.Relations.Label(r.Kind, fromFirstPerson: false, r.RelatedPerson.Gender), r.Person))
            .OrderBy(r => r.Relation.Kind).ThenBy(r => r.Other.DisplayName)];

        Fiscal = await FiscalPartnership.ViewsAsync(db, [Id], DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime));

        // A parent is the PersonId side of a ParentOf relation pointing at this
        // person; suppressed relations are already excluded by the query above, and DistinctBy
        // keeps one row for a parent linked by more than one such relation.
        Parents = [.. relations
            .Where(r => r.RelatedPersonId == Id && r.Kind is Data.RelationKind.ParentOf)
            .Select(r => r.Person).DistinctBy(x => x.Id).OrderBy(x => x.DisplayName)];
        WithoutOwnAdministration = (await minors.WithoutOwnAdministrationAsync([Id])).Contains(Id);
        var accounts = await db.Users.AsNoTracking().Include(u => u.Customer)
            .Where(u => u.PersonId == Id).OrderBy(u => u.Email).ToListAsync();
        Accounts = accounts;
        var accountIds = accounts.Select(u => u.Id).ToList();
        // Accounts with no memberships get no key in AccountCompanies, so lookups on it must allow
        // a missing entry.
        AccountCompanies = (await db.CustomerMemberships.AsNoTracking()
                .Where(m => accountIds.Contains(m.UserId))
                .Select(m => new { m.UserId, m.CustomerId, m.Customer.DisplayName })
                .ToListAsync())
            .GroupBy(m => m.UserId)
            .ToDictionary(g => g.Key, g => g.OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(m => (m.CustomerId, m.DisplayName))
                .ToList());
        // Capped at the 50 most recently completed uploads; a missing customer gives an empty
        // company name instead of null.
        PrivateDocuments = await db.Uploads.AsNoTracking()
            .Where(u => u.PrivatePersonId == Id)
            .OrderByDescending(u => u.CompletedAt).Take(50)
            .Select(u => new PrivateDocument(u.Id, u.CustomerId,
                db.Customers.Where(c => c.Id == u.CustomerId).Select(c => c.DisplayName).FirstOrDefault() ?? "",
                u.FileName, u.CompletedAt))
            .ToListAsync();
        // Reset before filling, and one entry per distinct company, however many roles the person
        // holds there.
        Portal = [];
        foreach (var customer in Roles.Select(r => r.Customer).DistinctBy(c => c.Id))
        {
            // This person's access to this company's console.
            Portal.Add((customer.Id, customer.DisplayName, (await personAccounts.StatusesAsync(customer.Id, [Person]))[Person.Id], await personAccounts.MayManageAsync(User, customer.Id)));
        }
        // Proposals are shown only for companies where the viewer may manage access, the same flag
        // as in Portal.
        var manageable = Portal.Where(p => p.CanGivePermission).Select(p => p.CustomerId).ToHashSet();
        Proposals = [.. (await personAccounts.ProposalsForPersonAsync(Id)).Where(p => manageable.Contains(p.CustomerId))];
        // At most 2000 customers are offered, chosen by display name before
        // DisplayOrder.Alphabetical orders them.
        Companies = DisplayOrder.Alphabetical(await db.Customers.AsNoTracking()
            .OrderBy(c => c.DisplayName).Take(2000)
            .Select(c => new SelectListItem(c.DisplayName, c.Id.ToString())).ToListAsync());
        // ToDictionaryAsync throws if two profiles share a CustomerId, so this depends on one
        // profile per customer.
        CompanyForms = await db.CompanyProfiles.AsNoTracking()
            .Select(p => new { p.CustomerId, p.LegalForm })
            .ToDictionaryAsync(p => p.CustomerId, p => p.LegalForm);
        // An unparsable or absent user id becomes Guid.Empty, which is then used in the account
        // manager lookup below.
        var me = Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) ? userId : Guid.Empty;
        // SingleOrDefaultAsync throws if one user has more than one active account manager record;
        // none gives null.
        var ownManagerId = await db.AccountManagers.AsNoTracking()
            .Where(m => m.UserId == me && m.IsActive).Select(m => (Guid?)m.Id).SingleOrDefaultAsync();
        // The person's own account manager is preselected; failing that, the viewer's active
        // account manager record; failing both, nothing is preselected.
        var preferred = person.AccountManagerId ?? ownManagerId;
        AccountManagers = DisplayOrder.Alphabetical(await db.AccountManagers.AsNoTracking().Where(m => m.IsActive)
            .OrderBy(m => m.DisplayName).Select(m => new SelectListItem(m.DisplayName, m.Id.ToString(),
                (Guid?)m.Id == preferred)).ToListAsync());
        return true;
    }
}

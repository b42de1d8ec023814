/*
 * Runs the company profile page of the customer portal. Every handler first calls LoadAsync and
 * returns Forbid when no current customer is found. On GET the form is filled from the stored
 * customer and profile. The main post keeps only the posted fields the client may change,
 * validates them, saves Direct and Confirm fields at once and sends Proposal fields to the
 * advisor, then either shows the page again with errors or redirects with a message. The other
 * handlers propose a stakeholder email, set or remove the logo, and check the VAT number, each
 * redirecting to a page fragment.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.SelfService;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Portal;

public class CompanyModel(
    CurrentCustomer currentCustomer,
    CompanyProfiles profiles,
    CompanyDataService data,
    PersonProposals proposals,
    CompanyLocations locations,
    PortalStructure structure,
    AppDbContext db,
    IStringLocalizer<SharedResource> L) : PageModel
{
    private readonly CurrentCustomer _currentCustomer = currentCustomer;
    private readonly CompanyProfiles _profiles = profiles;
    private readonly CompanyDataService _data = data;
    private readonly PersonProposals _proposals = proposals;
    private readonly CompanyLocations _locations = locations;
    private readonly PortalStructure _structure = structure;
    private readonly AppDbContext _db = db;
    private readonly IStringLocalizer<SharedResource> _L = L;

    /// <summary>
    /// Binds only on posts; on GET it is filled in OnGetAsync from the stored data.
    /// </summary>
    [BindProperty]
    public CompanyProfileInput Input { get; set; } = new();

    /// <summary>
    /// Also binds from the query on GET and names the section shown in edit mode; the error path of
    /// OnPostAsync sets it to reopen a section.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Edit { get; set; }

    public Customer Customer { get; private set; } = null!;
    public CompanyProfile Profile { get; private set; } = null!;
    public List<CompanyLocation> Locations { get; private set; } = [];
    public string LogoVersion { get; private set; } = null!;
    /// <summary>
    /// Stays null when the name identifier claim is missing or is not a Guid, because LoadAsync
    /// only sets it after parsing succeeds.
    /// </summary>
    public List<PortalStructureNode> Structure { get; private set; } = null!;
    /// <summary>
    /// Keyed by company field key; holds the newest pending proposal for each field that goes to
    /// the advisor.
    /// </summary>
    public Dictionary<string, PersonProposal> Waiting { get; private set; } = [];

    /// The section a field lives in, to reopen the right section after a
    /// failed save.
    public static string SectionOf(string key) => key switch
    {
        "BookkeepingSoftware" => "general",
        "SeparateInvoiceAddress" => "address",
        _ => CompanyFields.Find(key)?.Section ?? "general",
    };

    /// Fields this profile does not ask about. Shown as a short note instead
    /// of a form someone must not fill in.
    public IReadOnlySet<string> NotAsked { get; private set; } = new HashSet<string>();

    /// <summary>
    /// Reads Profile, so it only works after LoadAsync has succeeded.
    /// </summary>
    public bool IsPrivate => ClientFields.IsPrivate(Profile.LegalForm);

    /// A field is asked unless this profile leaves it out; a proposal still
    /// waiting for the advisor keeps it asked.
    public bool Asks(string key) => !NotAsked.Contains(key) || Waiting.ContainsKey(key);

    /// <summary>
    /// Ordinal and case-sensitive; a null Edit matches no section.
    /// </summary>
    public bool IsEditing(string section) => string.Equals(Edit, section, StringComparison.Ordinal);

    /// Loads the page, for the GET view and for the error view after a
    /// failed post.
    private async Task<bool> LoadAsync()
    {
        // A null customer makes every handler return Forbid.
        var customer = await _currentCustomer.GetAsync(HttpContext.RequestAborted);
        if (customer is null)
        {
            return false;
        }

        Customer = customer;
        Profile = await _profiles.GetAsync(customer.Id, HttpContext.RequestAborted);

        var openLocations = await _locations.ListAsync(customer.Id, HttpContext.RequestAborted);
        // Only active locations are kept for display.
        Locations = openLocations.Where(l => l.IsActive).ToList();

        // Depends on both the legal form and the IsZzp flag.
        NotAsked = ClientFields.NotAsked(Profile.LegalForm, customer.IsZzp);
        LogoVersion = await _profiles.LogoVersionAsync(customer.Id, HttpContext.RequestAborted);

        // The company structure as seen from the signed-in contact.
        if (Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
        {
            // The ids of the companies this contact can reach go into the structure lookup.
            var companyIds = (await _currentCustomer.ContactCompaniesAsync(HttpContext.RequestAborted))
                .Select(c => c.Id).ToList();
            Structure = await _structure.ForAsync(customer.Id, userId, companyIds, HttpContext.RequestAborted);
        }

        // Pending company proposals: the newest one per field that goes
        // through the advisor.
        var pending = await _db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == customer.Id && p.PersonId == null
                && p.NewPersonKey == null && p.Status == ProposalStatus.Pending)
            .ToListAsync(HttpContext.RequestAborted);
        // Rows whose field is unknown or not of Proposal access are dropped. Grouping keeps
        // ToDictionary from failing on duplicates: two pending rows for one field collapse to the
        // row with the later ProposedAt.
        Waiting = pending
            .Select(p => (field: CompanyFields.FromProposal(p.Field), row: p))
            .Where(x => x.field?.Client == ClientAccess.Proposal)
            .GroupBy(x => x.field!.Key)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.row.ProposedAt).First().row);

        return true;
    }

    /// <summary>
    /// Needs a name identifier claim holding a Guid, or Guid.Parse throws. The name falls back from
    /// the stored display name to the identity name, then to an empty string.
    /// </summary>
    private async Task<ProfileActor> ActorAsync()
    {
        // From the cookie, never off the form.
        var userId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        var name = await _db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.DisplayName)
            .SingleOrDefaultAsync() ?? User.Identity?.Name ?? "";
        return new ProfileActor(userId, name, IsCustomer: true);
    }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!await LoadAsync())
        {
            return Forbid();
        }

        Input = CompanyProfileInput.From(Customer, Profile);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(string? section)
    {
        if (!await LoadAsync())
        {
            return Forbid();
        }

        // A field is kept only if the client has access to it, lies in the posted section (or no section was
        // given), and this profile asks for it. A key that CompanyFields does not know counts as
        // Direct.
        var posted = CompanyProfileInput.Posted(Request.Form, "Input.")
            .Where(k => (CompanyFields.Find(k)?.Client ?? ClientAccess.Direct) != ClientAccess.None
                && (section == null || SectionOf(k) == section)
                && !NotAsked.Contains(k))
            .ToList();
        // Values are read only for the kept keys, so fields from other sections or outside the
        // client's access never reach saving.
        var values = Input.Values(posted);

        // Model-binding errors are narrowed to kept fields, with the prefix removed: "Input.X"
        // becomes "X". Only the first error message per key is kept.
        var invalid = ModelState.Where(kv =>
                kv.Value!.Errors.Count > 0 && kv.Key.StartsWith("Input.", StringComparison.Ordinal)
                && posted.Contains(kv.Key.Substring("Input".Length + 1)))
            .ToDictionary(kv => kv.Key.Substring("Input".Length + 1), kv => kv.Value!.Errors[0].ErrorMessage);
        // TryAdd keeps the binding error when validation also rejects the same key.
        foreach (var (key, message) in _data.Validate(values, Profile.Country, byCustomer: true))
        {
            invalid.TryAdd(key, message);
        }

        // Unknown keys count as Direct here as well. forAdvisor is keyed by the proposal field
        // name, not the form key.
        var direct = values.Where(kv => (CompanyFields.Find(kv.Key)?.Client ?? ClientAccess.Direct) is ClientAccess.Direct or ClientAccess.Confirm)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        var forAdvisor = values.Where(kv => CompanyFields.Find(kv.Key)?.Client == ClientAccess.Proposal)
            .ToDictionary(kv => CompanyFields.Find(kv.Key).ProposalField!, kv => kv.Value);

        CompanySaved? saved = null;
        // Nothing is saved while any field is invalid, so one bad field blocks the whole section.
        if (invalid.Count == 0 && direct.Count > 0)
        {
            var actor = await ActorAsync();
            saved = await _data.SaveAsync(Customer.Id, direct, actor, "customer", commit: null, HttpContext.RequestAborted);
            // Save errors join the invalid set, which also stops the proposals below.
            foreach (var (key, message) in saved.Errors)
            {
                invalid.TryAdd(key, message);
            }
        }

        var proposed = 0;
        // If no proposal actor is found, proposals are skipped without an error and proposed stays
        // 0.
        if (invalid.Count == 0 && forAdvisor.Count > 0&& await _proposals.ActorAsync(User, Customer.Id, HttpContext.RequestAborted) is { } actorForChanges)
        {
            var (errors, count) = await _proposals.ProposeCompanyAsync(
                Customer, actorForChanges, forAdvisor, HttpContext.RequestAborted);
            proposed = count;
            if (errors.Count > 0)
            {
                // Proposal errors go under the empty key, which the check below also tests.
                ModelState.AddModelError(string.Empty, string.Join(" ", errors));
            }
        }

        if (invalid.Count > 0 || ModelState[string.Empty]?.Errors.Count > 0)
        {
            // The bound values are kept before the reload, because Input is replaced from the
            // stored data.
            var entered = Input;
            var sectionError = ModelState[string.Empty]?.Errors.Select(e => e.ErrorMessage).ToList() ?? [];
            // Clearing drops attempted values so the reloaded values render; posted fields are
            // then copied back by reflection, so each posted key must name a public property of
            // CompanyProfileInput.
            ModelState.Clear();
            // The result is not checked here; the first LoadAsync already found the customer.
            await LoadAsync();
            Input = CompanyProfileInput.From(Customer, Profile);
            foreach (var key in posted)
            {
                var property = typeof(CompanyProfileInput).GetProperty(key)!;
                property.SetValue(Input, property.GetValue(entered));
            }
            foreach (var (key, message) in invalid)
            {
                ModelState.AddModelError($"Input.{key}", message);
            }
            foreach (var message in sectionError)
            {
                ModelState.AddModelError(string.Empty, message);
            }
            // The posted section wins. Without one, an invalid key such as a bank field reopens
            // that field's section. Only a proposal error falls back to "general".
            Edit = section ?? (invalid.Count > 0 ? SectionOf(invalid.Keys.First()) : "general");
            return Page();
        }

        // Message choice, for example: 2 saved changes and 1 proposal give "saved, others wait".
        // saved! is reached only when changes exist without proposals, so saved is set then.
        var changed = saved?.Changes.Count ?? 0;
        TempData["Message"] = changed == 0 && proposed == 0
            ? _L["No changes."].Value
            : (proposed > 0 && changed == 0
                ? _L["Thank you. Your advisor checks the change(s) and you see them here once accepted."].Value
                : (proposed > 0
                    ? _L["Your details are saved. The other change(s) wait for your advisor's check."].Value
                    : (saved!.BankChangePending
                        ? _L["Your details are saved. The new bank account takes effect once your advisor has confirmed it with you."].Value
                        : _L["Your details are saved. Your advisor is told by email."].Value)));
        // Post-redirect-get, with the section as the URL fragment; the message travels in
        // TempData.
        return RedirectToPage(null, null, null, section);
    }

    /// Proposes an email address for a stakeholder that has none; the
    /// advisor checks it before it is added.
    public async Task<IActionResult> OnPostStakeholderEmailAsync(Guid personId, string email,
        [FromServices] StakeholderIds stakeholders)
    {
        if (!await LoadAsync())
        {
            return Forbid();
        }

        var ct = HttpContext.RequestAborted;
        var summary = await stakeholders.SummaryAsync(Customer.Id, ct);
        var row = summary.Rows.FirstOrDefault(r => r.Person.Id == personId);
        // The proposal actor is looked up only for an existing row without an email. A missing
        // row, an existing email or no actor gives NotFound.
        var actor = row is { HasEmail: false } ? await _proposals.ActorAsync(User, Customer.Id, ct) : null;
        if (row is null || row.HasEmail || actor is null)
        {
            return NotFound();
        }

        List<string> errors;
        if (string.IsNullOrWhiteSpace(email))
        {
            // A blank address is refused here and never sent to the proposal service.
            errors = [_L["Fill in a valid email address."].Value];
        }
        else
        {
            (errors, _) = await _proposals.ProposeAsync(Customer, actor, personId,
                new Dictionary<string, string> { ["Email"] = email }, ct,
                inviteEmail: true);
        }

        if (errors.Count > 0)
        {
            TempData["Error"] = string.Join(" ", errors);
        }
        else
        {
            TempData["Message"] = _L["Thank you! Your advisor checks the details and then adds them."].Value;
        }
        return RedirectToPage(null, null, null, "stakeholder-ids");
    }

    public async Task<IActionResult> OnPostLogoAsync(IFormFile? logo)
    {
        if (!await LoadAsync())
        {
            return Forbid();
        }

        // SetLogoAsync returns null on success and an error text otherwise; a missing file is
        // passed on as null.
        var error = await _data.SetLogoAsync(Customer.Id, logo, await ActorAsync(), HttpContext.RequestAborted);
        if (error is null)
        {
            TempData["Message"] = _L["Logo saved."].Value;
        }
        else
        {
            TempData["Error"] = error;
        }
        return RedirectToPage(null, null, null, "logo");
    }

    public async Task<IActionResult> OnPostRemoveLogoAsync()
    {
        if (!await LoadAsync())
        {
            return Forbid();
        }

        // Removal reports success without checking for a result.
        await _data.RemoveLogoAsync(Customer.Id, await ActorAsync(), HttpContext.RequestAborted);
        TempData["Message"] = _L["Logo removed."].Value;
        return RedirectToPage(null, null, null, "logo");
    }

    public async Task<IActionResult> OnPostCheckVatAsync()
    {
        if (!await LoadAsync())
        {
            return Forbid();
        }

        var (found, message) = await _data.CheckVatAsync(Customer.Id, HttpContext.RequestAborted);
        // The found flag decides whether the text shows as a message or as an error.
        TempData[found ? "Message" : "Error"] = message;
        return RedirectToPage(null, null, null, "general");
    }
}

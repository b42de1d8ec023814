/*
 * Creates a new company from the form and redirects existing companies elsewhere. GET and POST
 * requests that carry an Id only redirect to the Company page's office tab, and the delete post
 * only redirects to that page's delete section. A POST without an Id first checks the advisor
 * choice and the license limit. It then resolves the acting user and opens an edit through
 * CompanyDataService. The form values are applied strictly and the company is created only if none
 * of them fail. On any failure the advisor list is reloaded and the form is shown again. On
 * success a message reports the SharePoint folder state, and the user is redirected to the Details
 * page.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CustomerPortal.Data;
using CustomerPortal.Pages.Admin;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Customers;

[CompanyScope]
public class EditModel(AppDbContext db, CompanyDataService data, CompanyCreation creation,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Without an Id this returns 404. Otherwise it deletes nothing and only redirects to the
    /// Company page with the "delete" fragment.
    /// </summary>
    public IActionResult OnPostDelete()
        => Id is not { } companyId ? NotFound() : RedirectToPage("Company", null, new { id = companyId }, "delete");

    [BindProperty(SupportsGet = true)] public Guid? Id { get; set; }
    [BindProperty] public InputModel Input { get; set; } = new();
    public List<SelectListItem> AccountManagers { get; private set; } = [];
    public List<SelectListItem> LanguageOptions { get; } = CustomerPortal.Services.Localization.Languages.All
        .Select(code => new SelectListItem(CustomerPortal.Services.Localization.Languages.Name(code), code)).ToList();

    public string? LicenseLimit { get; private set; }

    public IActionResult OnGet()
        => Id is { } companyId ? ToCompany(companyId) : RedirectToPage("/Admin/NewCompany/Index");

    private RedirectToPageResult ToCompany(Guid id) => RedirectToPage("Company", null, new { id, tab = "office" }, "office");

    public async Task<IActionResult> OnPostAsync()
    {
        // An Id means an existing company, so the post skips all validation and creation and goes
        // straight to its office tab.
        if (Id is { } reviewCompanyId) return ToCompany(reviewCompanyId);
        if (Input.AccountManagerId == null) ModelState.AddModelError("Input.AccountManagerId", L["Choose an advisor."]);
        // A non-null value from CheckLicenseAsync is a message describing the limit. It becomes a
        // model-level error, which blocks creation.
        if (await creation.CheckLicenseAsync() is { } limit) ModelState.AddModelError(string.Empty, limit);
        if (!ModelState.IsValid)
        {
            // The advisor list is not posted back, so it has to be rebuilt before the page is
            // rendered again.
            await LoadAccountManagersAsync();
            return Page();
        }

        // Uses the signed-in user's NameIdentifier claim as a Guid. A missing claim, or one that
        // is not a Guid, throws here.
        var by = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // The display name falls back to the identity name and then to an empty string, so the
        // actor always has a name.
        var byName = await db.Users.AsNoTracking().Where(u => u.Id == by).Select(u => u.DisplayName).SingleOrDefaultAsync()
                     ?? User.Identity?.Name ?? "";
        var edit = await data.NewAsync(new ProfileActor(by, byName, false), "staff", HttpContext.RequestAborted);

        var vals = new Dictionary<string, string?>
        {
            ["DisplayName"] = Input.DisplayName,
            ["Reference"] = Input.Reference,
            ["AccountManagerId"] = Input.AccountManagerId?.ToString(),
            ["PreferredLanguage"] = Input.PreferredLanguage,
            ["IsEmployer"] = CompanyFields.Bool(Input.IsEmployer),
            ["IsLandlord"] = CompanyFields.Bool(Input.IsLandlord),
            ["IsZzp"] = CompanyFields.Bool(Input.IsZzp),
            ["BookkeepingSoftware"] = Input.BookkeepingSoftware,
            ["Notes"] = Input.Notes
        };
        // Strict mode reports field errors as field/message pairs. Those pairs are later turned
        // into Input.-prefixed ModelState keys.
        var errors = data.SetAll(edit, vals, strict: true);
        FolderResult? folder = null;
        // When SetAll reports errors, the edit is discarded and CreateAsync is never called. That
        // leaves folder null.
        if (errors.Count > 0) data.Discard(edit);
        else (errors, folder) = await data.CreateAsync(edit, vals, HttpContext.RequestAborted);

        // A null folder marks failure, whether it came from SetAll or from CreateAsync. In both
        // cases the errors go back onto the form.
        if (folder == null)
        {
            foreach (var (field, err) in errors) ModelState.AddModelError("Input." + field, err);
            await LoadAccountManagersAsync();
            return Page();
        }

        var customer = edit.Customer!;
        // A folder that is not Ok still counts as success, because the company exists; the message
        // only adds the folder's failure reason.
        TempData["Message"] = L["Company {0} created.", customer.DisplayName] + " "
                              + (folder.Ok ? L["Its SharePoint folder is ready."] : L["The SharePoint folder was not created yet: {0}", folder.Message]) + " "
                              + L["Next, invite the customer's contact person."];
        return RedirectToPage("Details", new { id = customer.Id });
    }

    private async Task LoadAccountManagersAsync()
    {
        // Inactive advisors are left out unless one is the current choice. An inactive advisor
        // picked before a failed post therefore still appears in the list.
        var raw = await db.AccountManagers.AsNoTracking().Where(m => m.IsActive || m.Id == Input.AccountManagerId)
            .OrderBy(m => m.DisplayName)
            .Select(m => new SelectListItem($"{m.DisplayName} ({m.Email})", m.Id.ToString())).ToListAsync();
        AccountManagers = DisplayOrder.Alphabetical(raw);
    }

    public class InputModel
    {
        [Required, StringLength(200), Display(Name = "Customer name")]
        public string DisplayName { get; set; } = "";
        [StringLength(100), Display(Name = "Your reference (optional)")]
        public string? Reference { get; set; }
        /// <summary>
        /// Because the Guid is nullable, Required rejects a form posted with no advisor selected.
        /// </summary>
        [Required, Display(Name = "Advisor")]
        public Guid? AccountManagerId { get; set; }
        [Display(Name = "Preferred language")]
        public string? PreferredLanguage { get; set; }
        [Display(Name = "Employer (has staff)")]
        public bool IsEmployer { get; set; }
        [Display(Name = "Landlord")]
        public bool IsLandlord { get; set; }
        [Display(Name = "ZZP (self-employed without staff)")]
        public bool IsZzp { get; set; }
        [StringLength(100), Display(Name = "Bookkeeping software")]
        public string? BookkeepingSoftware { get; set; }
        [StringLength(4000), Display(Name = "Internal notes (not visible to the customer)")]
        public string? Notes { get; set; }
    }
}

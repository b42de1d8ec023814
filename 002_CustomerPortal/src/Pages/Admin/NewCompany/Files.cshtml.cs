using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Onboarding;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.NewCompany;

using BulkIntake = CustomerPortal.Data.BulkIntake;

/// <summary>
///     "Files" (bulk import), upload direct into a company that is still being set up
///     as a new client.
/// </summary>
[CompanyScope]
public class FilesModel(
    AppDbContext db,
    NewCompanyWizard wizard,
    DocumentRequestService requests,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }

    public Customer Customer { get; private set; } = null!;
    public int Uploads { get; private set; }
    public int Recognised { get; private set; }
    public List<BulkIntake> Intakes { get; private set; } = [];

    /// <summary>
    /// The company's files summary: upload and recognition counts plus at most the ten newest bulk
    /// intakes.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        // A missing company and one the viewer may not manage both answer not found, so the page
        // never reveals that a company exists to someone who cannot manage it.
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id);
        if (customer is null || !(await requests.ViewerAsync(User, HttpContext.RequestAborted)).MayManage(customer.AccountManagerId))
        {
            return NotFound();
        }

        // Visibility has already been determined above: this test is only about whether
        // the company is still being set up as new.
        if (!await wizard.InProgressAsync(Id, HttpContext.RequestAborted))
        {
            // An existing client company: this wizard is meant for companies not yet set
            // up. On to the company's documents tab, with a notice.
            TempData["Message"] = L["This company is already a client: it is managed on its own page, not in New company."].Value;
            // The notice goes in TempData because it must survive this redirect and show once on
            // the documents page.
            return Redirect(WizardLinks.ExistingCompany(Url, NewCompanySteps.Documents, Id));
        }

        // Set only after both checks pass, so the page is never rendered with a company it must
        // not show.
        Customer = customer;

        // Make sure the wizard exists, so its progress is also visible here.
        await wizard.EnsureAsync(Id, User.Identity?.Name, HttpContext.RequestAborted);

        Uploads = await db.Uploads.AsNoTracking().CountAsync(u => u.CustomerId == Id);
        // Only recognitions with a document type count; those still without one are left out.
        Recognised = await db.DocumentRecognitions.AsNoTracking()
            .CountAsync(r => r.CustomerId == Id && r.DocumentType != null);

        // The latest bulk intakes for this company.
        Intakes = await db.BulkIntakes.AsNoTracking()
            .Where(b => b.CustomerId == Id)
            .OrderByDescending(b => b.CreatedAt)
            .Take(10)
            .ToListAsync();

        return Page();
    }
}

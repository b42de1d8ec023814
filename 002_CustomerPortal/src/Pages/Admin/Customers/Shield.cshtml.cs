/*
 * Razor page for viewing and changing whether a customer company is shielded and which advisors
 * may see it. GET loads the customer by the route Id and preselects either the shield's advisor
 * list or the account manager, then builds the selectable advisor list. POST checks that the
 * customer exists, passes the posted flag and advisor ids to CustomerShield, stores a localized
 * message in TempData and redirects to the Company page's "shield" fragment.
 */
using System.Linq.Expressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Customers;

[Authorize(Policy = "Owner")]
public class ShieldModel : PageModel
{
    private readonly AppDbContext db;
    private readonly CustomerShield shield;
    private readonly IStringLocalizer<SharedResource> L;

    public ShieldModel(AppDbContext db, CustomerShield shield, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.shield = shield;
        this.L = L;
    }

    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }
    [BindProperty] public bool Shielded { get; set; }

    // Multi-select for the advisors who should see this company.
    [BindProperty] public List<Guid> Advisors { get; set; } = new();

    public string CompanyName { get; private set; } = "";
    public List<(Guid Id, string Name)> AllAdvisors { get; private set; } = new();

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var cust = await db.Customers.AsNoTracking()
            .Where(c => c.Id == Id)
            .Select(c => new { c.DisplayName, c.IsShielded, c.AccountManagerId })
            .SingleOrDefaultAsync(ct);
        if (cust == null) return NotFound();
        CompanyName = cust.DisplayName;
        Shielded = cust.IsShielded;

        // Shielded companies list their visible advisors; otherwise the
        // assigned account manager is preselected.
        Advisors = cust.IsShielded
            ? await shield.AdvisorsAsync(Id, ct)
            : new() { cust.AccountManagerId };

        // Runs after Advisors is set because the query also keeps inactive managers who are
        // already selected, so they still appear as options.
        await LoadAdvisorsAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        if (!await db.Customers.AnyAsync(c => c.Id == Id, ct)) return NotFound();

        // Only the customer's existence is checked; the bound flag and advisor ids go to the
        // shield unchanged.
        await shield.SetAsync(Id, Shielded, Advisors, ct);
        TempData["Message"] = Shielded
            ? L["The company is shielded."].Value
            : L["The company is no longer shielded."].Value;
        // The fourth argument is the URL fragment, so the browser lands on the shield section of
        // the Company page.
        return RedirectToPage("Company", null, new { id = Id }, "shield");
    }

    private async Task LoadAdvisorsAsync(CancellationToken ct)
    {
        // Filtering runs in the database; sorting runs in memory after ToListAsync so the current
        // culture's case-insensitive comparer applies, putting "adams" before "Baker".
        AllAdvisors = (await db.AccountManagers.AsNoTracking()
                .Where(m => m.IsActive || Advisors.Contains(m.Id))
                .Select(m => new { m.Id, m.DisplayName })
                .ToListAsync(ct))
            .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(m => (m.Id, m.DisplayName))
            .ToList();
    }
}

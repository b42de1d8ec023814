using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Bag;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Bag;

/// <summary>
/// BAG API settings page (Owner only). The saved key is never shown, only its last four characters.
/// </summary>
[Authorize(Policy = "Owner")]
public class IndexModel(AppDbContext db, BagSettingsStore store, BagApi api, AuditLog audit, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty] public SettingsInput Input { get; set; } = new();
    public BagSettings Current { get; private set; } = new();

    [TempData] public string? Message { get; set; }
    [TempData] public string? Error { get; set; }

    public async Task OnGetAsync() => Current = await store.GetAsync(HttpContext.RequestAborted);

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            Current = await store.GetAsync(HttpContext.RequestAborted);
            return Page();
        }

        var changed = await store.SaveAsync(Input.ApiKey, Input.ClearKey,
            Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), HttpContext.RequestAborted);
        // The store only stages the change; it is saved here with its audit entry, which names
        // what changed and never the key.
        if (changed.Count > 0)
        {
            audit.Add(AuditEvents.BagSettingsChanged, detail: new { changed });
            await db.SaveChangesAsync();
        }
        Message = L["Saved."];
        return RedirectToPage();
    }

    /// <summary>Tests the saved key, not what is typed in the form.</summary>
    public async Task<IActionResult> OnPostTestAsync()
    {
        var settings = await store.GetAsync(HttpContext.RequestAborted);
        var (problem, _) = await api.TestConnectionAsync(settings, HttpContext.RequestAborted);
        // A 404 on the test address still means the key was accepted.
        if (problem is BagProblem.None or BagProblem.NotFound)
            Message = L["The Kadaster accepted the BAG API key."];
        else
            Error = L[BagApi.Message(problem)];
        return RedirectToPage();
    }

    public class SettingsInput
    {
        [Display(Name = "API key")]
        [StringLength(200)]
        public string? ApiKey { get; set; }

        [Display(Name = "Remove the saved API key")]
        public bool ClearKey { get; set; }
    }
}

using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Woz;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Woz;

/// <summary>
/// WOZ settings page (Owner only). The API key is NEVER shown: the field is empty
/// on load.
/// </summary>
[Authorize(Policy = "Owner")]
public class IndexModel(AppDbContext db, WozSettingsStore store, WozClient api, AuditLog audit, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty] public SettingsInput Input { get; set; } = new();
    public WozSettings Current { get; private set; } = new();

    [TempData] public string? Message { get; set; }
    [TempData] public string? Error { get; set; }

    public async Task OnGetAsync()
    {
        Current = await store.GetAsync(HttpContext.RequestAborted);
        // Input is reset so the key field always renders empty, whatever was bound or saved
        // before.
        Input = new();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // A pasted key with a space or a line break inside still sends, and is still
        // refused every time - and nobody looks at a stray character at the end of a
        // form. So catch it here, on the settings page where it is always in view.
        if (!string.IsNullOrWhiteSpace(Input.ApiKey)
            && Input.ApiKey.Trim().Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            ModelState.AddModelError("Input.ApiKey", L["An API key has no spaces. Copy it again from your account on woz-api.nl."]);

        if (!ModelState.IsValid)
        {
            // The page is redrawn rather than redirected, so the model errors and the typed values
            // stay visible; Current must be reloaded because it is not posted back.
            Current = await store.GetAsync(HttpContext.RequestAborted);
            return Page();
        }

        var me = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // The user id claim is assumed present and a GUID; Guid.Parse throws otherwise. Only the
        // returned list of changes is logged, never the key itself.
        var changed = await store.SaveAsync(Input.ApiKey, Input.ClearKey, Guid.Parse(me!));
        // An unchanged save writes no audit entry, but the "Saved." message is still shown.
        if (changed.Count > 0)
        {
            audit.Add("settings.woz_changed", detail: new { changed });
            await db.SaveChangesAsync();
        }
        Message = L["Saved."];
        // Redirecting after the post keeps a browser refresh from posting again; the message
        // survives the redirect through TempData.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTestAsync()
    {
        // The test always uses the stored settings, not whatever is typed in the form, so save
        // first, then test.
        var settings = await store.GetAsync(HttpContext.RequestAborted);
        var (problem, detail, credits) = await api.TestConnectionAsync(settings, HttpContext.RequestAborted);
        if (problem == WozProblem.None)
        {
            // The number of lookups left on the current credit balance, formatted
            // the same way in every language.
            Message = credits is { } count
                ? L["WOZ-API.NL accepted the API key. Credits left: {0}.", count.ToString(System.Globalization.CultureInfo.InvariantCulture)].Value
                : L["WOZ-API.NL accepted the API key."].Value;
        }
        else
            Error = L[WozClient.Message(problem)].Value + (detail is null ? "" : $" ({detail})");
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

/*
 * An admin-only page for viewing and changing the saved DeepL API key. GET loads the current
 * settings for display and starts with an empty form. POST checks the submitted key and hands it,
 * the clear flag and the signed-in user's id to the settings store. It writes an audit entry only
 * when the store reports changed parts, then redirects back with a confirmation held in TempData.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.DeepL;

[Authorize(Policy = "Admin")]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly DeepLSettingsStore _store;
    private readonly AuditLog _audit;
    private readonly IStringLocalizer<SharedResource> _L;

    public IndexModel(
        AppDbContext db,
        DeepLSettingsStore store,
        AuditLog audit,
        IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _store = store;
        _audit = audit;
        _L = L;
        Input = new SettingsInput();
        Current = new DeepLSettings();
    }

    [BindProperty]
    public SettingsInput Input { get; set; }

    public DeepLSettings Current { get; private set; }

    [TempData]
    public string? Message { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Current = await _store.GetAsync(ct);
        // The form starts empty, so the saved key is never copied back into the page.
        Input = new SettingsInput();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // Spaces and line ends around the key are allowed. Whitespace or a
        // control character INSIDE the key (one line wrapped by a narrow copy
        // box) is refused, since that would store a key with a space in it.
        if (!string.IsNullOrWhiteSpace(Input.ApiKey)
            && Input.ApiKey.Trim().Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            ModelState.AddModelError(
                "Input.ApiKey",
                _L["An API key has no spaces. Copy it again from your DeepL account."]);
        }
        if (!ModelState.IsValid)
        {
            // Current is not bound on post and would otherwise show default settings when the form
            // is shown again with errors.
            Current = await _store.GetAsync(ct);
            return Page();
        }
        // The store returns the parts it changed; an empty result skips both the audit entry and
        // the database save.
        var changed = await _store.SaveAsync(
            Input.ApiKey, Input.ClearKey,
            Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), ct);
        if (changed.Count > 0)
        {
            // The key itself is never logged, only which parts changed.
            _audit.Add("settings.deepl_changed", null, null, null,
                new { Parts = changed });
            await _db.SaveChangesAsync(ct);
        }
        Message = _L["Saved."];
        // Redirecting after the post means a reload does not send the form again, and Message
        // survives the redirect through TempData.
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

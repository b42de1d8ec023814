using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Branding;

/// <summary>
/// Owner-only. Branding has one source of truth (<see cref="BrandingStore"/>); this
/// page is just a view onto it, and every branding save goes through the store.
/// </summary>
[Authorize(Policy = "Owner")]
public class IndexModel(
    BrandingStore store, BrandingCache cache, LanguageSettings languages,
    AppDbContext db, AuditLog audit, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty]
    public BrandingSettings Settings { get; set; } = new();

    /// <summary>The portal's default language (BCP-47). Bound on its own — it is not part of
    /// <see cref="BrandingSettings"/>, and changing it must never disturb the colours or
    /// wording, so it is saved through <see cref="LanguageSettings"/> and nothing else.</summary>
    [BindProperty]
    public string? DefaultLanguage { get; set; }

    public Brand Current { get; private set; } = null!;

    /// <summary>
    /// The styles offered for selection. Everything in
    /// <see cref="BrandStyles.All"/>, in order, and then Custom last.
    /// </summary>
    public IReadOnlyList<BrandStyle> StyleChoices { get; } =
        [.. BrandStyles.All.Select(p => p.Style), BrandStyle.Custom];

    /// <summary>
    /// Advisory only. These flag custom colour combinations that are hard to read —
    /// the operator chose them, so they are warnings, never silent rewrites.
    /// </summary>
    public List<string> Warnings { get; } = [];

    public async Task OnGetAsync()
    {
        await LoadAsync();
        // The form edits a fresh copy from the store, not Current from the cache, so the cached
        // Brand used for warnings is never mutated by binding or edits.
        Settings = (await store.LoadAsync()).Settings;    // fresh, uncached copy to edit
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }

        // An unknown code keeps the one that was already set, it cannot be saved.
        var previous = await languages.DefaultAsync();
        var chosen = Languages.Normalize(DefaultLanguage);
        // Null means nothing to save: either the posted code did not normalize or it matches the
        // stored default. Either way the language write, audit entry and second save are skipped.
        var language = chosen is not null && chosen != previous ? chosen : null;

        if (language is not null)
        {
            await languages.SetDefaultAsync(language, UserId());
            audit.Add("branding.changed", null, null, null, new { field = new[] { nameof(DefaultLanguage) },
                previous, language });
        }

        // The rule is enforced before saving, so the operator never sees an error for a
        // colour pair they cannot predict — and never sees a silent change either.
        var fixes = BrandStyles.AutoCorrect(Settings);

        // SaveAsync returns the names of changed fields. The language change is appended to that
        // list so the message also reports a save when only the language changed.
        var changed = await store.SaveAsync(Settings, UserId());
        if (language is not null)
        {
            // The language setting and its audit entry are only staged on the context. They are
            // committed here, after the branding save, so they are written only when a new
            // language was chosen.
            await db.SaveChangesAsync();
            changed.Add(nameof(DefaultLanguage));
        }

        // The status line comes first and any auto-correction notes follow, all joined with spaces
        // into one message.
        TempData["Message"] = string.Join(" ", new[]
            {
                changed.Count > 0 ? L["Branding saved. Every page and email now uses it."].Value : L["No changes."].Value,
            }.Concat(fixes.Select(f => L[f].Value)));

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostResetStyleAsync()
    {
        // Styling only — everything else is left alone.
        var settings = (await store.LoadAsync()).Settings;
        var defaults = new BrandingSettings();
        // Reset restores Blue along with the default colours and font, so the style and the colour
        // values stay consistent.
        settings.Style = BrandStyle.Blue;
        settings.PrimaryColor = defaults.PrimaryColor;
        settings.HeaderBackground = defaults.HeaderBackground;
        settings.HeaderText = defaults.HeaderText;
        settings.PageBackground = defaults.PageBackground;
        settings.Font = defaults.Font;

        await store.SaveAsync(settings, UserId());
        TempData["Message"] = L["Colours and font are back to the defaults."].Value;
        return RedirectToPage();
    }

    public Task<IActionResult> OnPostLogoAsync(IFormFile? logo) =>
        SetImageAsync(BrandImageKind.Logo, logo);

    public Task<IActionResult> OnPostFaviconAsync(IFormFile? favicon) =>
        SetImageAsync(BrandImageKind.Favicon, favicon);

    public async Task<IActionResult> OnPostRemoveLogoAsync()
    {
        await store.RemoveImageAsync(BrandImageKind.Logo);
        TempData["Message"] = L["Logo removed."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRemoveFaviconAsync()
    {
        await store.RemoveImageAsync(BrandImageKind.Favicon);
        TempData["Message"] = L["Favicon removed."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// A normal form post (multipart), not AJAX — so the antiforgery token is simply a
    /// hidden field. The store checks the image again before keeping it.
    /// </summary>
    private async Task<IActionResult> SetImageAsync(BrandImageKind kind, IFormFile? file)
    {
        // Logos may be up to 512 KB (524288 bytes) and favicons up to 128 KB (131072 bytes); the
        // message divides by 1024 so it reads 512 or 128.
        var limit = kind == BrandImageKind.Logo ? 512 * 1024 : 128 * 1024;
        string? error;
        if (file is null || file.Length == 0)
        {
            error = L["Choose an image first."];
        }
        else if (file.Length > limit)
        {
            error = L["The image must be smaller than {0} KB.", limit / 1024];
        }
        else
        {
            using var buffer = new MemoryStream();
            // The copy honours RequestAborted, so a cancelled upload stops before the store sees a
            // partial image.
            await file.CopyToAsync(buffer, HttpContext.RequestAborted);
            error = await store.SetImageAsync(kind, buffer.ToArray(), UserId(), HttpContext.RequestAborted);
        }

        if (error is null)
        {
            TempData["Message"] = kind == BrandImageKind.Logo ? L["Logo saved."].Value : L["Favicon saved."].Value;
        }
        else
        {
            TempData["Error"] = error;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// This assumes the Owner policy guarantees a NameIdentifier claim holding a GUID; if it is
    /// missing or malformed, Parse throws.
    /// </summary>
    private Guid UserId() =>
        Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

    private async Task LoadAsync()
    {
        Current = await cache.GetAsync(HttpContext.RequestAborted);
        // ??= keeps a posted value when the page is redisplayed after a failed validation, so the
        // operator's choice is not overwritten by the stored default.
        DefaultLanguage ??= await languages.DefaultAsync(HttpContext.RequestAborted);

        var s = Current.Settings;
        // Warnings are computed from the saved Current settings, not from the posted form, so they
        // describe what is live.
        if (s.Style != BrandStyle.Custom)
        {
            return;                              // one of the styles is known-good by construction
        }

        // Advisory only — flags custom pairs below a 4.5:1 contrast ratio.
        if (BrandTheme.Contrast(s.HeaderBackground, s.HeaderText) < 4.5)
        {
            Warnings.Add(L["The header text is hard to read on the header background. Pick colours that differ more in lightness."]);
        }
        // Page text is the fixed colour #212529, so only the background can make the ratio fall
        // below 4.5:1.
        if (BrandTheme.Contrast(s.PageBackground, "#212529") < 4.5)
        {
            Warnings.Add(L["Page text is dark, so a dark page background makes it hard to read. A light background works best."]);
        }
    }

}

/*
 * Owner-only page that shows the Wwft settings in a form and saves them. Every handler reads the
 * stored settings from the store first. Saving records the names of the changed settings in the
 * audit log, and a change to an interval or to the regulation recalculates the review dates. The
 * other handlers replace the high-risk country list with the bundled codes, adopt a terrorism list
 * address that was found, import that list from an uploaded .ods file, or refresh the sanctions
 * lists and then screen again. Each handler ends in a redirect back to this page, carrying its
 * outcome in TempData, except a settings form that fails validation.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Wwft;

[Authorize(Policy = "Owner")]
public class SettingsModel(
    AppDbContext db,
    WwftSettingsStore store,
    SanctionsScreening sanctions,
    WwftReviewPlanning planning,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Bound only on POST. OnGetAsync fills it from the stored settings, so the form opens with the
    /// current values.
    /// </summary>
    [BindProperty]
    public SettingsInput Input { get; set; } = new();

    /// <summary>
    /// Set only by LoadAsync, which OnGetAsync and the invalid-form branch of OnPostAsync call
    /// before rendering the page.
    /// </summary>
    public WwftSettings Current { get; private set; } = null!;

    /// <summary>The regulation that applies from today, and so the one a new review takes.</summary>
    public ComplianceRegime RegimeToday { get; private set; }

    /// <summary>The official countries the administration does not list (AMLR Art. 29(3)(e)).</summary>
    public List<string> HighRiskMissing { get; private set; } = [];

    /// <summary>The listed countries that are not in that list (AMLR Art. 29(3)(e)).</summary>
    public List<string> HighRiskExtra { get; private set; } = [];

    /// <summary>
    /// TempData keeps this across the redirect, and it is read once on the next GET.
    /// </summary>
    [TempData]
    public string? Message { get; set; }

    [TempData]
    public string? Error { get; set; }

    /// <summary>
    /// Fills the display-only state, which is neither bound nor kept between requests, so it must
    /// run before any Page() result.
    /// </summary>
    async Task LoadAsync()
    {
        Current = await store.GetAsync();
        // Today comes from the injected TimeProvider, so the regime shown follows that clock.
        RegimeToday = Current.Regime(WwftService.Today(clock));
        (HighRiskMissing, HighRiskExtra) = HighRiskThirdCountries.Compare(Current.HighRiskCountries);
    }

    public async Task OnGetAsync()
    {
        await LoadAsync();
        Input = new SettingsInput
        {
            RegimeMode = Current.RegimeMode,
            LowRiskMonths = Current.LowRiskMonths,
            StandardRiskMonths = Current.StandardRiskMonths,
            HighRiskMonths = Current.HighRiskMonths,
            ClientCheckWeeks = Current.ClientCheckWeeks,
            HighRiskCountries = string.Join(", ", Current.HighRiskCountries),
            SanctionsUrl = Current.SanctionsUrl,
            TerrorismListOn = Current.TerrorismListOn,
            TerrorismListUrl = Current.TerrorismListUrl,
            TerrorismPageUrl = Current.TerrorismPageUrl,
            InviteCustomerWhenDue = Current.InviteCustomerWhenDue,
        };
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // RegimeMode is a free string, so only these three values pass. The error is filed under
        // the field's key so it shows beside the regulation choice, and it is added before the
        // IsValid check so that check sees it.
        if (Input.RegimeMode is not ("auto" or "wwft" or "amlr"))
            ModelState.AddModelError("Input.RegimeMode", L["Choose a regulation."]);
        if (!ModelState.IsValid)
        {
            // Reload what the page displays. Page() then returns the user's input and the errors
            // without saving anything.
            await LoadAsync();
            return Page();
        }

        // Read again so the settings the form leaves out can be copied into the new object;
        // without this they would be saved with their defaults.
        var current = await store.GetAsync();
        var updated = new WwftSettings
        {
            RegimeMode = Input.RegimeMode,
            LowRiskMonths = Input.LowRiskMonths,
            StandardRiskMonths = Input.StandardRiskMonths,
            HighRiskMonths = Input.HighRiskMonths,
            ClientCheckWeeks = Input.ClientCheckWeeks,
            HighRiskCountries = WwftSettings.Parse(Input.HighRiskCountries),
            SanctionsUrl = string.IsNullOrWhiteSpace(Input.SanctionsUrl)
                ? "https://webgate.ec.europa.eu/fsd/fsf/public/files/csvFullSanctionsList_1_1/content?token=dG9rZW4tMjAxNw"
                : Input.SanctionsUrl.Trim(),
            TerrorismListOn = Input.TerrorismListOn,
            TerrorismListUrl = string.IsNullOrWhiteSpace(Input.TerrorismListUrl)
                ? "https://www.rijksoverheid.nl/site/binaries/site-content/collections/documents/2015/08/27/nationale-terrorismelijst/ned-terrorismelijst.ods"
                : Input.TerrorismListUrl.Trim(),
            TerrorismPageUrl = string.IsNullOrWhiteSpace(Input.TerrorismPageUrl)
                ? "https://www.rijksoverheid.nl/nationaleterrorismelijst"
                : Input.TerrorismPageUrl.Trim(),
            InviteCustomerWhenDue = Input.InviteCustomerWhenDue,
            // Settings this page does not show are written back unchanged.
            IdentityProvider = current.IdentityProvider,
            AllowSimulated = current.AllowSimulated,
            Oidc = current.Oidc,
            CmIdin = current.CmIdin,
        };

        // The name-identifier claim must hold a Guid; Guid.Parse throws if it is missing or
        // malformed.
        var user = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // SaveAsync returns the names of the settings that differ. An empty list means nothing
        // changed, so no audit entry is written.
        var changed = await store.SaveAsync(updated, userId: user);
        if (changed.Count > 0)
        {
            audit.Add("wwft.settings_changed", details: new { changed });
            await db.SaveChangesAsync();
        }
        // Set before the recalculation so its count can be appended, e.g. 3 gives "Saved. 3 review
        // date(s) recalculated…".
        Message = L["Saved."];

        // When the review intervals or the regulation changed, the review moment of every company
        // that is already registered is worked out again.
        if (changed.Any(c => c.StartsWith("Review interval", StringComparison.Ordinal) || c == "Regulation"))
        {
            // Returns how many review dates moved. Zero adds nothing to the message.
            var recalculated = await planning.RecalculateAsync(User.Identity?.Name);
            if (recalculated > 0) Message += " " + L["{0} review date(s) recalculated with the new intervals.", recalculated];
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Put the official European Commission country list, bundled with the portal, in the setting.
    /// That list takes its effect from 29 January 2026.
    /// </summary>
    public async Task<IActionResult> OnPostBundledCountriesAsync()
    {
        var current = await store.GetAsync();
        // current is changed only to build the comma-joined value; the one key is then written on
        // its own.
        current.HighRiskCountries = HighRiskThirdCountries.Codes.ToList();
        // The audit entry is written only when SetAsync returns true. The message is shown either
        // way.
        if (await store.SetAsync(
                "Wwft:HighRiskCountries",
                string.Join(",", current.HighRiskCountries),
                userId: Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!)))
        {
            audit.Add("wwft.settings_changed",
                details: new
                {
                    changed = new[] { "High-risk countries" },
                    source = "Delegated Regulation (EU) 2016/1675 as amended by (EU) 2026/46 and (EU) 2026/83, in force from 29 January 2026",
                });
            await db.SaveChangesAsync();
        }
        Message = L["The high-risk countries are now the bundled EU list."];
        return RedirectToPage();
    }

    /// <summary>
    /// Store the national terrorism list address that was found in place of the configured one,
    /// and clear the finding.
    /// </summary>
    public async Task<IActionResult> OnPostUseFoundAddressAsync()
    {
        var current = await store.GetAsync();
        var found = current.TerrorismFoundUrl;
        // With no address found there is nothing to adopt, so the handler redirects without a
        // message.
        if (found is null) return RedirectToPage();

        var user = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // The found address replaces the configured one, and both finding fields are cleared so
        // the suggestion is not offered again. This audit entry is written without checking
        // whether anything changed.
        await store.SetAsync("Wwft:TerrorismListUrl", found, userId: user);
        await store.SetAsync("Wwft:TerrorismListFoundUrl", null, userId: user);
        await store.SetAsync("Wwft:TerrorismListFoundReason", null, userId: user);
        audit.Add("wwft.settings_changed",
            details: new { changed = new[] { "National terrorism list address" }, from = current.TerrorismListUrl, to = found });
        await db.SaveChangesAsync();
        Message = L["The new address is stored."];
        return RedirectToPage();
    }

    /// <summary>
    /// Put the national terrorism list in the portal from a file: an .ods file of at most five
    /// megabytes. After a successful import the customers are screened again.
    /// </summary>
    public async Task<IActionResult> OnPostUploadTerrorismListAsync(IFormFile? file)
    {
        // A missing file and a zero-byte file are turned away alike.
        if (file is null || file.Length == 0)
        {
            Error = L["Choose the .ods file of the national terrorism list."];
            return RedirectToPage();
        }
        var extension = Path.GetExtension(file.FileName);
        // The limit is 5 × 1024 × 1024 = 5,242,880 bytes. The extension test ignores case, so
        // "list.ODS" passes; only the file name is checked.
        if (file.Length > 5 * 1024 * 1024
            || !extension.Equals(".ods", StringComparison.OrdinalIgnoreCase))
        {
            Error = L["Upload the national terrorism list as an .ods file of at most 5 MB."];
            return RedirectToPage();
        }

        // The upload is copied into memory and the stream is closed. Position is reset to 0 so the
        // importer reads from the first byte. The copy stops if the request is aborted.
        var copy = new MemoryStream();
        await using (var upload = file.OpenReadStream()) await upload.CopyToAsync(copy, HttpContext.RequestAborted);
        copy.Position = 0;
        // Strips any directory part from the client-supplied name before it is passed on and
        // shown.
        var name = Path.GetFileName(file.FileName);
        var problem = await sanctions.ImportTerrorismListAsync(copy, name, HttpContext.RequestAborted);
        // A non-null string describes why the import failed, and it is put into the message.
        if (problem is not null)
        {
            Error = L["The file could not be read; the previous copy stays in use: {0}", problem];
            return RedirectToPage();
        }
        // Screening runs only after a successful import, and the number of new possible matches
        // goes into the message.
        var newMatches = await sanctions.ScreenAsync(ct: HttpContext.RequestAborted);
        Message = L["The national terrorism list was read from {0}. New possible matches: {1}.", name, newMatches];
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostUpdateListAsync()
    {
        // False means the update as a whole failed. Screening runs only when it is true.
        var updated = await sanctions.UpdateListAsync(HttpContext.RequestAborted);
        if (updated)
        {
            var newMatches = await sanctions.ScreenAsync(ct: HttpContext.RequestAborted);
            Message = L["The sanctions list was updated. New possible matches: {0}.", newMatches];
        }
        var current = await store.GetAsync();
        // Lists that kept an error are named by their localized names. When updated is true,
        // Message and Error can both be set, e.g. a successful update in which one list still
        // failed.
        var failed = current.ActiveLists.Where(l => l.Error is not null)
            .Select(l => L[l.Name].Value).ToList();
        if (!updated)
            Error = L["The sanctions list could not be downloaded. See the error below."];
        else if (failed.Count > 0)
            Error = L["Not downloaded: {0}. The previous copy stays in use; see the error below.", string.Join(", ", failed)];
        return RedirectToPage();
    }

    /// <summary>
    /// The defaults apply only before binding or to fields missing from the post. The month fields
    /// allow 1–60 and the weeks field 1–26; out-of-range values fail ModelState.
    /// </summary>
    public class SettingsInput
    {
        [Display(Name = "Regulation")]
        public string RegimeMode { get; set; } = "auto";

        [Display(Name = "Low risk: review every (months)")]
        [Range(1, 60)]
        public int LowRiskMonths { get; set; } = 60;

        [Display(Name = "Standard risk: review every (months)")]
        [Range(1, 60)]
        public int StandardRiskMonths { get; set; } = 36;

        [Display(Name = "High risk: review every (months)")]
        [Range(1, 60)]
        public int HighRiskMonths { get; set; } = 12;

        [Display(Name = "Weeks before the review date")]
        [Range(1, 26)]
        public int ClientCheckWeeks { get; set; } = 8;

        [Display(Name = "High-risk countries (ISO codes, comma separated)")]
        [StringLength(2000)]
        public string? HighRiskCountries { get; set; }

        [Display(Name = "Sanctions list address")]
        [StringLength(1000)]
        [RegularExpression("^https://.+", ErrorMessage = "Enter an address that starts with https://.")]
        public string? SanctionsUrl { get; set; }

        [Display(Name = "Use the national terrorism list")]
        public bool TerrorismListOn { get; set; } = true;

        [Display(Name = "National terrorism list address")]
        [StringLength(1000)]
        [RegularExpression("^https://.+", ErrorMessage = "Enter an address that starts with https://.")]
        public string? TerrorismListUrl { get; set; }

        [Display(Name = "National terrorism list page")]
        [StringLength(1000)]
        [RegularExpression("^https://.+", ErrorMessage = "Enter an address that starts with https://.")]
        public string? TerrorismPageUrl { get; set; }

        [Display(Name = "Ask the client to check and confirm their details before the review")]
        public bool InviteCustomerWhenDue { get; set; } = true;
    }
}

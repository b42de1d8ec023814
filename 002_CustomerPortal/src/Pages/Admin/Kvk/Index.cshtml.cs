/*
 * Lets users who meet the "Owner" policy choose the KVK environment and API key, check that KVK
 * accepts the saved key, and see recent usage with cost estimates. GET reads the saved settings,
 * the dataservice price and six months of usage, then seeds the form with the saved environment.
 * Each POST handler writes through the settings store, records an audit entry only when the store
 * reports changed fields, and redirects with a TempData message. Invalid input instead re-renders
 * the page, reloading the display data first.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Kvk;

[Authorize(Policy = "Owner")]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly KvkSettingsStore _store;
    private readonly KvkApi _api;
    private readonly AuditLog _audit;
    private readonly IStringLocalizer<SharedResource> _L;
    private readonly KvkDataserviceSettingsStore _dataservice;

    public const string SettingsChangedEvent = "settings.kvk_changed";

    public IndexModel(AppDbContext db, KvkSettingsStore store, KvkApi api, AuditLog audit, IStringLocalizer<SharedResource> L, KvkDataserviceSettingsStore dataservice)
    {
        _db = db;
        _store = store;
        _api = api;
        _audit = audit;
        _L = L;
        _dataservice = dataservice;
        Input = new SettingsInput();
        Current = new KvkSettings();
        DataservicePrice = "";
        Usage = [];
    }

    [BindProperty]
    public SettingsInput Input { get; set; }

    public KvkSettings Current { get; private set; }
    public string DataservicePrice { get; private set; }
    public List<UsageMonth> Usage { get; private set; }

    [TempData]
    public string? Message { get; set; }
    [TempData]
    public string? Error { get; set; }

    public async Task OnGetAsync()
    {
        await LoadAsync();
        // Only the environment is prefilled, so the key field starts empty.
        Input = new SettingsInput { Environment = Current.Environment };
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Rejects values that bind to the enum type but name none of its members.
        if (!Enum.IsDefined(Input.Environment))
            ModelState.AddModelError("Input.Environment", _L["Choose the test or the production environment."]);

        // Keys are copied from HTML emails, which quote-protect them; a stray space
        // turns a good key into "not recognised". Catch that here instead.
        if (!string.IsNullOrWhiteSpace(Input.ApiKey)
            && Input.ApiKey.Trim().Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            // The check runs on the trimmed key, so " abcd " passes while "ab cd" or a tab inside
            // the key is rejected.
            ModelState.AddModelError("Input.ApiKey", _L["An API key has no spaces. Copy it again from the KVK Developer Portal."]);
        }

        // Current, DataservicePrice and Usage are not bound from the form, so without LoadAsync
        // the re-rendered page would show their empty defaults.
        if (!ModelState.IsValid) { await LoadAsync(); return Page(); }

        // The store returns the names of the settings it changed; ClearKey is passed on as posted.
        var changed = await _store.SaveAsync(Input.Environment, Input.ApiKey, Input.ClearKey, UserId());
        await SavedAsync(changed);
        Message = _L["Saved."];
        // Redirecting means a browser refresh does not post again, and Message reaches the next
        // GET through TempData.
        return RedirectToPage();
    }

    /// <summary>
    /// The one button KVK does not require you to do anything for: it publishes its own sleutel
    /// for testing. Whether KVK still recognises it at any given moment is a separate
    /// question — the Test button answers that.
    /// </summary>
    public async Task<IActionResult> OnPostUseTestKeyAsync()
    {
        var changed = await _store.SaveAsync(
            KvkEnvironment.Test, "KVK_PUBLIC_TEST_KEY", clearKey: false, UserId());
        await SavedAsync(changed);
        // The KvK number goes in as the {0} argument, so it sits outside the translatable text.
        Message = _L["KVK's public test key is saved with the test environment. Test the connection, then try \"Fetch from KVK\" on a company with KvK number {0}.", "69599084"];
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTestAsync()
    {
        // Tests the saved settings, not the form, so unsaved edits are never tried.
        var settings = await _store.GetAsync(HttpContext.RequestAborted);
        var (problem, detail) = await _api.TestConnectionAsync(settings, HttpContext.RequestAborted);

        if (problem == KvkProblem.None)
        {
            Message = settings.Environment == KvkEnvironment.Production
                ? _L["KVK accepted the API key (production environment)."]
                : _L["KVK accepted the API key (test environment)."];
        }
        else
        {
            // A detail, when present, is appended in parentheses after the localized message, e.g.
            // "message (detail)".
            Error = _L[KvkApi.Message(problem)] + (detail == null ? "" : $" ({detail})");
        }
        return RedirectToPage();
    }

    private async Task SavedAsync(List<string> changed)
    {
        // With an empty list nothing is written: no audit entry and no SaveChanges call, which is
        // also what persists the audit entry.
        if (changed.Count > 0)
        {
            _audit.Add(SettingsChangedEvent, details: new { changed });
            await _db.SaveChangesAsync();
        }
    }

    private async Task LoadAsync()
    {
        Current = await _store.GetAsync(HttpContext.RequestAborted);

        var dataserviceSettings = await _dataservice.GetAsync(HttpContext.RequestAborted);
        // Two decimals in the localizer's culture, so 0.5 shows as "€ 0.50" or "€ 0,50".
        DataservicePrice = "€ " + dataserviceSettings.PricePerRequest.ToString("0.00", LocalizerCulture.FormatCulture(_L));

        var rows = await _api.UsageAsync(months: 6, HttpContext.RequestAborted);
        Usage = rows.GroupBy(r => r.Month).Select(g =>
        {
            // Sums only rows of this month that match both environment and API name.
            int Count(string env, string api) => g.Where(r => r.Environment == env && r.Api == api).Sum(r => r.Count);

            var zoeken = Count("production", "zoeken");
            var basisprofiel = Count("production", "basisprofiel");
            var vestigingen = Count("production", "vestigingen");
            var vestigingsprofiel = Count("production", "vestigingsprofiel");
            // The test total covers every API, not just the four production ones.
            var test = g.Where(r => r.Environment == "test").Sum(r => r.Count);

            // Only production counts feed the estimate; Locations adds the two location APIs, e.g.
            // 3 + 2 gives 5.
            return new UsageMonth(g.Key, zoeken, basisprofiel, test,
                KvkPricing.Estimate(zoeken, basisprofiel, vestigingen, vestigingsprofiel),
                Locations: vestigingen + vestigingsprofiel);
        }).OrderByDescending(m => m.Month).ToList();

        // Show the current month even if it has recorded nothing yet.
        var thisMonth = KvkApi.MonthKey(DateTimeOffset.UtcNow);
        // The empty row goes to the front of the list, with zero counts and the estimate for zero
        // queries.
        if (Usage.All(u => u.Month != thisMonth))
            Usage.Insert(0, new UsageMonth(thisMonth, 0, 0, 0, KvkPricing.Estimate(0, 0, 0, 0)));
    }

    /// <summary>
    /// A missing or non-GUID name-identifier claim makes this throw; the ! only silences the null
    /// warning.
    /// </summary>
    private Guid UserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public class SettingsInput
    {
        [Display(Name = "Environment")]
        public KvkEnvironment Environment { get; set; }

        /// <summary>
        /// The length limit is checked during model binding, before the whitespace check in
        /// OnPostAsync.
        /// </summary>
        [Display(Name = "API key"), StringLength(200)]
        public string? ApiKey { get; set; }

        [Display(Name = "Remove the saved API key")]
        public bool ClearKey { get; set; }
    }

    /// <summary>
    /// One month of usage: the charged production queries, the test queries, the location
    /// queries as a count, and the estimated cost.
    /// </summary>
    public sealed record UsageMonth(string Month, int Zoeken, int Basisprofiel, int Test, decimal EstimatedCost, int Locations = 0);
}

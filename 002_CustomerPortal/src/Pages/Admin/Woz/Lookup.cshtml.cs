using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Woz;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Woz;

/// <summary>
/// A WOZ lookup for one customer (staff only).
///
/// It can be opened from the customer page (with cid in the address: the form prefills
/// with the client's last address, and a selected WOZ value can be saved to their tax
/// overview from here) or on its own from the WOZ menu (without cid: any address can be typed,
/// and nothing can be saved).
/// </summary>
[CompanyScope(new[] { "CustomerId" })]
[Authorize(Policy = "Staff")]
public class LookupModel(AppDbContext db, WozClient woz, WozSettingsStore settings,
    AuditLog audit, DocumentRequestService requests, TimeProvider clock,
    WozAddresses addresses, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty(SupportsGet = true, Name = "cid")] public Guid? CustomerId { get; set; }
    [BindProperty(SupportsGet = true)] public string? Postcode { get; set; }
    [BindProperty(SupportsGet = true, Name = "nr")] public string? HouseNumber { get; set; }
    [BindProperty(SupportsGet = true, Name = "add")] public string? Addition { get; set; }
    /// <summary>The tax year a value is wanted for.</summary>
    [BindProperty(SupportsGet = true, Name = "ty")] public int? TaxYear { get; set; }

    public string? CustomerName { get; private set; }
    public bool Configured { get; private set; }
    public WozResult? Result { get; private set; }

    /// <summary>Where this customer has been before. Nothing is fetched for them until one is chosen.</summary>
    public List<WozAddressOption> Addresses { get; private set; } = [];

    /// <summary>The values already known for this customer.</summary>
    public List<WozKnownValue> KnownValues { get; private set; } = [];

    /// <summary>The year the known values point to, as given by the address service.</summary>
    public int? KnownYear { get; private set; }

    /// <summary>Which address the open lookup is for.</summary>
    public string? CurrentKey =>
        WozAddresses.NormalizePostcode(Postcode) is not { } p
            ? null
            : WozAddresses.ParseHouseNumber(HouseNumber, Addition) is var (n, l) && n is not null
                ? WozAddresses.Key(p, n, l) : null;

    /// <summary>What you searched, as text. Shown together with a result so it is clear what it was about.</summary>
    public string? SearchText
    {
        get
        {
            var p = WozAddresses.NormalizePostcode(Postcode);
            var (n, l) = WozAddresses.ParseHouseNumber(HouseNumber, Addition);
            // For example, postcode 1234AB, house number 10 and letter A give "1234AB 10-A",
            // assuming NormalizePostcode returns that form; without a postcode or a number there
            // is no text.
            return p is null || n is null ? null : $"{p} {n}" + (l is null ? "" : "-" + l);
        }
    }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!await LoadAsync()) return NotFound();
        // Only a visit with no address in the query string is prefilled; a typed or linked address
        // is left as it came.
        if (string.IsNullOrWhiteSpace(Postcode) && string.IsNullOrWhiteSpace(HouseNumber))
        {
            // A selected address is filled in, not searched: opening this page should not
            // spend a credit. The first of the customer's addresses is the default.
            if (Addresses.FirstOrDefault() is { } latest)
                (Postcode, HouseNumber, Addition) = (latest.Postcode, latest.HouseNumber, latest.Addition);
        }
        return Page();
    }

    /// <summary>A search is deliberate: it spends a credit, so it is logged - here, not in the cache.</summary>
    public async Task<IActionResult> OnPostAsync()
    {
        if (!await LoadAsync()) return NotFound();
        var query = WozQuery.FromAddress(Postcode, HouseNumber, Addition);
        if (query is null)
        {
            // An address that does not parse is shown as a problem result without calling the
            // service, so it spends nothing and is not logged.
            Result = new WozResult([], WozProblem.InvalidAddress);
            return Page();
        }

        Result = await woz.SearchAsync(query, User.Identity?.Name ?? "?", HttpContext.RequestAborted);
        // Only a search that actually reached out. A served-from-cache one spent nothing.
        if (!Result.FromCache && Result.Problem is not (WozProblem.NotConfigured or WozProblem.TooManyLookups))
        {
            audit.Add("woz.lookup", customerId: CustomerId,
                detail: new
                {
                    query.Postcode,
                    query.Huisnummer,
                    query.Huisletter,
                    query.Huisnummertoevoeging,
                    result = Result.Problem.ToString(),
                    addresses = Result.Objects.Select(o => o.Identificatie).ToList()
                });
            // The audit entry is only staged by Add; this save is what writes it.
            await db.SaveChangesAsync();
        }
        return Page();
    }

    /// <summary>
    /// Saves a WOZ value picked from the results to a year of the customer's tax overview,
    /// with the address and the WOZ object in the label and the valuation date in the note.
    /// </summary>
    public async Task<IActionResult> OnPostAdoptAsync(int year, long amount, string? valuationDate,
        string? objectId, string? address)
    {
        // Saving needs a customer; without cid, or when the viewer may not manage this customer,
        // it is a 404, the same as an unknown id.
        if (CustomerId is not { } cid || !await LoadAsync()) return NotFound();
        // Posted values are checked against plain bounds; a year outside 2000 to 2100, or an
        // amount of zero, below zero or over one billion, is refused as not found.
        if (year is < 2000 or > 2100 || amount is <= 0 or > 1_000_000_000L) return NotFound();

        // Address and object id come from the form, so they are cut to fit the label; 200 and the
        // note's 500 are the lengths this page keeps them to.
        var label = Cut(L["WOZ value {0} (WOZ-API.NL, WOZ object {1})", address ?? "", objectId ?? "-"].Value, 200);
        var entry = new TaxOverviewEntry
        {
            Id = Guid.NewGuid(),
            CustomerId = cid,
            Year = year,
            Kind = TaxEntryKind.Manual,
            Section = "home-woz",
            Label = label,
            Amount = amount,
            Note = Cut(L["Valuation date {0}", valuationDate ?? "-"].Value, 500),
            CreatedAt = clock.GetUtcNow(),
            CreatedByName = User.Identity?.Name
        };
        db.TaxOverviewEntries.Add(entry);
        audit.Add("tax_overview.item_added", customerId: cid, entityType: "TaxOverviewEntry",
            entityId: entry.Id.ToString(),
            detail: new { year, entry.Section, entry.Label, entry.Amount, source = "woz-api", valuationDate });
        // The entry and its audit record are saved in one SaveChangesAsync call.
        await db.SaveChangesAsync();

        TempData["Message"] = L["Item added."].Value;
        // Goes back to the customer page, to the year that was just added to, opened at the tax
        // tab.
        return RedirectToPage("/Admin/Customers/Details", null, new { id = cid, ty = year }, "tab-tax");
    }

    private static string Cut(string v, int max) => v.Length > max ? v[..max] : v;

    /// <summary>
    /// Loads what drives the whole page. True when there is something to show.
    /// </summary>
    private async Task<bool> LoadAsync()
    {
        var cfg = await settings.GetAsync(HttpContext.RequestAborted);
        Configured = cfg.IsConfigured;

        // Without cid there is no customer to check, so the page always shows, for searching only.
        if (CustomerId is not { } cid) return true;

        var customer = await db.Customers.AsNoTracking()
            .Where(c => c.Id == cid)
            .Select(c => new { c.DisplayName, c.AccountManagerId })
            .SingleOrDefaultAsync();
        // An unknown customer and one the viewer may not manage give the same answer, so the page
        // does not show whether the customer exists.
        if (customer is null || !(await requests.ViewerAsync(User)).MayManage(customer.AccountManagerId)) return false;

        CustomerName = customer.DisplayName;

        Addresses = await addresses.ForCustomerAsync(cid, HttpContext.RequestAborted);

        (int? year, List<WozKnownValue> values) = await addresses.KnownValuesAsync(cid, TaxYear, HttpContext.RequestAborted);
        KnownYear = year;
        // The known values are asked for with TaxYear, which may be null; the year to show is the
        // one the address service returns.
        KnownValues = values;
        return true;
    }

    /// <summary>The tax year of a WOZ value as text, or null when it has none.</summary>
    public static string? YearText(WozWaarde w) => w.TaxYear is { } y ? y.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
}

using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Customers;

using KvkDataservice = CustomerPortal.Services.Kvk.Dataservice.KvkDataservice;

// The whole dataservice extract of one company, or a saved fetch of it: fetched
// through the certificate chosen under Integrations > KVK Dataservice.
[CompanyScope]
public class KvkDataModel(
    AppDbContext db,
    KvkDataservice dataservice,
    PersonAccounts accounts,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    // The fetch (company extract) to show in full; the latest one when absent.
    [BindProperty(SupportsGet = true)]
    public Guid? Fetch { get; set; }

    public Customer Customer { get; private set; } = null!;

    /// <summary>
    /// LoadAsync replaces this with the profile's number, or null when the company has no profile
    /// or no number.
    /// </summary>
    public string? KvkNumber { get; private set; } = "";

    public KvkDataserviceSettings Settings { get; private set; } = new();

    // The extract shown: nothing until one has been fetched.
    public KvkDataserviceFetch? Shown { get; private set; }

    public KvkInschrijving? Data { get; private set; }

    // Elk verschil met de ophaling ervoor.
    public List<KvkChange> Changes { get; private set; } = [];

    public DateTimeOffset? PreviousAt { get; private set; }

    public List<KvkDataserviceFetch> History { get; private set; } = [];

    /// <summary>
    /// TempData keeps the error across the redirect back to this page, and it is shown once.
    /// </summary>
    [TempData]
    public string? Error { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        var denied = await LoadAsync();
        if (denied is not null) return denied;

        History = await dataservice.HistoryAsync(Id, HttpContext.RequestAborted);
        // The CustomerId filter keeps a fetch id from another company from being shown under this
        // one.
        var shown = Fetch is { } fetchId
            ? await db.KvkDataserviceFetches.AsNoTracking().SingleOrDefaultAsync(
                f => f.Id == fetchId && f.CustomerId == Id)
            : await dataservice.LatestAsync(Id, HttpContext.RequestAborted);
        // 404 is returned only for an explicit fetch that is not found. When no fetch id is given
        // and nothing was ever fetched, the page renders with Shown null.
        if (Fetch is not null && shown is null) return NotFound();

        Shown = shown;
        if (shown is not null)
        {
            Data = KvkDataservice.Read(shown);
            // Changes are computed only when both this extract and the one before it can be read.
            // Otherwise the list stays empty and PreviousAt stays null.
            if (Data is not null && await dataservice.PreviousAsync(shown, HttpContext.RequestAborted) is { } previous
                && KvkDataservice.Read(previous) is { } before)
            {
                PreviousAt = previous.FetchedAt;
                Changes = KvkDataservice.Changes(before, Data, Today());
            }
        }
        return Page();
    }

    // Een vers opgehaalde extract in plaats van de laatste.
    public async Task<IActionResult> OnPostFetchAsync(string? back)
    {
        var denied = await LoadAsync();
        if (denied is not null) return denied;

        if (!Settings.IsConfigured)
        {
            Error = L["No certificate is set for this environment. An owner chooses one under Integrations > KVK Dataservice."];
            return RedirectToPage(new { Id });
        }
        // Only a missing number is stopped here. The number is not checked for format before the
        // fetch.
        if (KvkNumber is null)
        {
            Error = L["The company has no KvK number yet. Fill it in on the company's details first."];
            return RedirectToPage(new { Id });
        }

        var me = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // The actor name prefers the stored display name and falls back to the login name.
        var actor = await db.Users.AsNoTracking().Where(u => u.Id == me).Select(u => u.DisplayName).SingleOrDefaultAsync() ?? User.Identity?.Name;
        var result = await dataservice.FetchInschrijvingAsync(KvkNumber, Id, "company", me, actor, HttpContext.RequestAborted);
        if (!result.Ok)
        {
            // Error is non-null whenever Ok is false, and it is turned into a single sentence for
            // the user.
            Error = ProblemText(L, result.Error!);
            return RedirectToPage(new { Id });
        }

        // Meteen de opgehaalde extract tonen. `back` alleen toestaan wanneer het onze
        // eigen pagina is, geen open doorverwijzing.
        return RedirectToPage("KvkExtract", new { Id, fetchId = result.Fetch!.Id, back = back is not null && Url.IsLocalUrl(back) ? back : null });
    }

    // Een mislukte ophaling, als zin: de vaste uitleg bij de code, met daarachter de
    // tekst die KVK gaf.
    public static string ProblemText(IStringLocalizer L, KvkDataserviceError e) =>
        (string)L["KVK gave no details ({0}): {1}", e.Code, e.HttpStatus is { } status ? L[e.Explanation, status] : L[e.Explanation]]
        + (e.KvkText is null ? "" : " " + (string)L["KVK says: {0}", e.KvkText]);

    /// <summary>
    /// Today is the UTC calendar date, so it can differ from the local date near midnight.
    /// </summary>
    private DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    private async Task<IActionResult?> LoadAsync()
    {
        // Profile is included because the KvK number is read from it.
        var customer = await db.Customers.AsNoTracking().Include(c => c.Profile).SingleOrDefaultAsync(c => c.Id == Id);
        if (customer is null) return NotFound();
        if (!await accounts.MayManageAsync(User, Id)) return Forbid();

        Customer = customer;
        KvkNumber = customer.Profile?.KvkNumber;
        Settings = await dataservice.SettingsAsync(HttpContext.RequestAborted);
        return null;
    }
}

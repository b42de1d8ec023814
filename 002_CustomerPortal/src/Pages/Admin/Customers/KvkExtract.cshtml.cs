using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Customers;

using KvkDataservice = CustomerPortal.Services.Kvk.Dataservice.KvkDataservice;

/// <summary>The extract imports behind one page: a KvK Handelsregister extract (an upload, a bulk-intake
/// item or a saved upload) and the KvK Handelsregister data feed fetch behind the record. Every path puts
/// the same preview in front of the admin before anything is saved, so a misread extract can never
/// overwrite existing data unseen: the extract is read once and the choices post back its payload rather
/// than the file.</summary>
[RequestSizeLimit(16 * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 16 * 1024 * 1024)]
[CompanyScope]
public class KvkExtractModel(AppDbContext db, KvkExtractImport import, PersonAccounts accounts,
    IStringLocalizer<SharedResource> L, BulkIntakeService bulk, DocumentRequestService requests,
    KvkDataservice dataservice, TimeProvider clock) : PageModel
{
    /// <summary>The company the extract belongs to.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    /// <summary>A previously uploaded extract to read again.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? UploadId { get; set; }

    /// <summary>A bulk-intake item carrying the extract. It is read like an uploaded extract, and the
    /// preview still comes before anything is saved.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? BulkItemId { get; set; }

    /// <summary>A successful KvK Handelsregister data feed fetch for the company, read again here.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? FetchId { get; set; }

    public KvkDataserviceFetch? Fetch { get; private set; }

    /// <summary>The changes against the KvK feed's previous fetch. Feed fetch only.</summary>
    public List<KvkChange> Changes { get; private set; } = [];

    /// <summary>The page to return to — the company's management details.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Back { get; set; }

    public Customer Customer { get; private set; } = default!;
    public ExtractPreview? Preview { get; private set; }
    public string? Error { get; private set; }
    public string? Notice { get; private set; }

    /// <summary>
    /// Back comes from the query or form, so only a local URL is followed; anything else falls back
    /// to the company's details page, which keeps the redirect after apply on this site.
    /// </summary>
    public string BackUrl => Back is { } back && Url.IsLocalUrl(back)
        ? back
        : Url.Page("Details", new { id = Id })!;

    public async Task<IActionResult> OnGetAsync()
    {
        // No company id means there is no company to read an extract for, so the request goes to
        // the new-company wizard instead.
        if (Id == Guid.Empty)
        {
            return RedirectToPage("/Admin/NewCompany/Index");
        }
        if (await LoadAsync() is { } denied)
        {
            return denied;
        }
        // The sources are checked in a fixed order, feed fetch first, then bulk item, then saved
        // upload; when several ids are given only the first one found is read, and with none the
        // page shows without a preview.
        if (FetchId is { } fetchId)
        {
            // The fetch must belong to this company and have succeeded, so an id from another
            // company or a failed fetch gives NotFound rather than a preview.
            var row = await db.KvkDataserviceFetches.AsNoTracking()
                .SingleOrDefaultAsync(f => f.Id == fetchId && f.CustomerId == Id && f.Success);
            if ((row is null ? null : KvkDataservice.Read(row)) is not { } data)
            {
                return NotFound();
            }

            // Changes and the extract are both dated to the same UTC day, so the preview and the
            // change list agree even when the request crosses midnight.
            var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
            Fetch = row!;
            var previous = await dataservice.PreviousAsync(row!, HttpContext.RequestAborted);
            // The first fetch for a company has no previous one, and then the change list stays
            // empty.
            if (previous is not null && KvkDataservice.Read(previous) is { } before)
            {
                Changes = KvkDataservice.Changes(before, data, today);
            }
            Preview = await import.PreviewForAsync(Id, KvkInschrijvingExtract.ToExtract(data, today),
                HttpContext.RequestAborted);
        }
        else if (BulkItemId is { } bulkItemId)
        {
            var user = Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
            var viewer = await requests.ViewerAsync(User);
            // The item is read through the viewer's own access, and its intake must belong to this
            // company; otherwise an item id from another company would show here.
            if (await bulk.ReadItemAsync(viewer, user, bulkItemId, HttpContext.RequestAborted)
                    is not (var item, var file)
                || await db.BulkIntakes.AsNoTracking().Where(b => b.Id == item.BulkIntakeId)
                       .Select(b => b.CustomerId).SingleOrDefaultAsync() != Id)
            {
                return NotFound();
            }
            // A bulk item is never stored in SharePoint again here, hence false.
            var read = await import.ReadAsync(Id, BulkIntakeService.FormFile(item.FileName, file), false,
                HttpContext.RequestAborted);
            Error = read.Error;
            Notice = read.Notice;
            Preview = read.Preview;
        }
        else if (UploadId is { } uploadId)
        {
            var read = await import.ReadUploadAsync(Id, uploadId, HttpContext.RequestAborted);
            Error = read.Error;
            Notice = read.Notice;
            Preview = read.Preview;
        }
        return Page();
    }

    /// <summary>Read the uploaded extract and show the preview, saving nothing — so a misread cannot
    /// overwrite existing data unseen. <paramref name="saveToSharePoint"/> is passed on to the import so
    /// the file is also stored in SharePoint.</summary>
    public async Task<IActionResult> OnPostReadAsync(IFormFile? file, bool saveToSharePoint)
    {
        if (await LoadAsync() is { } denied)
        {
            return denied;
        }
        var read = await import.ReadAsync(Id, file, saveToSharePoint, HttpContext.RequestAborted);
        Error = read.Error;
        Notice = read.Notice;
        Preview = read.Preview;
        return Page();
    }

    /// <summary>Apply the extract, with the admin's choices, and finish on the company's management
    /// details.</summary>
    public async Task<IActionResult> OnPostApplyAsync(string payload, List<int>? pick,
        Dictionary<int, string>? person, List<int>? parent, bool confirmed, List<string>? group,
        List<string>? field, List<int>? parentDirector, bool holdingClient = true)
    {
        if (await LoadAsync() is { } denied)
        {
            return denied;
        }
        // Missing form lists bind as null and become empty, so an apply with nothing ticked still
        // reaches the import as an empty choice.
        var choices = new ExtractChoices(pick ?? [], person ?? new Dictionary<int, string>(), parent ?? [], confirmed, group ?? [],
            field ?? [], parentDirector ?? [], holdingClient);
        var applied = await import.ApplyAsync(Id, payload, choices, await ActorAsync(), HttpContext.RequestAborted);
        // Only a successful apply leaves the page; on an error the same payload is previewed again
        // so the admin keeps the choices in view.
        if (applied.Error is null)
        {
            TempData["Message"] = applied.Message;
            return Redirect(BackUrl);
        }
        Error = applied.Error;
        Preview = await import.PreviewAsync(Id, payload, HttpContext.RequestAborted);
        return Page();
    }

    /// <summary>Show the preview of the posted payload again. Keeps nothing.</summary>
    public async Task<IActionResult> OnPostPayloadAsync(string payload)
    {
        if (await LoadAsync() is { } denied)
        {
            return denied;
        }
        Preview = await import.PreviewAsync(Id, payload, HttpContext.RequestAborted);
        if (Preview is null)
        {
            Error = L["The extract could not be read again (it is kept for 4 hours). Upload it once more."];
        }
        return Page();
    }

    private async Task<IActionResult?> LoadAsync()
    {
        // The company is checked before permission, so an unknown id gives NotFound and a known
        // one the admin may not manage gives Forbid.
        if (await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id) is not { } customer)
        {
            return NotFound();
        }
        if (!await accounts.MayManageAsync(User, Id))
        {
            return Forbid();
        }
        Customer = customer;
        return null;
    }

    /// <summary>The signed-in person, as the actor of the apply.</summary>
    private async Task<ProfileActor> ActorAsync()
    {
        // A missing or unparsable user id becomes an empty Guid rather than failing the apply; the
        // name then falls back to the identity name, then to an empty string.
        var id = UserId() ?? Guid.Empty;
        var name = await db.Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.DisplayName)
            .SingleOrDefaultAsync() ?? User.Identity?.Name ?? "";
        return new ProfileActor(id, name, false);
    }

    private Guid? UserId() =>
        Guid.TryParse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var id)
            ? id : null;
}

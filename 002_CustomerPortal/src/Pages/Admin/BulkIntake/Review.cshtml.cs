/*
 * Serves the admin review page for one bulk intake of scanned files, and the handlers that act on
 * its items. A GET loads the intake and one filtered page of its items through LoadAsync, together
 * with the select lists the view needs. It may instead redirect to the wizard or documents page
 * when the intake is already past review. The move, assign, set-company, approve and retry posts
 * run through ActAsync, which checks the intake is visible, stores a message or error in TempData,
 * and redirects back with the filter and all=true. Each step shares the one scoped AppDbContext
 * and awaits it in turn.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>
/// The bound Id, Bucket, Type, p and All values carry the view's filter across requests, and every
/// redirect back to this page passes them on so the list returns as it was.
/// </summary>
public class ReviewModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly DocumentRequestService _requests;
    private readonly BulkIntakeService _bulk;
    private readonly KvkExtractImport _kvk;
    private readonly BulkIntakeWizard _wizard;
    private readonly IStringLocalizer<SharedResource> _L;

    /// Items are reviewed a page at a time - never the whole scan.
    public const int PageSize = 50;

    public ReviewModel(AppDbContext db, DocumentRequestService requests, BulkIntakeService bulk,
        KvkExtractImport kvk, BulkIntakeWizard wizard, IStringLocalizer<SharedResource> L)
    {
        _db = db; _requests = requests; _bulk = bulk; _kvk = kvk; _wizard = wizard; _L = L;
        // Every list starts empty so the view never meets a null. LoadAsync leaves Persons empty
        // when the intake has no company, and Managers empty when the worker does not see all
        // companies.
        Counts = new BulkIntakeService.Counts(0, 0, 0, 0);
        Items = new();
        KvkExtracts = new();
        Partners = new();
        Types = new();
        Companies = new();
        Persons = new();
        Managers = new();
        ItemCompanies = new();
        ItemPersons = new();
    }

    /// <summary>
    /// Guid.Parse throws when the claim is missing or not a GUID, so each handler that reads this
    /// needs a signed-in user whose identifier is one.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// The statuses in which an intake is worked through the wizard instead of this review.
    /// </summary>
    public static bool OpensInWizard(BulkIntakeStatus status)
        => status is BulkIntakeStatus.ReadyForReview or BulkIntakeStatus.Approving or BulkIntakeStatus.Done;

    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    [BindProperty(SupportsGet = true)]
    public BulkBucket? Bucket { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Type { get; set; }

    /// <summary>
    /// Read from the query key "p", not "PageNumber". LoadAsync clamps it to at least 1.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "p")]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Avoid skipping to the files: show the review even for an intake already being worked on.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool All { get; set; }

    /// <summary>
    /// Set only by LoadAsync, and only read after LoadAsync has returned true.
    /// </summary>
    public CustomerPortal.Data.BulkIntake Intake { get; private set; } = null!;
    public BulkIntakeService.Counts Counts { get; private set; }
    public List<BulkIntakeItem> Items { get; private set; }

    /// How many items match the current filter, across all the pages.
    public int Filtered { get; private set; }

    /// The Kamer van Koophandel extracts in the intake, at most ten.
    public List<BulkIntakeItem> KvkExtracts { get; private set; }

    /// Items with a partner hint filled in.
    public List<BulkIntakeItem> Partners { get; private set; }
    public List<string> Types { get; private set; }
    public string? CompanyName { get; private set; }

    public List<SelectListItem> Companies { get; private set; }
    public List<SelectListItem> Persons { get; private set; }
    public List<SelectListItem> Managers { get; private set; }
    public Dictionary<Guid, string> ItemCompanies { get; private set; }
    public Dictionary<Guid, string> ItemPersons { get; private set; }

    /// True when the worker sees every company, which the account manager choice needs.
    public bool SeesAll { get; private set; }
    public Guid? ExistingId { get; private set; }
    public string? Error { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!await LoadAsync()) return NotFound();

        // The redirect happens only for a bare URL. For example, a ReadyForReview intake opened
        // without a bucket, type or all=true goes to Wizard, or to Documents when the mode
        // resolves to AddDocuments. Adding ?bucket=… or all=true keeps the review.
        if (OpensInWizard(Intake.Status) && !All && Bucket is null && string.IsNullOrEmpty(Type))
            return await BulkIntakeModes.ResolveAsync(_db, Intake) == BulkIntakeMode.AddDocuments
                ? RedirectToPage("Documents", new { id = Id })
                : RedirectToPage("Wizard", new { id = Id });

        return Page();
    }

    public async Task<IActionResult> OnGetFileAsync(Guid itemId)
    {
        var viewer = await _requests.ViewerAsync(User);
        var file = await _bulk.ReadItemAsync(viewer, UserId, itemId);
        // The item must belong to the intake in the route. An item id from another intake gives
        // 404, even when the reader may see it.
        if (file is null || file.Value.Item1.BulkIntakeId != Id) return NotFound();

        // The extension is lower-cased before matching. For example, "Scan.PDF" gives ".pdf" and
        // is served inline as application/pdf, while "scan.tiff" matches nothing.
        var ext = Path.GetExtension(file.Value.Item1.FileName).ToLowerInvariant();
        var content = ext switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => null
        };

        // The browser is shown a scan as it arrived, so it must not second-guess the
        // content type it is served.
        Response.Headers.XContentTypeOptions = "nosniff";
        // An unmapped type is sent as octet-stream with its file name, which makes the browser
        // download it instead of rendering it.
        return content is null
            ? File(file.Value.Item2, "application/octet-stream", file.Value.Item1.FileName)
            : File(file.Value.Item2, content);
    }

    public Task<IActionResult> OnPostMoveAsync(List<Guid> ids, BulkBucket to)
        => ActAsync(async (viewer, ct) =>
        {
            // ids is null when no checkbox was posted, and an empty list is passed on instead. The
            // message uses the count the service reports, not the number of ids sent.
            var count = await _bulk.MoveAsync(viewer, UserId, Id, ids ?? new(), to, ct);
            return _L["{0} file(s) moved to {1}.", count, BulkClassifier.BucketName(to, _L)].Value;
        });

    /// <summary>
    /// Moves every file of one bucket under the current type filter into another bucket,
    /// without naming each one.
    /// </summary>
    public Task<IActionResult> OnPostMoveAllAsync(BulkBucket from, BulkBucket to)
        => ActAsync(async (viewer, ct) =>
        {
            var query = _db.BulkIntakeItems.Where(i => i.BulkIntakeId == Id && i.Bucket == from);
            // Type "other" selects items with no document type, matching the same convention
            // LoadAsync uses for the filter.
            if (!string.IsNullOrEmpty(Type))
                query = Type == "other" ? query.Where(i => i.DocumentType == null)
                                        : query.Where(i => i.DocumentType == Type);

            // The ids are collected first and handed to the same MoveAsync as a hand-picked move,
            // so both paths go through one service call.
            var ids = await query.Select(i => i.Id).ToListAsync(ct);
            var count = await _bulk.MoveAsync(viewer, UserId, Id, ids, to, ct);
            return _L["{0} file(s) moved to {1}.", count, BulkClassifier.BucketName(to, _L)].Value;
        });

    public Task<IActionResult> OnPostAssignAsync(List<Guid> ids, Guid? assignCompany, Guid? assignPerson)
        => ActAsync(async (viewer, ct) =>
        {
            await _bulk.AssignAsync(viewer, UserId, Id, ids ?? new(), assignCompany, assignPerson, ct);
            return _L["Saved."].Value;
        });

    public Task<IActionResult> OnPostSetCompanyAsync(Guid companyId)
        => ActAsync(async (viewer, ct) =>
        {
            await _bulk.SetCompanyAsync(viewer, UserId, Id, companyId, ct);
            return _L["Saved."].Value;
        });

    /// <summary>
    /// Creates a new company from the cover sheet's own fields and moves the intake to it.
    /// </summary>
    public async Task<IActionResult> OnPostCreateCompanyAsync(Guid itemId, Guid? accountManagerId)
    {
        var viewer = await _requests.ViewerAsync(User);
        // The intake's visibility is checked before the item is read, so a hidden intake gives
        // 404.
        var full = await _bulk.FindAsync(viewer, UserId, Id);
        if (full is null) return NotFound();

        var read = await _bulk.ReadItemAsync(viewer, UserId, itemId);
        if (read is null) return NotFound();

        try
        {
            var (item, bytes) = read.Value;
            // Step 1 of the wizard, with the company's fields read from the extract.
            var (failure, extract, _) = await _kvk.ReadNewAsync(BulkIntakeService.FormFile(item.FileName, bytes), HttpContext.RequestAborted);
            // A null extract turns the reader's failure text into a BulkIntakeException, which the
            // catch below shows as the page error.
            if (extract is null) throw new BulkIntakeException(failure ?? "");
            // The first trade name wins, then the registered company name, and then an empty
            // string.
            var name = extract.Company.TradeNames.FirstOrDefault() ?? extract.CompanyName ?? "";
            // The company's own visiting address is used, or failing that the main branch's.
            // Either may be absent, which leaves every address field null.
            var address = extract.Company.VisitingAddress ?? extract.MainBranch?.VisitingAddress;
            // A worker who sees all companies may pick the manager; without a pick, the intake's
            // current one is used. Any other worker gets their own account manager and the posted
            // value is ignored. Guid.Empty is passed when nothing applies.
            var manager = (viewer.SeesAll ? accountManagerId ?? full.AccountManagerId : viewer.AccountManagerId) ?? Guid.Empty;
            // Every proposed location after the first is handed over as an extra address.
            await _wizard.CreateCompanyAsync(viewer, UserId, User.Identity?.Name ?? "", Id, new BulkCompanyInput(name, extract.KvkNumber ?? "",
                KvkExtractDetails.FormOf(extract) ?? LegalForm.Unknown, address?.Street, address?.HouseNumber, address?.Postcode, address?.City,
                (await _wizard.ProposalAsync(Id, HttpContext.RequestAborted)).Locations.Skip(1).Select(l => l.Address).ToList()),
                manager, HttpContext.RequestAborted);
            // Runs only after the company was created, so a failure above leaves the pinned step
            // as it was.
            await _bulk.PinWizardStepAsync(Id, 1, HttpContext.RequestAborted);

            TempData["Message"] = _L["Created company: {0}.", name].Value;
        }
        catch (BulkIntakeException ex) { TempData["Error"] = ex.Message; }

        // all=true keeps OnGetAsync from sending the worker on to the wizard right after this
        // post.
        return RedirectToPage(new { Id, bucket = Bucket, type = Type, all = true });
    }

    /// <summary>Marks the classification as checked and reviewed, which opens the next step.</summary>
    public Task<IActionResult> OnPostApproveAsync()
        => ActAsync(async (viewer, ct) =>
        {
            await _bulk.ApproveAsync(viewer, UserId, User.Identity?.Name, Id, ct);
            return _L["Approved. The important files are filed in the background; the rest is deleted after that."].Value;
        });

    /// <summary>Files the important files again - for when a filing failed.</summary>
    public Task<IActionResult> OnPostRetryAsync()
        => ActAsync(async (viewer, ct) =>
        {
            await _bulk.RetryFilingAsync(viewer, UserId, Id, ct);
            return _L["The files are tried again."].Value;
        });

    public async Task<IActionResult> OnPostCancelAsync()
    {
        var viewer = await _requests.ViewerAsync(User);
        // Cancel reports problems as UploadException, not BulkIntakeException. A 404 status
        // becomes NotFound and any other status is shown on this page.
        try { await _bulk.CancelAsync(viewer, UserId, Id, HttpContext.RequestAborted); }
        catch (UploadException ex) when (ex.Status == 404) { return NotFound(); }
        catch (UploadException ex)
        {
            TempData["Error"] = ex.Message;
            return RedirectToPage(new { Id, all = true });
        }

        TempData["Message"] = _L["The intake is cancelled and its files are deleted."].Value;
        // On success there is no intake left to review, so the redirect goes to the list.
        return RedirectToPage("Index");
    }

    private async Task<IActionResult> ActAsync(Func<DocumentRequestViewer, CancellationToken, Task<string>> action)
    {
        var viewer = await _requests.ViewerAsync(User);
        // Every action first checks the intake is visible to this viewer; if not, the action never
        // runs.
        if (await _bulk.FindAsync(viewer, UserId, Id) is null) return NotFound();

        try { TempData["Message"] = await action(viewer, HttpContext.RequestAborted); }
        catch (BulkIntakeException ex) { TempData["Error"] = ex.Message; }
        // The current bucket and type are kept, and all=true keeps the review open whatever the
        // intake's status.
        return RedirectToPage(new { Id, bucket = Bucket, type = Type, all = true });
    }

    private async Task<bool> LoadAsync()
    {
        var viewer = await _requests.ViewerAsync(User);
        SeesAll = viewer.SeesAll;

        var intake = await _bulk.FindAsync(viewer, UserId, Id);
        // False makes OnGetAsync answer 404.
        if (intake is null) return false;
        Intake = intake;

        Counts = await _bulk.CountsAsync(Id);
        // Items marked AlreadyInPortal are left out of everything below: the type list, the page,
        // the extracts and the partner hints.
        var query = _db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == Id && i.Status != BulkItemStatus.AlreadyInPortal);

        // Built from the whole intake, not the filtered view, so the type menu still lists every
        // type while one is selected.
        Types = await query.Where(i => i.DocumentType != null).Select(i => i.DocumentType!)
            .Distinct().OrderBy(t => t).ToListAsync();

        var awaited = query;
        // Bucket and type filters combine. For example, a bucket plus "other" shows only that
        // bucket's untyped items.
        if (Bucket is { } b) awaited = awaited.Where(i => i.Bucket == b);
        if (!string.IsNullOrEmpty(Type))
            awaited = Type == "other" ? awaited.Where(i => i.DocumentType == null)
                                      : awaited.Where(i => i.DocumentType == Type);
        // Counted before paging, so the view can work out the number of pages.
        Filtered = await awaited.CountAsync();

        // Everything in sequence: a shared DbContext.
        PageNumber = Math.Max(1, PageNumber);
        // Bucket, type and then sequence give a fixed order, so consecutive pages do not overlap
        // or skip items.
        Items = await awaited.OrderBy(i => i.Bucket).ThenBy(i => i.DocumentType).ThenBy(i => i.Sequence)
            .Skip((PageNumber - 1) * PageSize).Take(PageSize).ToListAsync();

        // Only extracts with a stored hash are offered.
        KvkExtracts = await query.Where(i => i.DocumentType == "kvk-extract" && i.Sha256 != "")
            .OrderBy(i => i.Sequence).Take(10)
            .ToListAsync();

        // Partner hints are capped at one page's worth, taken in scan order.
        Partners = await query.Where(i => i.PartnerHint != null)
            .OrderBy(i => i.Sequence).Take(PageSize)
            .ToListAsync();

        if (intake.CustomerId is { } cid)
        {
            CompanyName = await _db.Customers.AsNoTracking().Where(c => c.Id == cid)
                .Select(c => c.DisplayName).SingleOrDefaultAsync();
            // Persons are drawn from roles at the intake's company. Distinct on id and name lists
            // someone with several roles once.
            Persons = DisplayOrder.Alphabetical(await _db.PersonCompanyRoles.AsNoTracking()
                .Where(r => r.CustomerId == cid)
                .Join(_db.Persons, r => r.PersonId, p => p.Id,
                    (r, p) => new { p.Id, p.DisplayName })
                .Distinct().OrderBy(p => p.DisplayName)
                .Select(p => new SelectListItem(p.DisplayName, p.Id.ToString()))
                .ToListAsync());
        }

        // Only companies this viewer may see are offered for selection.
        Companies = DisplayOrder.Alphabetical(await _requests.VisibleCustomers(viewer).AsNoTracking()
            .OrderBy(c => c.DisplayName)
            .Select(c => new SelectListItem(c.DisplayName, c.Id.ToString()))
            .ToListAsync());

        // The company the classifier suggested may not be one this worker can see, in
        // which case no select offers it - name it here, once, for every row.
        var companyIds = Items.Where(i => i.CustomerId != null).Select(i => i.CustomerId!.Value).Distinct().ToList();
        // This lookup has no visibility filter and covers only the current page's items, so it
        // holds at most PageSize names.
        ItemCompanies = await _db.Customers.AsNoTracking()
            .Where(c => companyIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.DisplayName);

        // The persons the rows point at, named once for every row, as with companies.
        var personIds = Items.Where(i => i.PersonId != null).Select(i => i.PersonId!.Value).Distinct().ToList();
        ItemPersons = await _db.Persons.AsNoTracking()
            .Where(p => personIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DisplayName);

        // The intake's current manager comes preselected. If that manager is inactive, no entry is
        // selected.
        if (SeesAll)
            Managers = DisplayOrder.Alphabetical(await _db.AccountManagers.AsNoTracking()
                .Where(m => m.IsActive).OrderBy(m => m.DisplayName)
                .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString(),
                    m.Id == intake.AccountManagerId))
                .ToListAsync());

        return true;
    }
}

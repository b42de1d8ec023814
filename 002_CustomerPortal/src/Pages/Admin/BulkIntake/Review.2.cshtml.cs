using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>A bulk intake in review: what goes where, whose company does it concern.</summary>
[Authorize(Policy = AuthPolicies.ManageWorkflows)]
public class ReviewModel(
    CustomerPortalDbContext db,
    BulkWork bulkWork,
    IOptions<BulkIntakeOptions> options,
    ICurrentUser me)
    : PageModel
{
    public CustomerPortal.Data.BulkIntake Intake { get; private set; } = null!;
    public List<BulkIntakeItem> Items { get; private set; } = [];
    public string? CompanyName { get; private set; }
    public BulkCounts Counts { get; private set; } = new();

    /// <summary>How many files the list shows.</summary>
    public int Filtered => Items.Count;

    /// <summary>The bucket shown; none when the files of all buckets are shown.</summary>
    public BulkBucket? Bucket { get; private set; }

    /// <summary>The kind of document the list is filtered on.</summary>
    public string? Type { get; private set; }

    /// <summary>The names of the companies the files have been put on, by company.</summary>
    public IReadOnlyDictionary<Guid, string> ItemCompanies { get; private set; } = new Dictionary<Guid, string>();

    /// <summary>The names of the persons the files are about, by person.</summary>
    public IReadOnlyDictionary<Guid, string> ItemPersons { get; private set; } = new Dictionary<Guid, string>();

    /// <summary>The companies a colleague can put this intake or its files on.</summary>
    public IReadOnlyList<SelectListItem> Companies { get; private set; } = [];

    /// <summary>The persons that belong to the chosen company, for placing a file on one of them.</summary>
    public IReadOnlyList<SelectListItem> Persons { get; private set; } = [];

    /// <summary>The advisors a new company can be given.</summary>
    public IReadOnlyList<SelectListItem> Managers { get; private set; } = [];

    /// <summary>Whether the colleague may choose the advisor of a new company.</summary>
    public bool SeesAll { get; private set; }

    /// <summary>The types of documents in the intake's files — the filter.</summary>
    public List<string> Types { get; private set; } = [];

    /// <summary>The intake's Trade register extracts — a company can be added from them.</summary>
    public List<BulkIntakeItem> KvkFiles { get; private set; } = [];

    /// <summary>A company that is already known under the number of one of the extracts.</summary>
    public Guid? ExistingCompanyId { get; private set; }

    public ReviewView View { get; private set; } = null!;

    public async Task OnGetAsync()
    {
        await Show();
    }

    // --- approving, cancelling, trying failed files again ---

    public async Task<IActionResult> OnPostApproveAsync()
    {
        await bulkWork.ApproveAsync(IntakeId);
        return RedirectToPage("Index");
    }

    public async Task<IActionResult> OnPostCancelAsync()
    {
        await bulkWork.DeleteIntakeAsync(IntakeId);
        return RedirectToPage("Index");
    }

    public async Task<IActionResult> OnPostRetryAsync()
    {
        await bulkWork.RetryFailedAsync(IntakeId);
        return RedirectToPage("Review", new { id = IntakeId });
    }

    // --- moving, filtering ---

    public async Task<IActionResult> OnPostMoveAsync([FromForm] List<Guid> ids, [FromForm] BulkBucket to)
    {
        if (ids.Count > 0)
        {
            var intake = await bulkWork.GetAsync(IntakeId);
            // MoveAsync takes the bucket the files come from, so the chosen files are moved one
            // bucket group at a time. Ids that are not files of this intake are dropped here, and
            // a repeated id still selects its file once.
            foreach (var group in intake.Items.Where(i => ids.Contains(i.Id)).GroupBy(i => i.Bucket))
            {
                await bulkWork.MoveAsync(IntakeId, group.Key, to, group.Select(i => i.Id).ToList());
            }
        }
        // The redirect keeps the type, company and person filters. The bucket and "all" choices
        // are not carried.
        return RedirectToPage("Review", new { id = IntakeId, type = TypeFilter(), company = CompanyFilter(), person = PersonFilter() });
    }

    public async Task<IActionResult> OnPostMoveAllAsync([FromForm] BulkBucket from, [FromForm] BulkBucket to)
    {
        await bulkWork.MoveAsync(IntakeId, from, to);
        return RedirectToPage("Review", new { id = IntakeId, type = TypeFilter(), company = CompanyFilter(), person = PersonFilter() });
    }

    /// <summary>Puts the files the recogniser named on the companies the office already knows — what it is not sure about does not move.</summary>
    public async Task<IActionResult> OnPostUseRecognitionAsync()
    {
        await bulkWork.UseRecognitionAsync(IntakeId);
        return RedirectToPage("Review", new { id = IntakeId, type = TypeFilter(), company = CompanyFilter(), person = PersonFilter() });
    }

    /// <summary>The finance colleague adds the company of this intake's files as a company record.</summary>
    public async Task<IActionResult> OnPostCreateCompanyAsync()
    {
        // Anyone but the finance colleague goes back to the page with nothing changed.
        if (!me.IsFinance)
        {
            return RedirectToPage();
        }
        var intake = await bulkWork.GetAsync(IntakeId);
        // Without a company or with an empty name, nothing is added.
        if (intake.Company is not { Name: { Length: > 0 } name })
        {
            return RedirectToPage();
        }
        // The company may already be there.
        var existing = await db.Companies.FirstOrDefaultAsync(c => c.IdNumber == name || c.Name == name);
        var companyId = existing?.Id
            ?? (await db.Companies.AddAsync(new Company
            {
                Id = Guid.Empty,
                Name = name,
                IdType = CompanyIdType.Other,
                IdNumber = name,
            })).Entity.Id;
        await bulkWork.PutCompanyAsync(companyId);
        return RedirectToPage("Review", new { id = IntakeId, type = TypeFilter(), company = CompanyFilter(), person = PersonFilter() });
    }

    /// <summary>The finance colleague puts the intake's company on a company that already exists.</summary>
    public async Task<IActionResult> OnPostSetCompanyAsync([FromForm] Guid companyId)
    {
        // An empty id or a colleague outside finance changes nothing and still redirects.
        if (me.IsFinance && companyId != Guid.Empty)
        {
            await bulkWork.PutCompanyAsync(companyId);
        }
        return RedirectToPage("Review", new { id = IntakeId, type = TypeFilter(), company = CompanyFilter(), person = PersonFilter() });
    }

    /// <summary>Places the chosen files on a person (or lets them belong to no person).</summary>
    public async Task<IActionResult> OnPostAssignAsync([FromForm] List<Guid> ids, [FromForm] Guid? assignPerson)
    {
        foreach (var itemId in ids)
        {
            // A null person takes each file off its person. An empty selection changes nothing.
            await bulkWork.AssignPersonAsync(itemId, assignPerson);
        }
        return RedirectToPage("Review", new { id = IntakeId, type = TypeFilter(), company = CompanyFilter(), person = PersonFilter() });
    }

    // --- rendering ---
    private async Task Show()
    {
        Intake = await bulkWork.GetAsync(IntakeId);
        // Types comes first because TypeFilter only accepts a name in it.
        Types = Intake.Items.Select(BulkClassifier.TypeName).Distinct().OrderBy(t => t).ToList();
        Type = TypeFilter();
        Bucket = BucketFilter();
        // Shown reads Type and Bucket, so both must be set before this line.
        Items = Shown();
        CompanyName = Intake.Company?.Name;
        // The counts cover every file of the intake, whatever the filters show.
        Counts = new BulkCounts
        {
            Important = Intake.Items.Count(i => i.Bucket == BulkBucket.Important),
            Doubt = Intake.Items.Count(i => i.Bucket == BulkBucket.Doubt),
            NotNeeded = Intake.Items.Count(i => i.Bucket == BulkBucket.NotNeeded),
        };
        ItemCompanies = await LinkedCompanies();
        ItemPersons = await LinkedPersons();
        KvkFiles = Intake.Items.Where(BulkClassifier.IsTradeRegisterExtract).ToList();
        ExistingCompanyId = await ExistingCompany();
        Companies = await BulkClassifier.ChooseCompaniesAsync(db);
        // Persons can only be listed for a company the intake already has, and only for finance.
        Persons = Intake.CompanyId is not null && me.IsFinance
            ? await BulkClassifier.ChoosePersonsAsync(db, Intake.CompanyId.Value)
            : [];
        SeesAll = me.IsFinance;
        View = new ReviewView(this, RouteData, options.Value);
    }

    private List<BulkIntakeItem> Shown()
    {
        var type = Type;
        var company = CompanyFilter();
        var person = PersonFilter();
        // A bucket in the query wins. Without one, "all=true" shows every file, and otherwise the
        // NotNeeded files are hidden.
        IEnumerable<BulkIntakeItem> items = Bucket is { } bucket
            ? Intake.Items.Where(i => i.Bucket == bucket)
            : Request.Query["all"].ToString() is "true"
                ? Intake.Items
                : Intake.Items.Where(i => i.Bucket != BulkBucket.NotNeeded);
        if (type is not null)
        {
            items = items.Where(i => BulkClassifier.TypeName(i) == type);
        }
        if (company is not null)
        {
            // The company filter keeps a file when either it has no CompanyName flag and its
            // company equals the intake's company name, or it has the flag and the names differ.
            // Without an intake company it keeps nothing.
            items = items.Where(i => Intake.Company is not null && !i.Flags.HasFlag(BulkIntakeItemFlags.CompanyName) == (Intake.Company.Name == i.Company));
        }
        if (person is not null)
        {
            items = items.Where(i => i.PersonId == person);
        }
        return items.ToList();
    }

    /// <summary>The names of the companies the files have been put on.</summary>
    private async Task<IReadOnlyDictionary<Guid, string>> LinkedCompanies()
    {
        var wanted = Intake.Items.Where(i => i.CustomerId is not null).Select(i => i.CustomerId!.Value).Distinct().ToList();
        // With no linked ids the query is skipped.
        return wanted.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Companies.Where(c => wanted.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name);
    }

    /// <summary>The names of the persons the files are about.</summary>
    private async Task<IReadOnlyDictionary<Guid, string>> LinkedPersons()
    {
        var wanted = Intake.Items.Where(i => i.PersonId is not null).Select(i => i.PersonId!.Value).Distinct().ToList();
        return wanted.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Persons.Where(p => wanted.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name);
    }

    private async Task<Guid?> ExistingCompany()
    {
        // With several extracts, only the first known company found is returned.
        var numbers = KvkFiles.Where(x => x.KvkNumber is not null).Select(x => x.KvkNumber!).ToList();
        return numbers.Count == 0
            ? null
            : await db.Companies.Where(c => numbers.Contains(c.IdNumber)).Select(c => (Guid?)c.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// A missing or unreadable id gives Guid.Empty.
    /// </summary>
    private Guid IntakeId
        => Guid.TryParse(RouteData.Values["id"]?.ToString(), out var id) ? id : Guid.Empty;

    /// <summary>
    /// Enum.TryParse also accepts a number, including one no bucket is defined for.
    /// </summary>
    private BulkBucket? BucketFilter()
        => Enum.TryParse<BulkBucket>(Request.Query["bucket"].ToString(), out var bucket) ? bucket : null;

    private string? TypeFilter()
    {
        var value = Request.Query["type"].ToString();
        // Only type names found among the intake's files count, so Types must be filled before
        // this is read. An unknown or empty value means no type filter.
        return value is { Length: > 0 } && Types.Contains(value) ? value : null;
    }

    /// <summary>
    /// Only the exact text "true" turns the company filter on.
    /// </summary>
    private string? CompanyFilter()
        => Request.Query["company"].ToString() is "true" ? "true" : null;

    /// <summary>
    /// A person value that is not a Guid means no person filter.
    /// </summary>
    private Guid? PersonFilter()
        => Guid.TryParse(Request.Query["person"].ToString(), out var id) ? id : null;
}

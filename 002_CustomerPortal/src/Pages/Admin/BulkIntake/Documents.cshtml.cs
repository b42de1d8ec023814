using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>A bring in that adds documents as they are: the kept documents list where
/// they sit, the reader sets the owner and the client name row by row, and only the
/// ticked rows are linked. A batch can also be handed to the wizard instead.</summary>
public class DocumentsModel(AppDbContext db, DocumentRequestService requests, BulkIntakeService bulk,
    BulkAddDocuments documents, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>The bring in the reader arrived with in the address.</summary>
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }

    public Data.BulkIntake? Intake { get; private set; }
    public BulkLinkView? View { get; private set; }
    public string? CompanyName { get; private set; }

    /// <summary>The counts the heading carries, so the reader sees at once how many were
    /// kept where they lie, how many could not be filed, how many were left out and how
    /// many the portal already had.</summary>
    public int Filed { get; private set; }
    public int FileFailed { get; private set; }
    public int AlreadyThere { get; private set; }
    public int NotKept { get; private set; }

    /// <summary>
    /// Throws if the name-identifier claim is missing or is not a Guid; Holdings uses TryParse and
    /// answers Forbid instead.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public async Task<IActionResult> OnGetAsync()
    {
        var viewer = await requests.ViewerAsync(User);

        // One intake, reached or not at all.
        Intake = await bulk.FindAsync(viewer, UserId, Id);
        // An intake this viewer cannot reach answers the same as one that does not exist.
        if (Intake == null) return NotFound();

        // An intake in another mode belongs to the wizard. One that adds documents stays here in
        // every state (the wizard sends it here): the rows to link when read, the filing counts
        // after the link.
        if (await BulkIntakeModes.ResolveAsync(db, Intake) != BulkIntakeMode.AddDocuments)
            return RedirectToPage("Wizard", new { id = Id });

        // CompanyName stays null when the intake has no customer.
        if (Intake.CustomerId is { } cid)
            CompanyName = await db.Customers.AsNoTracking().Where(c => c.Id == cid).Select(c => c.DisplayName)
                .SingleOrDefaultAsync();

        // Once the upload is over the add-documents view reads the batch in one pass;
        // otherwise the heading counts are read from the live rows.
        if (Intake.Status == BulkIntakeStatus.ReadyForReview)
            View = await documents.ViewAsync(Intake, HttpContext.RequestAborted);
        else
        {
            // One grouped query returns a count per status; statuses not named below are never
            // shown in the heading.
            var counts = await db.BulkIntakeItems.AsNoTracking()
                .Where(i => i.BulkIntakeId == Id)
                .GroupBy(i => i.Status)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToListAsync();
            // A status with no rows sums an empty sequence, so its count is 0 rather than missing.
            Filed = counts.Where(c => c.Status == BulkItemStatus.Filed).Sum(c => c.Count);
            FileFailed = counts.Where(c => c.Status == BulkItemStatus.FileFailed).Sum(c => c.Count);
            NotKept = counts.Where(c => c.Status == BulkItemStatus.Deleted).Sum(c => c.Count);
            AlreadyThere = counts.Where(c => c.Status == BulkItemStatus.AlreadyInPortal).Sum(c => c.Count);
        }
        return Page();
    }

    /// <summary>Link the reviewed rows and only the accepted ones.</summary>
    public async Task<IActionResult> OnPostLinkAsync(List<Guid>? keep)
    {
        var viewer = await requests.ViewerAsync(User);
        // Access is checked again on every post, because the Id arrives with the request and is
        // not trusted from the earlier GET.
        if (await bulk.FindAsync(viewer, UserId, Id) == null) return NotFound();

        var year = new Dictionary<Guid, string>();
        // Keys are the raw text after name-, compared exactly, so differing case gives separate
        // entries.
        var name = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in Request.Form.Keys)
        {
            if (key.StartsWith("owner-", StringComparison.Ordinal)
                && Guid.TryParse(key["owner-".Length..], out var fileId))
                year[fileId] = Request.Form[key].ToString();
            else if (key.StartsWith("name-", StringComparison.Ordinal))
                name[key["name-".Length..]] = Request.Form[key].ToString();
        }

        try
        {
            // With no box ticked, keep binds to null and is sent as an empty list, so no row is
            // linked.
            TempData["Message"] = await documents.LinkAsync(viewer, UserId, User.Identity?.Name, Id,
                new BulkLinkInput(keep ?? new List<Guid>(), year, name), HttpContext.RequestAborted);
        }
        catch (BulkIntakeException ex)
        {
            // The message travels in TempData so it survives the redirect back to this same
            // intake.
            TempData["Error"] = ex.Message;
        }
        return RedirectToPage(new { id = Id });
    }

    /// <summary>Hand the batch to the wizard intake. The reader reaches it from the page
    /// they are looking at, so the bring in they are taken to is the one they are on.</summary>
    public async Task<IActionResult> OnPostUseWizardAsync()
    {
        var viewer = await requests.ViewerAsync(User);
        if (await bulk.FindAsync(viewer, UserId, Id) == null) return NotFound();

        try
        {
            await documents.UseWizardAsync(viewer, UserId, Id, HttpContext.RequestAborted);
            // The wizard is opened only after the hand-over succeeds; on failure the reader stays
            // here with the error.
            return RedirectToPage("Wizard", new { id = Id });
        }
        catch (BulkIntakeException ex)
        {
            TempData["Error"] = ex.Message;
            return RedirectToPage(new { id = Id });
        }
    }

    /// <summary>The name of the document's type, followed by its year where there is one.</summary>
    public string Kind(BulkLinkFile f)
    {
        // A document with no type shows the localised "Not recognised"; with a year it reads e.g.
        // "<type> 2023".
        var type = f.Type == null ? L["Not recognised"].Value : Services.Recognition.RecognitionView.TypeName(f.Type, L);
        return f.Year == null ? type : $"{type} {f.Year}";
    }
}

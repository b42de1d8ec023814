using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.DocumentRequests;

/// <summary>
/// Deletes document requests, optionally together with their uploaded files.
/// Only owners and admins may do this.
/// </summary>
public class DeleteModel(
    AppDbContext db,
    DocumentRequestService requests,
    DocumentRequestRemoval removal,
    IStringLocalizer<SharedResource> L)
    : PageModel
{
    public List<RequestRemovalPreview> Requests { get; private set; } = [];

    /// <summary>Where to return to, i.e. the dashboard filter in use.</summary>
    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Whether the viewer may delete at all. The page uses it to show or
    /// hide the buttons; the handlers check again, so that a bookmark is
    /// not enough to get past it.
    /// </summary>
    public bool MayDelete => User.IsInRole("Owner") || User.IsInRole("Admin");

    /// <summary>
    /// Shows what would be deleted. Nothing is removed here.
    /// </summary>
    public async Task<IActionResult> OnGetAsync([FromQuery] List<Guid> ids)
    {
        if (!MayDelete) return Forbid();

        Requests = await removal.PreviewAsync(await VisibleAsync(ids));

        // An empty list covers ids that were never ticked as well as ones the viewer may not
        // manage; both get the same message.
        if (Requests.Count == 0)
        {
            TempData["Error"] = L["Select the requests to delete."].Value;
            return Back();
        }

        return Page();
    }

    /// <summary>
    /// Deletes the chosen requests that the viewer may manage.
    /// </summary>
    /// <param name="deleteFiles">
    /// Whether the uploaded files go along. A file that cannot be deleted
    /// is kept and reported.
    /// </param>
    public async Task<IActionResult> OnPostAsync(
        [FromForm] List<Guid> ids, bool deleteFiles, CancellationToken ct)
    {
        if (!MayDelete) return Forbid();

        var wanted = await VisibleAsync(ids);
        if (wanted.Count == 0)
        {
            TempData["Error"] = L["Select the requests to delete."].Value;
            return Back();
        }

        // A NameIdentifier that is missing or not a Guid gives null rather than failing; the user
        // name is still passed along.
        var userId = Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            ? id : (Guid?)null;

        var result = await removal.DeleteAsync(wanted, deleteFiles, userId, User.Identity?.Name, ct);

        TempData["Message"] = deleteFiles
            ? L["Deleted {0} request(s) with {1} item(s) and {2} file(s).", result.Requests, result.Items, result.FilesDeleted].Value
            : L["Deleted {0} request(s) with {1} item(s). The uploaded files are kept.", result.Requests, result.Items].Value;

        // Set next to the success message, so a partial failure shows both the count and the kept
        // files.
        if (result.FileErrors.Count > 0)
        {
            TempData["Error"] = L["These files could not be deleted and are kept: {0}",
                string.Join("; ", result.FileErrors)].Value;
        }

        return Back();
    }

    /// <summary>
    /// Works out which batches the ticked ids mean, whether they name a batch
    /// or a request in it, and hands back only the ones the viewer may manage.
    /// Any other id is dropped, so that nothing can be addressed by guessing.
    /// </summary>
    private async Task<List<Guid>> VisibleAsync(List<Guid> ids)
    {
        // Duplicates are dropped and at most 500 ids are used, so one post cannot send an
        // unbounded list into the two queries; ticks past the 500th are ignored without a message.
        var wanted = ids.Distinct().Take(500).ToList();
        var viewer = await requests.ViewerAsync(User);

        // An id that names a single request stands for its whole batch, so ticking one request
        // deletes the batch it belongs to.
        var fromItems = await requests.Visible(viewer)
            .Where(r => wanted.Contains(r.Id)).Select(r => r.BatchId).Distinct().ToListAsync();

        // Left as a query, not run here, so the customer check becomes part of the batch query
        // below.
        var customers = requests.VisibleCustomers(viewer).Select(c => c.Id);
        var whole = await db.DocumentRequestBatches
            .Where(b => wanted.Contains(b.Id) && customers.Contains(b.CustomerId))
            .Select(b => b.Id).ToListAsync();

        // A batch named both ways appears only once.
        return fromItems.Union(whole).ToList();
    }

    /// <summary>Back to where the delete was started, or to the dashboard.</summary>
    private IActionResult Back() =>
        Url.IsLocalUrl(ReturnUrl) ? LocalRedirect(ReturnUrl!) : RedirectToPage("/Admin/DocumentRequests/Index");
}

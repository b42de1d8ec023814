/*
 * Reverses a bulk intake for the current viewer. The GET handler looks up the intake that viewer
 * can see and builds a preview of what undoing it would do. The POST handler checks the lookup
 * again, runs the undo, and stores either the result message or the error in TempData. It then
 * redirects back to the GET handler.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>
/// Reverse a bulk intake: put every file back the way it was.
/// </summary>
public class UndoModel : PageModel
{
    private readonly DocumentRequestService requests;
    private readonly BulkIntakeService bulk;
    private readonly BulkIntakeUndo undoService;

    public UndoModel(DocumentRequestService requests, BulkIntakeService bulk, BulkIntakeUndo undo)
    {
        this.requests = requests;
        this.bulk = bulk;
        undoService = undo;
    }

    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    /// <summary>Pull files out of their new subfolders instead of deleting them.</summary>
    [BindProperty(SupportsGet = true)]
    public bool Unlink { get; set; }

    public CustomerPortal.Data.BulkIntake Intake { get; private set; } = null!;
    /// <summary>
    /// Empty default so the page can still render when no preview is computed.
    /// </summary>
    public BulkUndoPreview Preview { get; private set; } = new(Array.Empty<BulkUndoLine>(),
        Array.Empty<BulkUndoLine>(), Array.Empty<BulkUndoLine>(), false, 0);

    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public async Task<IActionResult> OnGetAsync()
    {
        var viewer = await requests.ViewerAsync(User);
        var intake = await bulk.FindAsync(viewer, UserId, Id);
        if (intake is null) return NotFound();
        Intake = intake;
        // Only finished or cancelled intakes get a preview; any other status keeps the empty
        // default.
        if (intake.Status is BulkIntakeStatus.Done or BulkIntakeStatus.Cancelled)
            Preview = await undoService.PreviewAsync(intake, Unlink, HttpContext.RequestAborted);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var viewer = await requests.ViewerAsync(User);
        // The lookup is repeated on post, so an intake this viewer cannot see returns 404 before
        // any undo runs.
        if (await bulk.FindAsync(viewer, UserId, Id) is null) return NotFound();
        try
        {
            TempData["Message"] = await undoService.UndoAsync(
                viewer, UserId, User.Identity?.Name, Id, Unlink, HttpContext.RequestAborted);
        }
        catch (BulkIntakeException ex)
        {
            // Only BulkIntakeException is turned into a page error; other exceptions propagate.
            TempData["Error"] = ex.Message;
        }
        // Passing the id sends the browser back to the GET handler, which reloads the intake and
        // its preview.
        return RedirectToPage(new { id = Id });
    }
}

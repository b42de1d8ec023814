using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.DocumentRequests;

public class IndexModel(
    AppDbContext db,
    DocumentRequestService requests,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
    : PageModel
{
    /// <summary>
    /// Kept for existing bookmarks: the dashboard now lives on the Documents
    /// page, under "tab-requests", with its filter preserved.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Show { get; set; }

    [BindProperty(SupportsGet = true)]
    public Guid? CustomerId { get; set; }

    /// <summary>
    /// Only the filter travels over; "tab-requests" becomes the fragment of the Documents page
    /// link.
    /// </summary>
    public IActionResult OnGet() =>
        RedirectToPage("/Admin/Documents/Index", null, new { Show, CustomerId }, "tab-requests");

    /// <summary>
    /// CancellationToken.None, so a dropped connection does not stop a change halfway before it is
    /// saved.
    /// </summary>
    public Task<IActionResult> OnPostCancelAsync(Guid id, string? returnUrl) =>
        ChangeAsync(id, returnUrl, r => requests.CancelAsync(r, CancellationToken.None));

    public Task<IActionResult> OnPostReopenAsync(Guid id, string? returnUrl) =>
        ChangeAsync(id, returnUrl, r => requests.ReopenAsync(r, CancellationToken.None));

    public Task<IActionResult> OnPostDueAsync(Guid id, DateOnly? dueDate, string? returnUrl) =>
        ChangeAsync(id, returnUrl, r => { requests.ChangeDue(r, dueDate); return Task.CompletedTask; });

    public Task<IActionResult> OnPostReceivedAsync(Guid id, string? note, string? returnUrl) =>
        ChangeAsync(id, returnUrl, r => { requests.MarkReceived(r, note, User.Identity?.Name); return Task.CompletedTask; });

    public Task<IActionResult> OnPostAcceptAsync(Guid id, string? returnUrl) =>
        ChangeAsync(id, returnUrl, r => requests.AcceptAsync(r, User.Identity?.Name, CancellationToken.None));

    public Task<IActionResult> OnPostNotApplicableAsync(Guid id, string? returnUrl) =>
        ChangeAsync(id, returnUrl, r => requests.MarkNotApplicableAsync(r, User.Identity?.Name, CancellationToken.None));

    public Task<IActionResult> OnPostAcceptFileAsync(Guid fileId, string? returnUrl) =>
        FileAsync(fileId, returnUrl, async (_, file) =>
        {
            await requests.AcceptFileAsync(file, User.Identity?.Name);
            return true;
        });

    /// <summary>
    /// The file is wrong. The reason is what the customer reads, so an
    /// empty one is sent back to be filled in.
    /// </summary>
    public Task<IActionResult> OnPostRejectFileAsync(Guid fileId, string? reason, string? returnUrl) =>
        FileAsync(fileId, returnUrl, (customer, file) =>
            requests.RejectFileAsync(customer!, file, reason, User.Identity?.Name));

    public async Task<IActionResult> OnPostSendAgainAsync(Guid batchId, string? returnUrl)
    {
        var viewer = await requests.ViewerAsync(User);

        var batch = await db.DocumentRequestBatches
            .Include(b => b.Customer)
            .SingleOrDefaultAsync(b => b.Id == batchId);

        // An unknown batch and one the viewer may not manage both give NotFound, so the answer
        // does not show whether the id exists.
        if (batch is null || !viewer.MayManage(batch.Customer.AccountManagerId)) return NotFound();

        var userId = Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : (Guid?)null;

        var result = await requests.SendAgainAsync(batch, batch.Customer, userId, User.Identity?.Name);

        // Saved whatever the outcome, so changes SendAgainAsync made for a failed send are also
        // written.
        await db.SaveChangesAsync();

        if (result.Outcome == RequestMailOutcome.Queued)
            TempData["Message"] = L["Request emailed to {0}.", string.Join(", ", result.To)].Value;
        else
            TempData["Error"] = result.Outcome switch
            {
                RequestMailOutcome.NoAddress => L["There is no email address for this company or a contact. Add an email address first."].Value,
                RequestMailOutcome.NothingOpen => L["Nothing to send: every document of this request has arrived or is closed."].Value,
                _ => L["This customer is not active."].Value,
            };

        return Back(returnUrl);
    }

    /// <summary>
    /// Staff confirms which requested document a recognised upload is,
    /// and the file is assigned to that document.
    /// </summary>
    public async Task<IActionResult> OnPostConfirmRecognitionAsync(
        Guid recognitionId, Guid? requestId, string? returnUrl)
    {
        var viewer = await requests.ViewerAsync(User);

        var recognition = await db.DocumentRecognitions.SingleOrDefaultAsync(r => r.Id == recognitionId);

        // AsNoTracking because the customer is only read for the access check.
        var customer = recognition is null ? null : await db.Customers.AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == recognition.CustomerId);

        // Checked before the upload or request is loaded, so nothing further is read for a
        // customer the viewer does not manage.
        if (recognition is null || customer is null || !viewer.MayManage(customer.AccountManagerId))
            return NotFound();

        var upload = await db.Uploads.SingleOrDefaultAsync(u => u.Id == recognition.UploadId);

        // The customer check stops a recognition from being confirmed onto another customer's
        // request; a missing requestId ends up in the same message as an unknown one.
        var target = requestId is { } id
            ? await db.DocumentRequests.SingleOrDefaultAsync(r => r.Id == id && r.CustomerId == recognition.CustomerId)
            : null;

        if (upload is null || target is null)
        {
            TempData["Error"] = L["Choose the document this file is."].Value;
            return Back(returnUrl);
        }

        // What stood before, so that the change can be written down.
        var from = await db.DocumentRequestUploads
            .Where(l => l.UploadId == upload.Id)
            .Select(l => l.Request.Title)
            .FirstOrDefaultAsync();

        // A non-null result is a resource key, passed through the localizer; on an error nothing
        // is saved, so the recognition stays unconfirmed.
        if (await requests.AssignFileAsync(upload, target, User.Identity?.Name) is { } error)
        {
            TempData["Error"] = L[error].Value;
            return Back(returnUrl);
        }

        // Remembered in the recognition itself: what was confirmed, when and by whom.
        recognition.ConfirmedRequestId = target.Id;
        recognition.ConfirmedAt = clock.GetUtcNow();
        recognition.ConfirmedByName = User.Identity?.Name;

        // Agreed records whether staff picked the same request the recognition suggested.
        audit.Add("recognition.confirmed", recognition.CustomerId, "DocumentRecognition", recognition.Id.ToString(), new
        {
            recognition.FileName,
            To = target.Title,
            From = from,
            recognition.SuggestedTitle,
            recognition.Confidence,
            Agreed = recognition.SuggestedRequestId == target.Id,
        });

        // One save writes the assignment, the recognition fields and the audit entry together.
        await db.SaveChangesAsync();

        // The "moved" wording is used only when the upload was listed under a request with another
        // title; a first assignment, or the same title, gets the short wording.
        TempData["Message"] = from is not null && from != target.Title
            ? L["Confirmed: {0} is now listed under {1}. The file stays where it is in SharePoint.",
                recognition.FileName, target.Title].Value
            : L["Confirmed: {0} is {1}.", recognition.FileName, target.Title].Value;

        return Back(returnUrl);
    }

    /// <summary>
    /// The shared part of the decisions on a request. Reading goes through
    /// Visible, so only a request the viewer may manage can be changed, and
    /// an id that is not there comes back as though it did not exist.
    /// </summary>
    private async Task<IActionResult> ChangeAsync(Guid id, string? returnUrl, Func<DocumentRequest, Task> change)
    {
        var viewer = await requests.ViewerAsync(User);
        var request = await requests.Visible(viewer).SingleOrDefaultAsync(r => r.Id == id);
        if (request is null) return NotFound();

        // The callback only changes tracked entities; the save right after it makes them stick.
        await change(request);
        await db.SaveChangesAsync();

        return Back(returnUrl);
    }

    /// <summary>
    /// The same for a filed document. Reading goes through the request a file
    /// belongs to, so that nobody can decide on a file of a customer they do
    /// not manage, and an id that is not there comes back as though it did
    /// not exist.
    /// </summary>
    private async Task<IActionResult> FileAsync(
        Guid fileId, string? returnUrl, Func<Customer?, DocumentRequestUpload, Task<bool>> change)
    {
        var viewer = await requests.ViewerAsync(User);

        var file = await db.DocumentRequestUploads
            .Include(u => u.Request)
                .ThenInclude(r => r!.Customer)
            .SingleOrDefaultAsync(u => u.Id == fileId);

        // The Include above loads Request and Customer, which this check and the callback rely on.
        if (file is null || !viewer.MayManage(file.Request!.Customer.AccountManagerId)) return NotFound();

        // False means the change was refused; nothing is saved and the reason prompt is shown,
        // since rejecting without a reason is the only way shown to get false.
        if (!await change(file.Request.Customer, file))
        {
            TempData["Error"] = L["Give a reason, so the customer knows what to upload instead."].Value;
            return Back(returnUrl);
        }

        await db.SaveChangesAsync();

        return Back(returnUrl);
    }

    /// <summary>Back to where the action was started, which also keeps the filters.</summary>
    private IActionResult Back(string? returnUrl) =>
        Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl!) : RedirectToPage();
}

/*
 * Shows one signing request to staff and runs its follow-up actions through SigningService. Each
 * GET handler first resolves the viewer with ViewerAsync and calls the service only when that
 * viewer is staff; anyone else gets a 404. Each POST handler calls the service, stores a localized
 * outcome in TempData under "Message" or "Error", and redirects back to this page with the same
 * id.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Signing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Signing;

/// <summary>
/// One signing request as staff see it (/Admin/Signing/Details/{id}, where the new request and the
/// mails about it lead): who signed, the original and the signed PDF, and withdrawing it, finishing
/// it again after a failed seal, or saving it in SharePoint again.
/// </summary>
public class DetailsModel(SigningService signing, CurrentCustomer current, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    public SigningRequest Request { get; private set; } = null!;

    public async Task<IActionResult> OnGetAsync()
    {
        var viewer = await SigningService.ViewerAsync(User, current, HttpContext.RequestAborted);
        // A viewer that is missing or not staff gets the same null as an unknown id, so both end
        // in the same 404 below.
        var request = viewer is { IsStaff: true } ? await signing.FindAsync(Id, viewer, HttpContext.RequestAborted) : null;
        if (request is null) return NotFound();
        Request = request;
        return Page();
    }

    public async Task<IActionResult> OnGetPdfAsync()
    {
        var viewer = await SigningService.ViewerAsync(User, current, HttpContext.RequestAborted);
        var opened = viewer is { IsStaff: true } ? await signing.OpenOriginalAsync(Id, viewer, HttpContext.RequestAborted) : null;
        // No download name is given, so the original goes out inline for the browser to show,
        // while the signed copy below is sent as an attachment named SignedFileName.
        return opened is { } found ? File(found.Content, "application/pdf") : NotFound();
    }

    public async Task<IActionResult> OnGetSignedAsync()
    {
        var viewer = await SigningService.ViewerAsync(User, current, HttpContext.RequestAborted);
        var signed = viewer is { IsStaff: true } ? await signing.DownloadSignedAsync(Id, viewer, HttpContext.RequestAborted) : null;
        return signed is { } found ? File(found.Content, "application/pdf", found.Request.SignedFileName) : NotFound();
    }

    public async Task<IActionResult> OnPostWithdrawAsync(string? reason)
    {
        // The acting user's id is the NameIdentifier claim parsed as a Guid; a missing or non-Guid
        // claim throws here.
        var result = await signing.WithdrawAsync(Id, Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), reason, HttpContext.RequestAborted);
        // The service's error text is used as the localizer key; without a matching resource the
        // key itself is shown.
        TempData[result.Ok ? "Message" : "Error"] = result.Ok ? L["The request is withdrawn; the signers are told."].Value : L[result.Error!].Value;
        // Redirecting after the post means a browser refresh does not repeat the action, and the
        // TempData message is shown on the next GET.
        return RedirectToPage(new { id = Id });
    }

    /// <summary>Makes the signed PDF again after sealing failed.</summary>
    public async Task<IActionResult> OnPostFinishAsync()
    {
        var done = await signing.FinishAsync(Id, HttpContext.RequestAborted);
        TempData[done ? "Message" : "Error"] = done ? L["The signed PDF is made."].Value : L["The signed PDF could not be made."].Value;
        return RedirectToPage(new { id = Id });
    }

    public async Task<IActionResult> OnPostSharePointAsync()
    {
        var saved = await signing.SaveToSharePointAsync(Id, HttpContext.RequestAborted);
        TempData[saved ? "Message" : "Error"] = saved ? L["The signed PDF is in SharePoint."].Value : L["SharePoint did not accept the signed PDF."].Value;
        return RedirectToPage(new { id = Id });
    }
}

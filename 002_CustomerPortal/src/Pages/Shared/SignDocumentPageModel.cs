using System.ComponentModel.DataAnnotations;
using System.Linq;
using CustomerPortal.Services;
using CustomerPortal.Services.Signing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Shared;

/* Signing a document. Two questions decide everything else: do you have the right to sign (you are a
   signer on the document, in the role this page is for) and does the document still match what this page
   showed you (the checksum the form carried). That second one matters because the signature means
   "yes to THIS": if the document changed in the meantime, the signature is refused. */
[EnableRateLimiting("signing")]
public abstract class SignDocumentPageModel(SigningService signing, CurrentCustomer current,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>Whether this is the staff page: only a staff viewer may act here, and only a non-staff viewer elsewhere.</summary>
    public abstract bool IsStaffPage { get; }

    /// <summary>The page this one goes back up to (the backlink and the breadcrumb).</summary>
    public abstract string ListPage { get; }
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    public Data.SigningRequest? Document { get; private set; }

    /// <summary>This person's own part of the document.</summary>
    public Data.SigningSigner? Me { get; private set; }

    /// <summary>
    /// Needs a loaded document. A viewer who is not a signer has no part, so CanSign is false.
    /// </summary>
    public bool CanSign => Document!.Status == Data.SigningRequestStatus.Open
        && Me?.Status == Data.SignerStatus.Pending;

    [BindProperty] public SignInput Sign { get; set; } = new();

    /// <summary>Optional: why someone declines. Validated only when they decline.</summary>
    [BindProperty, StringLength(1000), Display(Name = "Why do you decline?")]
    public string? DeclineReason { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!await LoadAsync()) return NotFound();
        Sign.Sha256 = Document!.OriginalSha256; /* carried, so what is shown is what gets signed */
        return Page();
    }

    /// <summary>The PDF to read before signing: opening it is what lets this person sign.</summary>
    public async Task<IActionResult> OnGetPdfAsync()
    {
        var viewer = await ViewerAsync();
        var opened = viewer is null ? null : await signing.OpenOriginalAsync(Id, viewer, HttpContext.RequestAborted);
        return opened is { } found ? File(found.Content, "application/pdf") : NotFound();
    }

    /// <summary>The signed PDF, once everyone has signed.</summary>
    public async Task<IActionResult> OnGetSignedAsync()
    {
        var viewer = await ViewerAsync();
        var signed = viewer is null ? null : await signing.DownloadSignedAsync(Id, viewer, HttpContext.RequestAborted);
        return signed is { } found ? File(found.Content, "application/pdf", found.Request.SignedFileName) : NotFound();
    }

    /// <summary>
    /// Sign it, with the checksum this page showed, the code and who is signing.
    /// </summary>
    public async Task<IActionResult> OnPostSignAsync()
    {
        /* The other button's field: when signing, DeclineReason is empty on purpose and must not block it. */
        ModelState.Remove(nameof(DeclineReason));

        // Kept in a local because, on failure, the field is overwritten with the current checksum.
        var shown = Sign.Sha256; /* what this page showed, compared with what it is now */
        var viewer = await ViewerAsync();
        // Access is checked before validation, so someone without access gets NotFound, never the
        // form's errors.
        if (viewer is null || !await LoadAsync()) return NotFound();

        if (!ModelState.IsValid) return Page();

        var result = await signing.SignAsync(Id, viewer, Sign.FullName, Sign.Agree, Sign.Code, shown,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            HttpContext.Request.Headers.UserAgent.ToString(), HttpContext.RequestAborted);
        if (!result.Ok)
        {
            // Matched on the exact error text, so a change of wording in the service turns a
            // missing document into a form error instead of NotFound.
            if (result.Error == "Signing request not found.") return NotFound();

            ModelState.AddModelError(string.Empty, L[result.Error!]);
            Sign.Code = ""; /* a wrong or reused code is thrown away */
            // Without this, the form would show the posted attempt from model state rather than
            // the cleared value.
            ModelState.Remove("Sign.Code");
            // Reloaded because the failed attempt may have changed the state, so CanSign and the
            // signer's status are current when the page is shown again.
            await LoadAsync();
            Sign.Sha256 = Document!.OriginalSha256; /* carried again, even though it did not match */
            // Removed for the same reason as the code: otherwise the posted checksum, not the
            // current one, is rendered.
            ModelState.Remove("Sign.Sha256");

            return Page();
        }

        TempData["Message"] = result.Completed
            ? L["Thank you, you have signed. Everyone has now signed: the signed PDF is below and is on its way to you by email."].Value
            : L["Thank you, you have signed. You get the signed PDF by email when everyone has signed."].Value;

        // Redirect after post: TempData keeps the message across it, and a reload does not post
        // again.
        return RedirectToPage(new { id = Id }); /* the fresh state, with the message */
    }

    /// <summary>
    /// Decline. Your reason goes to the sender.
    /// </summary>
    public async Task<IActionResult> OnPostDeclineAsync()
    {
        /* The other button's fields: when declining, there is no code or confirmation to enter, and they
           must not block it. */
        foreach (var key in ModelState.Keys.Where(k => k != nameof(DeclineReason)).ToList())
            ModelState.Remove(key);

        var viewer = await ViewerAsync();
        if (viewer is null || !await LoadAsync()) return NotFound();

        // Set before validation so a re-rendered page still carries the current checksum for a
        // later signing attempt.
        Sign.Sha256 = Document!.OriginalSha256;
        if (!ModelState.IsValid) return Page();

        var result = await signing.DeclineAsync(Id, viewer, DeclineReason,
            HttpContext.RequestAborted);
        if (!result.Ok)
        {
            ModelState.AddModelError(nameof(DeclineReason), L[result.Error!]);
            return Page();
        }

        TempData["Message"] = L["You declined to sign. The sender has been told, with your reason."].Value!;
        return RedirectToPage(new { id = Id });
    }

    /// <summary>
    /// Who is acting, in the way this page is allowed to: a staff viewer only on the staff page, and a
    /// non-staff viewer only on the other one.
    /// </summary>
    private async Task<SigningViewer?> ViewerAsync()
    {
        var viewer = await SigningService.ViewerAsync(User, current, HttpContext.RequestAborted);
        // A viewer of the wrong kind for this page counts as no viewer at all, which every handler
        // turns into NotFound.
        return viewer is not null && viewer.IsStaff == IsStaffPage ? viewer : null;
    }

    /// <summary>
    /// The document, only if it is VISIBLE to this viewer: otherwise none, and NotFound. Also this
    /// viewer's own part of it.
    /// </summary>
    private async Task<bool> LoadAsync()
    {
        var viewer = await ViewerAsync();
        var document = viewer is null ? null : await signing.FindAsync(Id, viewer, HttpContext.RequestAborted);
        if (document is null || viewer is null) return false;

        Document = document;
        // Matches on both id and staff flag, so an entry of the other kind with the same UserId is
        // not taken; more than one match throws.
        Me = document.Signers.SingleOrDefault(s =>
            s.UserId == viewer.UserId && s.IsStaff == viewer.IsStaff);

        /* The staff page shows only a document this viewer is a signer of. */
        if (IsStaffPage && Me is null) return false;

        return true;
    }

    public class SignInput
    {
        [Required, StringLength(200)]
        [Display(Name = "Your full name")]
        public string FullName { get; set; } = "";

        [Display(Name = "I have read this document and sign it")]
        public bool Agree { get; set; }

        [Required, StringLength(10)]
        [Display(Name = "Code from your authenticator app")]
        public string Code { get; set; } = "";

        public string? Sha256 { get; set; }
    }
}

/*
 * Loads a customer, checks that the current user may manage it, and then works on a corporate
 * document. The document comes from either one bulk upload item or a single upload. GET builds a
 * field-by-field review from that document. The Apply post applies one field's choice through the
 * same proposals service. On success it redirects back to the review; on failure it re-renders the
 * review with the error tied to that field.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Customers;

/// <summary>
/// Review and apply a corporate document extraction. The review is built from
/// the uploaded file, or from one item of a bulk upload, and each field is
/// applied as the user chooses.
/// </summary>
[CompanyScope]
public class CompanyDocumentModel(
    AppDbContext db,
    CorporateDocumentProposals proposals,
    PersonAccounts accounts,
    DocumentRequestService requests) : PageModel
{
    private readonly AppDbContext db = db;
    private readonly CorporateDocumentProposals proposals = proposals;
    private readonly PersonAccounts accounts = accounts;
    private readonly DocumentRequestService requests = requests;

    /// <summary>
    /// Customer id, bound on GET as well as POST, and used to look up the customer in LoadAsync.
    /// </summary>
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }

    /// <summary>The uploaded corporate document being reviewed.</summary>
    [BindProperty(SupportsGet = true)] public Guid? UploadId { get; set; }

    /// <summary>One item of a bulk upload being reviewed.</summary>
    [BindProperty(SupportsGet = true)] public Guid? BulkItemId { get; set; }

    /// <summary>Where to land, carried between the list and the review page.</summary>
    [BindProperty(SupportsGet = true)] public string? Back { get; set; }

    public Customer? Customer { get; private set; }
    public CorporateDocumentReview? Review { get; private set; }
    public string? Error { get; private set; }
    public string? ErrorKey { get; private set; }
    /// <summary>Where Back and completion land.</summary>
    public string BackUrl => Back is not null && Url.IsLocalUrl(Back) ? Back : Url.Page("Details", new { Id })!;

    public async Task<IActionResult> OnGetAsync()
    {
        // Both handlers run this before touching the document, so a missing customer or missing
        // rights stops the request early.
        var missing = await LoadAsync();
        if (missing is not null) return missing;
        var source = await SourceAsync();
        if (source is null) return NotFound();
        Review = await proposals.ReviewAsync(Id, source, HttpContext.RequestAborted);
        return Page();
    }

    public async Task<IActionResult> OnPostApplyAsync(
        string key, string choice, bool? asClient)
    {
        var missing = await LoadAsync();
        if (missing is not null) return missing;
        var source = await SourceAsync();
        if (source is null) return NotFound();

        // A missing key is sent as an empty string.
        var result = await proposals.ApplyAsync(
            Id, source, key ?? "", choice, asClient, await ActorAsync(),
            HttpContext.RequestAborted);

        if (result.Ok)
        {
            TempData["Message"] = result.Note;
            // The redirect keeps UploadId, BulkItemId and Back so that the GET rebuilds the same
            // review, and TempData carries the note across it.
            return RedirectToPage(new { Id, UploadId, BulkItemId, Back });
        }

        Error = result.Note;
        // ErrorKey marks which field failed, and the review is rebuilt because POST never set it.
        ErrorKey = key;
        Review = await proposals.ReviewAsync(Id, source, HttpContext.RequestAborted);
        return Page();
    }

    private async Task<CorporateDocumentSource?> SourceAsync()
    {
        // A bulk item wins when both ids are given, but only with a parseable user id claim;
        // otherwise it falls back to the upload, and with neither it returns null, which the
        // handlers turn into NotFound.
        if (BulkItemId is { } itemId && UserId() is { } userId)
        {
            var viewer = await requests.ViewerAsync(User);
            return await proposals.FromBulkItemAsync(viewer, userId, Id, itemId, HttpContext.RequestAborted);
        }
        if (UploadId is { } uploadId)
            return await proposals.FromUploadAsync(Id, uploadId, HttpContext.RequestAborted);
        return null;
    }

    private async Task<IActionResult?> LoadAsync()
    {
        Customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id);
        // Existence is checked before permission, so an unknown customer yields 404 rather than
        // 403.
        if (Customer is null) return NotFound();
        return await accounts.MayManageAsync(User, Id) ? null : Forbid();
    }

    private async Task<ProfileActor> ActorAsync()
    {
        var me = UserId() ?? Guid.Empty;
        // The actor's name comes from the stored display name, then the identity name, then an
        // empty string.
        var name = await db.Users.AsNoTracking().Where(u => u.Id == me).Select(u => u.DisplayName)
            .SingleOrDefaultAsync() ?? User.Identity?.Name ?? "";
        return new ProfileActor(me, name, false);
    }

    /// <summary>
    /// Returns null when the name-identifier claim is absent or is not a GUID.
    /// </summary>
    private Guid? UserId() => Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
}

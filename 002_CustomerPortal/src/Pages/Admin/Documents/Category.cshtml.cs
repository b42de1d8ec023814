/*
 * Changes the document category of one customer upload from an admin form post. It first checks
 * that the customer exists and that the signed-in viewer may manage that customer's account
 * manager. Unknown categories are rejected before anything changes; otherwise the documents
 * service makes the change and returns null on success or a message key. Fetch requests get JSON
 * describing the upload as now stored; other requests get TempData messages and a redirect.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Documents;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Documents;

public class CategoryModel : PageModel
{
    private readonly AppDbContext db;
    private readonly DocumentRequestService requests;
    private readonly CompanyDocuments documents;
    private readonly IStringLocalizer<SharedResource> L;

    public CategoryModel(AppDbContext db,
        DocumentRequestService requests,
        CompanyDocuments documents,
        IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.requests = requests;
        this.documents = documents;
        this.L = L;
    }

    [TempData] public string? Message { get; set; }
    [TempData] public string? Error { get; set; }

    /// <summary>
    /// There is no page to show on GET, so the user is sent to the customer list.
    /// </summary>
    public IActionResult OnGet() => Redirect("/Admin/Customers");

    public async Task<IActionResult> OnPostAsync(
        Guid customerId, Guid uploadId, string category, string returnUrl)
    {
        // The cast to Guid? lets a missing customer come back as null rather than an empty Guid.
        var managerId = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => (Guid?)c.AccountManagerId)
            .SingleOrDefaultAsync();

        if (managerId is null) return NotFound();

        var viewer = await requests.ViewerAsync(User);

        // A viewer who may not manage this customer gets the same 404 as for a missing customer.
        if (!viewer.MayManage(managerId.Value)) return NotFound();

        string? error = null;
        string? message = null;

        if (!DocumentCategories.IsKnown(category))
        {
            error = L["Choose a kind of document."];
        }
        else
        {
            var outcome = await documents.ChangeCategoryAsync(
                customerId, uploadId, category,
                User.Identity?.Name, HttpContext.RequestAborted);

            // This one outcome string becomes a 404 rather than an error message.
            if (outcome == "File not found.") return NotFound();

            error = outcome is null ? null : L[outcome];
            message = outcome is null ? L["The kind of document is changed."] : null;
        }

        if (Request.Headers["X-Requested-With"] == "fetch")
        {
            // The upload is read again after the change, so the JSON shows what is stored.
            // SingleAsync throws if no upload matches both ids.
            var move = await db.Uploads.AsNoTracking()
                .Where(u => u.Id == uploadId && u.CustomerId == customerId)
                .Select(u => new { u.Category, u.SharePointPath, u.FileName })
                .SingleAsync(HttpContext.RequestAborted);

            var label = DocumentCategories.Find(move.Category);

            // ok is also true when an error came back but the stored category already equals the
            // requested one.
            return new JsonResult(new
            {
                ok = error is null || move.Category == category,
                message = message ?? error,
                saved = error is null,
                category = move.Category,
                kind = label is null ? L["Not sorted yet"].Value : L[label.Label].Value,
                folder = move.SharePointPath,
                fileName = move.FileName
            });
        }

        Message = message;
        Error = error;

        // A returnUrl that is not local is replaced by the customer details page.
        var target = Url.IsLocalUrl(returnUrl) ? returnUrl
            : Url.Page("/Admin/Customers/Details", new { id = customerId });

        // Any existing fragment is dropped, so "/x#a" becomes "/x#documents-by-kind".
        return LocalRedirect($"{target!.Split('#')[0]}#documents-by-kind");
    }
}

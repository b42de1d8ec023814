/*
 * Takes staff uploads of documents for one customer, whose id is bound from the request on both
 * GET and POST. The form post passes every chosen file to the upload service at once, then
 * redirects to the customer details page with the accepted upload ids and the per-file errors in
 * TempData. The scripted path posts one file per request and gets JSON back; a zip archive is
 * unpacked into entries. The script then polls the status handler for each upload until its
 * recognition is no longer active. Each post and status handler answers 404 unless the customer
 * exists and the viewer may manage its account manager.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Customers;

/// <summary>
/// Both limits carry the same value, so changing the allowed body size means changing both.
/// </summary>
[RequestSizeLimit(105_906_176), RequestFormLimits(MultipartBodyLengthLimit = 105_906_176)]
[CompanyScope]
public class AddDocumentModel(AppDbContext db, DocumentRequestService requests,
    StaffUploadService staffUploads, Services.Documents.DocumentNumbering numbering,
    IStringLocalizer<SharedResource> L)
    : PageModel
{
    /// <summary>
    /// Keys under which OnPostAsync leaves its results in TempData, and the fragment its redirect
    /// lands on.
    /// </summary>
    public const string ResultKey = "StaffUploads";
    public const string ErrorsKey = "StaffUploadErrors";
    public const string Fragment = "staff-upload-result";

    /// <summary>
    /// SupportsGet lets OnGet and OnGetStatusAsync receive the customer id as well as the posts.
    /// </summary>
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }

    // No GET of its own — a visit falls through to the customer page.
    public IActionResult OnGet() => RedirectToPage("/Admin/Customers/Details", null, new { id = Id }, "tab-documents");

    public async Task<IActionResult> OnPostAsync(List<IFormFile> files, string? category, int? year, string? note)
    {
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id);
        // A missing customer and one the viewer may not manage get the same 404.
        if (customer is null || !(await requests.ViewerAsync(User)).MayManage(customer.AccountManagerId)) return NotFound();
        if (files.Count == 0)
        {
            TempData["Error"] = L["Choose one or more files."].Value;
            return RedirectToPage("/Admin/Customers/Details", null, new { id = Id }, "tab-documents-add");
        }

        // Requires the NameIdentifier claim to hold a Guid, or Guid.Parse throws.
        var staffId = Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
        var by = await staffUploads.AddAsync(customer, staffId, User.Identity?.Name, files, category, year, note, HttpContext.RequestAborted);

        // Only results with an upload id are joined by commas; two accepted files give "id1,id2".
        // With none accepted, an empty string is still stored.
        TempData[ResultKey] = string.Join(",", by.Where(r => r.UploadId is not null).Select(r => r.UploadId));
        var failed = by.Where(r => r.Error is not null).Select(r => r.FileName + ": " + r.Error).ToList();
        // Set only when something failed, with one "name: error" line per failed file.
        if (failed.Count > 0) TempData[ErrorsKey] = string.Join("\n", failed);
        return RedirectToPage("/Admin/Customers/Details", null, new { id = Id }, Fragment);
    }

    // One file per request.
    public async Task<IActionResult> OnPostFileAsync(IFormFile? file, string? category, int? year, string? note, Guid? noteId,
        int index, int count)
    {
        var customer = await ManagedCustomerAsync();
        if (customer is null) return NotFound();
        if (file is null) return BadRequest(new { error = L["Choose one or more files."].Value });
        // The client sends at most 25 per request.
        if (count > 25 || index < 0 || index >= 25)
            return BadRequest(new { fileName = file.FileName, error = L["At most {0} files at once.", 25].Value });

        var staffId = Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
        // Archives are recognised by file name alone. Their reply is always 200 and carries any
        // error in the body, while single files signal failure through the status code.
        if (StaffUploadService.IsZip(file.FileName))
        {
            var zip = await staffUploads.AddZipAsync(customer, staffId, User.Identity?.Name, file, category, year, note,
                HttpContext.RequestAborted);
            return new JsonResult(new
            {
                fileName = zip.FileName,
                error = zip.Error,
                message = zip.Error is null
                    ? L["Unpacked: {0} added, {1} refused.", zip.Added, zip.Refused].Value
                      + (zip.AlreadyThere > 0 ? " " + L["{0} file(s) were already there.", zip.AlreadyThere].Value : "")
                    : null,
                // The entries of the archive, as files.
                entries = zip.Entries.Select(e => new { e.FileName, uploadId = e.UploadId, error = e.Error, duplicate = e.Duplicate })
            });
        }

        var result = await staffUploads.AddFileAsync(customer, staffId, User.Identity?.Name, file, category, year, note, noteId,
            HttpContext.RequestAborted);
        // A result without an upload id has failed: 409 when the file is a duplicate, 422
        // otherwise.
        if (result.UploadId is null)
            // 409 marks the one outcome that does not fail: the file is already there.
            return new JsonResult(new { fileName = result.FileName, error = result.Error, duplicate = result.Duplicate })
                { StatusCode = result.Duplicate ? StatusCodes.Status409Conflict : StatusCodes.Status422UnprocessableEntity };
        return new JsonResult(new { fileName = result.FileName, uploadId = result.UploadId, noteId = result.NoteId });
    }

    // The recognition state of one upload.
    public async Task<IActionResult> OnGetStatusAsync(Guid uploadId, int? year)
    {
        var customer = await ManagedCustomerAsync();
        // Only uploads made by staff for this customer are found; any other id gives 404.
        var upload = customer is null
            ? null
            : await db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId && u.CustomerId == customer.Id && u.UploadedByStaff);
        if (upload is null) return NotFound();

        var readings = await Services.Recognition.RecognitionView.LoadAsync(db, [upload.Id], HttpContext.RequestAborted);
        var info = readings.GetValueOrDefault(upload.Id);
        var reading = info is not null && Services.Recognition.RecognitionView.IsActive(info.Status);
        // The year is applied once recognition has a record that is no longer active, and again on
        // each later poll. Nothing is applied while reading or when no record exists.
        if (info is not null && !reading) await staffUploads.ApplyYearAsync(upload, year, User.Identity?.Name, HttpContext.RequestAborted);
        // When this line runs, customer is not null, because upload is only found for a non-null
        // customer.
        var idDocument = reading ? null : await db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.CustomerId == customer!.Id && d.UploadId == upload.Id && d.Status == WwftIdDocumentStatus.Proposed)
            .Select(d => (Guid?)d.Id).FirstOrDefaultAsync();

        var numbers = await numbering.GetAsync(HttpContext.RequestAborted);
        // With no recognition record, the upload counts as unreadable and also as done.
        var unreadable = !reading && info is null;
        // Null while reading or without a record; otherwise the known type's label, or "not
        // recognised".
        var type = info is null || reading ? null : info.TypeKnown ? numbers.TypeLabel(info.DocumentType, L) : L["not recognised"].Value;
        var category = DocumentCategories.Find(upload.Category);
        // viewUrl is given only after recognition ends with type "kvk-extract"; idUrl only when a
        // proposed ID document points at this upload.
        return new JsonResult(new
        {
            done = !reading,
            unreadable,
            type,
            typeLabel = category is not null ? numbers.CategoryLabel(category, L) : null,
            path = upload.SharePointPath,
            viewUrl = info?.DocumentType == "kvk-extract" && !reading ? Url.Page("/Admin/Customers/KvkExtract", new { id = customer!.Id, uploadId = upload.Id }) : null,
            idUrl = idDocument is { } did ? $"/Admin/Wwft/IdDocument/{did}" : null
        });
    }

    // The customer when this staff member may handle it.
    private async Task<Customer?> ManagedCustomerAsync()
    {
        // The same manage check as in OnPostAsync, returning null on either failure.
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id);
        return customer is not null && (await requests.ViewerAsync(User)).MayManage(customer.AccountManagerId) ? customer : null;
    }
}

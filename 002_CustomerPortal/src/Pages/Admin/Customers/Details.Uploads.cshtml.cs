using CustomerPortal.Data;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Recognition;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Customers;

/// <summary>
/// Read-only detail view of one customer: users, contracts and uploads.
/// </summary>
public partial class DetailsModel : PageModel
{
    /// <summary>The waiting recognition of each file on the "to be confirmed" page, by upload.</summary>
    public Dictionary<Guid, DocumentRecognition> Confirmations { get; private set; } = [];

    /// <summary>The files staff just uploaded (<see cref="AddDocumentModel.ResultKey"/>) with what recognition made of them.</summary>
    public List<(Upload Upload, RecognitionInfo? Reading, Guid? IdDocumentId)> StaffUploads { get; private set; } = [];

    /// <summary>Reads the ids the upload left behind, and for each file its reading and a proposed ID document.</summary>
    private async Task LoadStaffUploadsAsync(string? ids)
    {
        List<Guid> uploadIds = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(id => Guid.TryParse(id, out Guid parsed) ? parsed : Guid.Empty).ToList();
        List<Upload> uploads = await _db.Uploads.AsNoTracking()
            .Where(upload => upload.CustomerId == this.Id && uploadIds.Contains(upload.Id)).ToListAsync();
        Dictionary<Guid, RecognitionInfo> readings = await RecognitionView.LoadAsync(_db, uploadIds, HttpContext.RequestAborted);
        var idDocuments = await _db.WwftIdDocuments.AsNoTracking()
            .Where(document => document.CustomerId == this.Id && document.UploadId != null && uploadIds.Contains(document.UploadId.Value)
                && document.Status == WwftIdDocumentStatus.Proposed)
            .Select(document => new { document.Id, UploadId = document.UploadId!.Value }).ToListAsync();
        this.StaffUploads = uploads.Select(upload => (upload, readings.GetValueOrDefault(upload.Id),
            idDocuments.FirstOrDefault(document => document.UploadId == upload.Id)?.Id)).ToList();
    }

    /// <summary>Fills the upload tab: counts, filtered page and uploader names.</summary>
    /// <returns>A task that completes when the upload tab is filled.</returns>
    private async Task LoadUploadsAsync()
    {
        IQueryable<Upload> uploads = _db.Uploads
            .AsNoTracking()
            .Where(upload => upload.CustomerId == this.Id);

        this.UploadTotal = await uploads.CountAsync();

        // the filters run on a copy so the counts above stay the customer's totals
        IQueryable<Upload> matched = uploads;

        if (!string.IsNullOrWhiteSpace(this.UploadQuery))
        {
            // Both sides are lowercased so the match ignores case.
            string term = this.UploadQuery.Trim().ToLower();

            // names and notes both hit
            matched = matched.Where(
                upload => upload.FileName.ToLower().Contains(term)
                    || _db.UploadNotes.Any(
                        note => note.Id == upload.UploadNoteId
                            && note.Text.ToLower().Contains(term)));
        }

        // Grouped on uploads rather than matched, so the category totals ignore the search and
        // filters.
        var groups = await uploads
            .GroupBy(upload => upload.Category)
            .Select(group => new
            {
                Key = group.Key,
                Count = group.Count(),
            })
            .ToListAsync();

        // Null and unrecognised codes all fold into Unsorted, so their counts are summed; for
        // example, 2 uploads with an unknown code and 3 with none give Unsorted 5.
        this.CategoryCounts = groups
            .GroupBy(count => DocumentCategories.IsKnown(count.Key)
                ? count.Key
                : Unsorted)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(count => count.Count));

        if (this.UploadCategory == ToConfirm)
        {
            // Kept as a query, so the waiting ids run as a subquery instead of being loaded first.
            IQueryable<Guid> waiting = RecognitionToConfirm.Query(
                _db,
                this.Id).Select(recognition => recognition.UploadId);

            matched = matched.Where(upload => waiting.Contains(upload.Id));
        }
        else if (this.UploadCategory == Unsorted)
        {
            List<string> known = DocumentCategories.All
                .Select(category => category.Code)
                .ToList();

            // Null is tested on its own because a missing category never appears in the known
            // list.
            matched = matched.Where(
                upload => upload.Category == null
                    || !known.Contains(upload.Category!));
        }
        else if (DocumentCategories.IsKnown(this.UploadCategory))
        {
            matched = matched.Where(
                upload => upload.Category == this.UploadCategory);
        }
        else
        {
            // anything unknown is read as no filter
            this.UploadCategory = null;
        }

        if (!string.IsNullOrEmpty(this.UploadType))
        {
            // the allowance filter takes its letters too
            List<string> types = this.UploadType == "allowance"
                ? [this.UploadType,
                    ..DocumentTypes.AllowanceLetters]
                : [this.UploadType];

            matched = matched.Where(
                upload => _db.DocumentRecognitions.Any(
                    recognition => recognition.UploadId == upload.Id
                        && recognition.DocumentType != null
                        && types.Contains(recognition.DocumentType)));

            List<string> kinds = [.. DocumentCategories.CategoriesOf(this.UploadType)];

            if (kinds.Count > 0)
            {
                // Only manually set categories must fit the recognised type; automatic or empty
                // categories always pass.
                matched = matched.Where(
                    upload =>
                        !upload.CategoryManual
                        || upload.Category == null
                        || kinds.Contains(upload.Category));
            }
        }

        // When no filter was applied, matched is still the same query object as uploads, so the
        // total is reused and a second count query is skipped.
        this.UploadMatches = matched == uploads
            ? this.UploadTotal
            : await matched.CountAsync();

        // Keeps the requested page between 1 and UploadPages, so the Skip below is never negative.
        this.UploadPage = Math.Clamp(this.UploadPage, 1, this.UploadPages);

        // ThenBy on Id keeps the order fixed when CompletedAt ties, so pages neither repeat nor
        // skip rows.
        matched = this.UploadsOldestFirst
            ? matched.OrderBy(upload => upload.CompletedAt).ThenBy(upload => upload.Id)
            : matched.OrderByDescending(upload => upload.CompletedAt).ThenBy(upload => upload.Id);

        this.Uploads = await matched
            .Skip((this.UploadPage - 1) * UploadPageSize)
            .Take(UploadPageSize)
            .ToListAsync();

        // In the "to be confirmed" view each file carries the recognition that waits, for its Confirm button.
        List<Guid> shown = this.Uploads.Select(upload => upload.Id).ToList();
        this.Confirmations = this.ConfirmView
            ? (await RecognitionToConfirm.Query(_db, this.Id).AsNoTracking()
                .Where(recognition => shown.Contains(recognition.UploadId)).ToListAsync())
                .DistinctBy(recognition => recognition.UploadId).ToDictionary(recognition => recognition.UploadId)
            : [];

        // the user ids sit on one page of uploads at a time, so only those get read
        List<Guid> userIds = this.Uploads
            .Select(upload => upload.UserId)
            .Distinct()
            .ToList();

        // Falls back from display name to email, then to an empty string, so every uploader on the
        // page has an entry.
        this.Uploaders = await _db.Users
            .AsNoTracking()
            .Where(user => userIds.Contains(user.Id))
            .ToDictionaryAsync(
                user => user.Id,
                user => !string.IsNullOrWhiteSpace(user.DisplayName)
                    ? user.DisplayName!
                    : user.Email ?? "");
    }
}

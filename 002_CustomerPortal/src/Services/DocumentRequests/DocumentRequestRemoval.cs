using CustomerPortal.Data;
using CustomerPortal.Services.Documents;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// Permanently removes DocumentRequest batches plus the intake rows that reference their
/// items, so nothing is left behind half-deleted.
///
/// Two deliberate departures from a blanket delete:
///   * recognition results that point at a removed item are <i>unlinked</i>, not deleted —
///     the suggestion or confirmation fields are cleared and the recognition itself stays.
///   * the schedule's run ledger is unlinked as well: each run keeps its row and only loses
///     its link to the removed batch, so the history of what was sent survives.
/// </summary>
public class DocumentRequestRemoval
{
    private readonly AppDbContext _db;
    private readonly DocumentDeletion _deletion;
    private readonly AuditLog _audit;

    public DocumentRequestRemoval(AppDbContext db, DocumentDeletion deletion, AuditLog audit)
    {
        _db = db;
        _deletion = deletion;
        _audit = audit;
    }

    /// <summary>
    /// What <see cref="DeleteAsync"/> is about to remove, for confirmation. Lists the distinct
    /// batch ids actually present; an id that matches neither a batch nor any item is left out.
    /// </summary>
    public async Task<List<RequestRemovalPreview>> PreviewAsync(
        IReadOnlyCollection<Guid> batchIds,
        CancellationToken ct = default)
    {
        var batches = await _db.DocumentRequestBatches
            .AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => new { b.CustomerId, b.Title, b.CreatedAt, b.CreatedByName }, ct);

        var items = await _db.DocumentRequests
            .AsNoTracking()
            .Where(r => batchIds.Contains(r.BatchId))
            .Select(r => new { r.Id, r.BatchId, r.CustomerId, r.CreatedAt, r.CreatedByName })
            .ToListAsync(ct);

        var itemIds = items.Select(i => i.Id).ToList();
        // One entry per link that carries an upload, so the per-batch count below counts files
        // rather than items.
        var files = await _db.DocumentRequestUploads
            .AsNoTracking()
            .Where(l => itemIds.Contains(l.RequestId) && l.UploadId != null)
            .Select(l => l.RequestId)
            .ToListAsync(ct);

        // Customer names for both the batches and their items, so each preview can name
        // its customer.
        var customerIds = items.Select(i => i.CustomerId)
            .Concat(batches.Values.Select(b => b.CustomerId))
            .Distinct()
            .ToList();
        var names = await _db.Customers
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.DisplayName, ct);

        return batchIds
            .Distinct()
            .Select(id =>
            {
                var members = items.Where(i => i.BatchId == id).ToList();
                batches.TryGetValue(id, out var batch);
                // An id with neither a batch row nor items yields null here and is dropped by
                // OfType, so the preview can be shorter than the distinct ids passed in.
                if (batch == null && members.Count == 0) return null;
                // Items can exist for a batch id with no batch row; the customer, date and creator
                // then come from the items, and Title stays null.
                var customerId = batch?.CustomerId ?? members[0].CustomerId;
                return new RequestRemovalPreview(
                    id,
                    customerId,
                    names.GetValueOrDefault(customerId) ?? "",
                    batch?.Title,
                    batch?.CreatedAt ?? members.Min(i => i.CreatedAt),
                    batch?.CreatedByName ?? members[0].CreatedByName,
                    members.Count,
                    files.Count(members.Select(i => i.Id).ToHashSet().Contains));
            })
            .OfType<RequestRemovalPreview>()
            // Display order: by customer name, newest batch first.
            .OrderBy(b => b.CustomerName, StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(b => b.CreatedAt)
            .ToList();
    }

    /// <param name="deleteFiles">
    /// Also delete each item's uploaded files. When <c>false</c> the uploads themselves are
    /// kept; only their links to the removed items go.
    /// </param>
    public async Task<RequestRemovalResult> DeleteAsync(
        IReadOnlyCollection<Guid> batchIds,
        bool deleteFiles,
        Guid? actorUserId,
        string? actorName,
        CancellationToken ct = default)
    {
        var filesRemoved = 0;
        var errors = new List<string>();

        // When false, upload records stay; only the intake rows linking them are removed below.
        if (deleteFiles)
        {
            // Files first, while the rows that point at them still exist: the intake links
            // and each item's received upload.
            var itemIds = await _db.DocumentRequests
                .Where(r => batchIds.Contains(r.BatchId))
                .Select(r => r.Id)
                .ToListAsync(ct);

            var uploads = await _db.DocumentRequestUploads
                .Where(l => itemIds.Contains(l.RequestId) && l.UploadId != null)
                .Select(l => new { l.UploadId, l.Request.CustomerId })
                .ToListAsync(ct);
            // Received uploads are collected separately from intake links, since an item can hold
            // one that no intake row points to.
            var received = await _db.DocumentRequests
                .Where(r => itemIds.Contains(r.Id) && r.ReceivedUploadId != null)
                .Select(r => new { UploadId = r.ReceivedUploadId, r.CustomerId })
                .ToListAsync(ct);

            // An upload linked both by an intake row and as an item's received upload would
            // otherwise be deleted twice; the second attempt would come back as not found.
            foreach (var u in uploads.Concat(received).DistinctBy(u => u.UploadId))
            {
                // UploadId is never null here: both queries above filter on a non-null upload id.
                var result = await _deletion.DeleteAsync(u.CustomerId, u.UploadId!.Value,
                    actorUserId, actorName, ct);
                // Errors are collected and the loop goes on, so one failing file does not stop the
                // rest of the files or the row removal.
                if (result.Ok) filesRemoved++;
                else if (result.Error != "The file was not found.")
                {
                    // Already gone is fine for a cleanup; anything else is reported rather
                    // than quietly abandoned.
                    errors.Add($"{result.FileName}: {result.Error} {result.Detail}".Trim());
                    // A failed deletion may leave pending changes in the context; clearing the
                    // tracker keeps them out of the SaveChangesAsync below, which must save only
                    // the removal itself.
                    _db.ChangeTracker.Clear();
                }
            }
        }

        // Loaded after the file loop, because a cleared tracker would have dropped any entities
        // loaded earlier.
        var batches = await _db.DocumentRequestBatches
            .Where(b => batchIds.Contains(b.Id))
            .ToListAsync(ct);
        // Each step is explicit: the intake rows keyed on the items are removed, recognition
        // rows and schedule runs are unlinked, then items and batches go.
        var items = await _db.DocumentRequests
            .Where(r => batchIds.Contains(r.BatchId))
            .ToListAsync(ct);
        var ids = items.Select(i => i.Id).ToList();

        var intakes = await _db.DocumentRequestUploads
            .Where(l => ids.Contains(l.RequestId))
            .ToListAsync(ct);

        var recognitions = await _db.DocumentRecognitions
            .Where(r => (r.SuggestedRequestId != null && ids.Contains(r.SuggestedRequestId.Value))
                        || (r.ConfirmedRequestId != null && ids.Contains(r.ConfirmedRequestId.Value)))
            .ToListAsync(ct);
        foreach (var r in recognitions)
        {
            // Each link is checked on its own: a recognition may point at a removed item through
            // only one of the two fields, and the other must stay intact.
            if (r.SuggestedRequestId is { } sid && ids.Contains(sid))
            {
                r.SuggestedRequestId = null;
                r.SuggestedTitle = null;
                r.Confidence = null;
            }
            if (r.ConfirmedRequestId is { } cid && ids.Contains(cid))
            {
                r.ConfirmedRequestId = null;
                r.ConfirmedAt = null;
                r.ConfirmedByName = null;
            }
        }

        // The run history is preserved; only the batch link, which would block deletion, goes.
        var runs = await _db.DocumentRequestScheduleRuns
            .Where(x => x.BatchId != null && batchIds.Contains(x.BatchId.Value))
            .ToListAsync(ct);
        foreach (var run in runs)
            run.BatchId = null;

        // Grouping by the items' BatchId means a batch id with items but no batch row still gets
        // an audit entry, with a null Title.
        foreach (var group in items.GroupBy(i => i.BatchId))
        {
            var batch = batches.FirstOrDefault(b => b.Id == group.Key);
            var mine = group.Select(i => i.Id).ToHashSet();
            // The audit rows are added before SaveChangesAsync, so with a shared context they are
            // stored in the same save as the deletions.
            _audit.Add(
                "docrequest.deleted",
                group.First().CustomerId,
                "DocumentRequestBatch",
                group.Key.ToString(),
                new
                {
                    Title = batch?.Title,
                    Items = group
                        .OrderBy(i => i.SortOrder)
                        .Select(i => new { i.Title, Status = i.Status.ToString() })
                        .ToList(),
                    Intakes = intakes.Count(l => l.UploadId != null && mine.Contains(l.RequestId)),
                    DeleteFiles = deleteFiles,
                },
                actorUserId, actorName);
        }

        // A batch with no items at all still gets its own row — otherwise a delete that
        // happened to remove an empty batch would leave no trace of it.
        foreach (var batch in batches.Where(b => items.All(i => i.BatchId != b.Id)))
            _audit.Add(
                "docrequest.deleted",
                batch.CustomerId,
                "DocumentRequestBatch",
                batch.Id.ToString(),
                new { batch.Title, Items = 0, DeleteFiles = deleteFiles },
                actorUserId, actorName);

        // Intake rows go in the same save as their items; the recognition and run changes made
        // above are saved alongside.
        _db.DocumentRequestUploads.RemoveRange(intakes);
        _db.DocumentRequests.RemoveRange(items);
        _db.DocumentRequestBatches.RemoveRange(batches);
        await _db.SaveChangesAsync(ct);

        // filesRemoved counts only successful deletions; files already gone count as neither
        // removed nor errors.
        return new RequestRemovalResult(batches.Count, items.Count, filesRemoved, errors);
    }
}

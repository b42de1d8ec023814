using System.Net;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// Removes file(s) from the system in one coordinated step: the actual file in
/// the customer's SharePoint company folder (moved to the drive's recycle bin)
/// and every portal trace of it.
/// </summary>
public class DocumentDeletion
{
    private AppDbContext _db;
    private GraphConnector _connector;
    private DocumentRequestService _requests;
    private AuditLog _audit;
    private ILogger<DocumentDeletion> _logger;

    public DocumentDeletion(AppDbContext db, GraphConnector connector, DocumentRequestService requests, AuditLog audit, ILogger<DocumentDeletion> logger)
    {
        _db = db;
        _connector = connector;
        _requests = requests;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Deletes one file of the customer and its trace. The file is addressed
    /// in the drive and company folder recorded on the customer; when
    /// SharePoint cannot be reached for a file stored there, nothing is
    /// removed and the reason is returned.
    /// </summary>
    public async Task<DeletionResult> DeleteAsync(Guid customerId, Guid uploadId,
        Guid? actorUserId = null, string? actorName = null, CancellationToken ct = default)
    {
        var upload = await _db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId && u.CustomerId == customerId, ct);
        if (upload is null)
            return DeletionResult.Fail("", "The file was not found.");

        Target? target = null;
        if (!string.IsNullOrEmpty(upload.SharePointItemId))
        {
            // Connecting before loading anything else means an unreachable SharePoint fails the
            // call with no partial removal. Files without an item id skip the connection and lose
            // only their portal trace.
            var (t, error) = await ConnectAsync(customerId, ct);
            if (t is null)
                return DeletionResult.Fail(upload.FileName, "SharePoint is not available:", error);
            target = t;
        }

        return await DeleteAsync(upload, target, actorUserId, actorName, ct);
    }

    /// <summary>
    /// Removes one upload from SharePoint and the portal. With a target the
    /// SharePoint item is removed as described above and a failed removal is
    /// reported instead of swallowed — a missing item is the same as removed.
    /// Without one only the portal trace is removed.
    /// </summary>
    private async Task<DeletionResult> DeleteAsync(Upload upload, Target? target,
        Guid? actorUserId, string? actorName, CancellationToken ct)
    {
        SharePointRemoval removal;
        try
        {
            // SharePoint is handled before any portal change. A Graph error returns early, leaving
            // the database untouched so the file can be retried.
            removal = target is null ? SharePointRemoval.NotLinked : await RemoveItemAsync(target, upload.SharePointItemId, checkFolder: true, ct);
        }
        catch (GraphException e)
        {
            _logger.LogWarning("Deleting upload {UploadId} from SharePoint failed: {Status} {Message}", upload.Id, e.Status, e.Message);
            return DeletionResult.Fail(upload.FileName, "SharePoint could not delete the file:", e.Message);
        }

        await RemoveFromPortalAsync(upload, ct);

        // The audit entry is only added here and is written by the same SaveChangesAsync as the
        // portal removal, so it exists only if the removal is stored.
        _audit.Add("upload.deleted", upload.CustomerId, "Upload", upload.Id.ToString(),
            new { upload.FileName, upload.SizeBytes, upload.SharePointPath, Sharepoint = removal.ToString() },
            actorUserId, actorName);
        await _db.SaveChangesAsync(ct);
        return new DeletionResult(true, upload.FileName, removal);
    }

    /// <summary>
    /// Removes one upload that is a duplicate of another file of the same
    /// customer. Its SharePoint item goes to the recycle bin only while the
    /// kept file is still in SharePoint; what filed the copy is handed to the
    /// kept file before the copy's portal trace is removed, in one database
    /// transaction.
    /// </summary>
    public async Task<DeletionResult> RemoveDuplicateAsync(Upload copy, Upload kept, CancellationToken ct = default)
    {
        // Removing a file as its own duplicate, or across customers, would hand links to the wrong
        // owner. Both cases are refused with the not-found message.
        if (copy.Id == kept.Id || copy.CustomerId != kept.CustomerId)
            return DeletionResult.Fail(copy.FileName, "The file was not found.");

        var removal = SharePointRemoval.NotLinked;
        // A copy that points at the kept file's own SharePoint item must not touch SharePoint,
        // since recycling it would remove the kept file. Only its portal trace goes.
        if (!string.IsNullOrEmpty(copy.SharePointItemId) && copy.SharePointItemId != kept.SharePointItemId)
        {
            if (string.IsNullOrEmpty(kept.SharePointItemId))
                return DeletionResult.Fail(copy.FileName, "The kept copy is not in SharePoint.");
            var (target, error) = await ConnectAsync(copy.CustomerId, ct);
            if (target is null)
                return DeletionResult.Fail(copy.FileName, "SharePoint is not available:", error);

            // The copy is only deleted while the kept file is still present
            // in SharePoint.
            try
            {
                // Any Graph error here, not only 404, stops the removal before anything is
                // deleted. The copy's item therefore survives whenever the kept item cannot be
                // confirmed.
                await target.Graph.GetAsync($"drives/{target.Drive}/items/{Uri.EscapeDataString(kept.SharePointItemId)}?$select=id", ct);
            }
            catch (GraphException e)
            {
                return DeletionResult.Fail(copy.FileName, "The kept copy is not in SharePoint.", e.Message);
            }

            try
            {
                removal = await RecycleItemAsync(target, copy.SharePointItemId, ct);
            }
            catch (GraphException e)
            {
                _logger.LogWarning("Removing duplicate upload {UploadId} from SharePoint failed: {Status} {Message}", copy.Id, e.Status, e.Message);
                return DeletionResult.Fail(copy.FileName, "SharePoint could not delete the file:", e.Message);
            }
        }

        // Copy moves and copy removal share one transaction, so a failure in either leaves the
        // kept file's links unchanged.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        await MoveToKeptAsync(copy, kept, ct);
        // Saved before RemoveFromPortalAsync because that method queries the database. Rows
        // already handed to the kept file must no longer show up there as the copy's, or they
        // would be cleared or deleted with it.
        await _db.SaveChangesAsync(ct);
        await RemoveFromPortalAsync(copy, ct);

        _audit.Add("upload.duplicate_removed", copy.CustomerId, "Upload", copy.Id.ToString(),
            new { copy.FileName, copy.SizeBytes, copy.SharePointPath, copy.CompletedAt, KeptId = kept.Id, KeptName = kept.FileName, KeptAt = kept.CompletedAt, copy.ContentSha256, Sharepoint = removal.ToString() },
            null, "system");
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return new DeletionResult(true, copy.FileName, removal);
    }

    /// <summary>
    /// Moves a duplicate's item to the recycle bin. With the company folder
    /// known, an item outside it is left in place; an item that is already
    /// gone counts as removed.
    /// </summary>
    private static async Task<SharePointRemoval> RecycleItemAsync(Target target, string itemId, CancellationToken ct)
    {
        var path = $"drives/{target.Drive}/items/{Uri.EscapeDataString(itemId)}";
        JsonElement item;
        try
        {
            item = await target.Graph.GetAsync($"{path}?$select=id,name,parentReference", ct);
        }
        catch (GraphException e) when (e.Status == HttpStatusCode.NotFound)
        {
            return SharePointRemoval.AlreadyGone;
        }
        if (target.FolderId is not null
            && await DocumentFiling.PathInCompanyAsync(target.Graph, target.Drive, target.FolderId, item, ct) is null)
            return SharePointRemoval.LeftOutsideFolder;
        try
        {
            await target.Graph.DeleteAsync(path, ct);
            return SharePointRemoval.RecycleBin;
        }
        catch (GraphException e) when (e.Status == HttpStatusCode.NotFound)
        {
            return SharePointRemoval.AlreadyGone;
        }
    }

    /// <summary>
    /// Hands what filed the copy to the kept file: the review of a shared
    /// request link, the answered request, the confirmed request and figures
    /// of the recognition, the person link, ID documents, the ID pairing, the
    /// note and the categories. Staff's own choices on the kept file win over
    /// the copy's.
    /// </summary>
    private async Task MoveToKeptAsync(Upload copy, Upload kept, CancellationToken ct)
    {
        var recognition = await _db.DocumentRecognitions.SingleOrDefaultAsync(r => r.UploadId == copy.Id, ct);
        var keptRecognition = await _db.DocumentRecognitions.SingleOrDefaultAsync(r => r.UploadId == kept.Id, ct);
        var keptLink = await _db.DocumentRequestUploads.SingleOrDefaultAsync(l => l.UploadId == kept.Id, ct);
        foreach (var link in await _db.DocumentRequestUploads.Where(l => l.UploadId == copy.Id).ToListAsync(ct))
        {
            // A review is handed over only for the same request and only when the kept link has
            // none. A review already on the kept file is never overwritten.
            if (keptLink is not null && keptLink.RequestId == link.RequestId && keptLink.Review == default && link.Review != default)
            {
                keptLink.Review = link.Review;
                keptLink.ReviewedAt = link.ReviewedAt;
                keptLink.ReviewedByName = link.ReviewedByName;
                keptLink.RejectReason = link.RejectReason;
            }
        }
        foreach (var item in await _db.DocumentRequests.Where(r => r.ReceivedUploadId == copy.Id).ToListAsync(ct))
        {
            // Requests move to the kept file only if it is linked to them. Any other request
            // answered by the copy is cleared later in RemoveFromPortalAsync and may be reopened.
            if (keptLink?.RequestId == item.Id)
                item.ReceivedUploadId = kept.Id;
        }

        if (keptRecognition is not null && recognition is not null)
        {
            if (keptRecognition.ConfirmedRequestId is null && recognition.ConfirmedRequestId is { } confirmed
                && keptLink?.RequestId == confirmed)
            {
                keptRecognition.ConfirmedRequestId = confirmed;
                keptRecognition.ConfirmedAt = recognition.ConfirmedAt;
                keptRecognition.ConfirmedByName = recognition.ConfirmedByName;
            }
            var keptValues = await _db.TaxOverviewEntries
                .Where(e => e.RecognitionId == keptRecognition.Id && e.Kind == TaxEntryKind.Override)
                .Select(e => new { e.Year, e.FactKey })
                .ToListAsync(ct);
            var copyValues = await _db.TaxOverviewEntries
                .Where(e => e.RecognitionId == recognition.Id && e.Kind == TaxEntryKind.Override)
                .ToListAsync(ct);
            // Figures go to the kept recognition only for a Year/FactKey pair it lacks. Clashing
            // figures stay on the copy's recognition and are deleted with it.
            foreach (var entry in copyValues)
                if (!keptValues.Any(k => k.Year == entry.Year && k.FactKey == entry.FactKey))
                    entry.RecognitionId = keptRecognition.Id;

            var link = await _db.DocumentPersonLinks.SingleOrDefaultAsync(l => l.RecognitionId == recognition.Id, ct);
            // The person link moves only when the kept recognition has none, so the kept file
            // never ends up with two.
            if (link is not null && !await _db.DocumentPersonLinks.AnyAsync(l => l.RecognitionId == keptRecognition.Id, ct))
            {
                link.RecognitionId = keptRecognition.Id;
                link.UploadId = kept.Id;
            }
        }

        var keptHasId = await _db.WwftIdDocuments.AnyAsync(d => d.UploadId == kept.Id, ct);
        foreach (var id in await _db.WwftIdDocuments.Where(d => d.UploadId == copy.Id).ToListAsync(ct))
        {
            // Confirmed ID documents always move. Of the unconfirmed ones only the first moves,
            // and only if the kept file had none; the rest are removed with the copy.
            if (id.Status == WwftIdDocumentStatus.Confirmed || !keptHasId)
            {
                id.UploadId = kept.Id;
                keptHasId = true;
            }
        }

        // The kept file itself is excluded, so it can never become its own front side.
        foreach (var frontSide in await _db.Uploads.Where(u => u.IdFrontUploadId == copy.Id && u.Id != kept.Id).ToListAsync(ct))
            frontSide.IdFrontUploadId = kept.Id;
        if (kept.IdSide is null && copy.IdSide is not null)
        {
            kept.IdSide = copy.IdSide;
            kept.IdSideBy = copy.IdSideBy;
        }
        // The same self-pairing guard applies: a copy paired to the kept file does not pass that
        // pairing on.
        if (kept.IdFrontUploadId is null && copy.IdFrontUploadId is { } front && front != kept.Id)
        {
            kept.IdFrontUploadId = front;
            kept.IdPairBy = copy.IdPairBy;
        }

        // Staff's own choices win over the copy's.
        kept.UploadNoteId ??= copy.UploadNoteId;
        // A manual category on the copy wins over an automatic one on the kept file, but a manual
        // choice on the kept file is never replaced.
        if (!kept.CategoryManual && copy.CategoryManual && copy.Category is not null)
        {
            kept.Category = copy.Category;
            kept.CategoryManual = true;
        }
        if (kept.ClientCategory is null && copy.ClientCategory is not null)
        {
            kept.ClientCategory = copy.ClientCategory;
            kept.ClientCategoryNote = copy.ClientCategoryNote;
        }

        // Bulk intake rows that filed the copy let go of it.
        foreach (var row in await _db.BulkIntakeItems.Where(i => i.UploadId == copy.Id).ToListAsync(ct))
            row.UploadId = null;
    }

    private async Task<(Target? Target, string? Error)> ConnectAsync(Guid customerId, CancellationToken ct)
    {
        // A customer's documents are filed in the drive and folder recorded on
        // the customer; without a drive there, the connection's drive is used.
        var customer = await _db.Customers.AsNoTracking().Where(c => c.Id == customerId)
            .Select(c => new { c.SharePointDriveId, c.SharePointFolderItemId }).SingleAsync(ct);
        try
        {
            var cx = await _connector.ConnectAsync(ct, true);
            return (new Target(cx.Graph, customer.SharePointDriveId ?? cx.DriveId, customer.SharePointFolderItemId), null);
        }
        catch (GraphNotReadyException e)
        {
            return (null, e.Message);
        }
    }

    /// <summary>
    /// Moves the item to the recycle bin. With checkFolder and the company
    /// folder known, an item outside that folder is left in place. An item
    /// that is already gone counts as removed, so a re-run is harmless.
    /// </summary>
    private static async Task<SharePointRemoval> RemoveItemAsync(Target target, string itemId, bool checkFolder, CancellationToken ct)
    {
        var drive = target.Drive;
        var path = $"drives/{drive}/items/{Uri.EscapeDataString(itemId)}";
        JsonElement item;
        try
        {
            // The item is read first to get its parentReference for the folder check. A 404 here
            // means an earlier run or another user already removed it.
            item = await target.Graph.GetAsync($"{path}?$select=id,name,parentReference", ct);
        }
        catch (GraphException e) when (e.Status == HttpStatusCode.NotFound)
        {
            return SharePointRemoval.AlreadyGone;
        }
        // The folder clear passes checkFolder false because its items were listed from the company
        // folder itself.
        if (checkFolder && target.FolderId is not null
            && await DocumentFiling.PathInCompanyAsync(target.Graph, drive, target.FolderId, item, ct) is null)
            return SharePointRemoval.LeftOutsideFolder;
        try
        {
            await target.Graph.DeleteAsync(path, ct);
            return SharePointRemoval.RecycleBin;
        }
        catch (GraphException e) when (e.Status == HttpStatusCode.NotFound)
        {
            return SharePointRemoval.AlreadyGone;
        }
    }

    /// <summary>
    /// Removes the portal trace of one file — everything that exists because
    /// the file does.
    /// </summary>
    private async Task RemoveFromPortalAsync(Upload upload, CancellationToken ct)
    {
        // The recognition of this file and its figures go with it.
        var recognition = await _db.DocumentRecognitions.SingleOrDefaultAsync(r => r.UploadId == upload.Id, ct);
        if (recognition is not null)
        {
            var terms = await _db.TaxOverviewEntries.Where(e => e.RecognitionId == recognition.Id).ToListAsync(ct);
            _db.TaxOverviewEntries.RemoveRange(terms);
            _db.DocumentRecognitions.Remove(recognition);
        }

        // Uploads paired with this file as their front side lose the pairing.
        foreach (var frontSide in await _db.Uploads.Where(u => u.IdFrontUploadId == upload.Id).ToListAsync(ct))
        {
            frontSide.IdFrontUploadId = null;
            frontSide.IdPairBy = null;
        }

        // Confirmed ID documents stay without the file; the others go.
        foreach (var id in await _db.WwftIdDocuments.Where(d => d.UploadId == upload.Id).ToListAsync(ct))
        {
            if (id.Status == WwftIdDocumentStatus.Confirmed)
                id.UploadId = null;
            else
                _db.WwftIdDocuments.Remove(id);
        }

        // Request links of the file and of its upload session go; requests
        // answered by it go back to the staff to-do list unless another upload
        // still answers them or a note was left with them.
        var sessions = await _db.DocumentRequestUploads
            .Where(l => l.UploadId == upload.Id || l.UploadSessionId == upload.UploadSessionId)
            .ToListAsync(ct);
        // A confirmed request of the recognition is included even when no link row points at it,
        // so it can be reopened too.
        var requestIds = sessions.Select(l => l.RequestId).ToHashSet();
        if (recognition?.ConfirmedRequestId is { } confirmed)
            requestIds.Add(confirmed);
        _db.DocumentRequestUploads.RemoveRange(sessions);
        var requests = await _db.DocumentRequests
            .Where(r => r.CustomerId == upload.CustomerId && (requestIds.Contains(r.Id) || r.ReceivedUploadId == upload.Id))
            .ToListAsync(ct);
        foreach (var item in requests)
        {
            if (item.ReceivedUploadId == upload.Id)
                item.ReceivedUploadId = null;
            var linked = await _db.DocumentRequestUploads.AnyAsync(l => l.RequestId == item.Id && l.UploadId != null && l.UploadId != upload.Id, ct);
            // A request is reopened only when no other upload still answers it, no note was left,
            // and it was Received or Accepted. Other statuses keep their state.
            if (!linked && item.ReceivedNote is null
                && (item.Status == DocumentRequestStatus.Received || item.Status == DocumentRequestStatus.Accepted))
                await _requests.ReopenAsync(item, ct);
        }

        // The upload's session goes; its note too when no other upload uses it.
        var sessionId = upload.UploadSessionId;
        var session = await _db.UploadSessions.SingleOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session is not null)
            _db.UploadSessions.Remove(session);
        // The note is deleted only when no other upload shares it. Sessions that still reference
        // it are cleared first so no row points at a removed note.
        if (upload.UploadNoteId is { } ownNote && !await _db.Uploads.AnyAsync(u => u.UploadNoteId == ownNote && u.Id != upload.Id, ct))
        {
            foreach (var kept in await _db.UploadSessions.Where(s => s.UploadNoteId == ownNote).ToListAsync(ct))
                kept.UploadNoteId = null;
            if (await _db.UploadNotes.SingleOrDefaultAsync(n => n.Id == ownNote, ct) is { } note)
                _db.UploadNotes.Remove(note);
        }

        // The upload row goes last, after every row that refers to it has been removed or
        // detached.
        _db.Uploads.Remove(upload);
    }

    /// <summary>
    /// How many files a customer has and how much portal data hangs on them.
    /// Portal queries only, no SharePoint access.
    /// </summary>
    public async Task<CustomerFileCounts> CountAsync(Guid customerId, CancellationToken ct = default)
    {
        // These are IQueryable subqueries rather than loaded lists. They are inlined into each
        // count and run on the database server.
        var uploadIds = _db.Uploads.Where(u => u.CustomerId == customerId).Select(u => u.Id);
        var recognitionIds = _db.DocumentRecognitions.Where(r => r.CustomerId == customerId).Select(r => r.Id);
        // The counts are awaited one after another because a DbContext does not allow concurrent
        // queries.
        return new CustomerFileCounts(
            await _db.Uploads.CountAsync(u => u.CustomerId == customerId, ct),
            await _db.DocumentRecognitions.CountAsync(r => r.CustomerId == customerId, ct),
            await _db.TaxOverviewEntries.CountAsync(e => e.CustomerId == customerId && e.RecognitionId != null && recognitionIds.Contains(e.RecognitionId.Value), ct),
            await _db.WwftIdDocuments.CountAsync(d => d.CustomerId == customerId && d.Status != WwftIdDocumentStatus.Dismissed && uploadIds.Contains(d.UploadId!.Value), ct),
            await _db.DocumentRequests.CountAsync(r => r.CustomerId == customerId && (r.Status == DocumentRequestStatus.Received || r.Status == DocumentRequestStatus.Accepted)
                && (uploadIds.Contains(r.ReceivedUploadId!.Value) || _db.DocumentRequestUploads.Any(l => l.RequestId == r.Id && uploadIds.Contains(l.UploadId!.Value))), ct));
    }

    /// <summary>
    /// Deletes every file of the customer — portal and SharePoint — and
    /// reports each step into <paramref name="progress"/>. After the per-file
    /// loop whatever is left in the customer's company folder is cleared too;
    /// without a known folder only the files themselves are removed.
    /// </summary>
    public async Task DeleteAllAsync(Guid customerId, Guid? actorUserId, string actorName, FileDeletionProgress progress, CancellationToken ct = default)
    {
        // The ids are taken as a snapshot, oldest first. Each upload is reloaded later because it
        // may have vanished meanwhile; a missing one still advances Done.
        var ids = await _db.Uploads.Where(u => u.CustomerId == customerId).OrderBy(u => u.CompletedAt).Select(u => u.Id).ToListAsync(ct);
        // Total is set before connecting so progress shows the file count even when the run stops
        // at the SharePoint check.
        progress.Total = ids.Count;
        var (target, error) = await ConnectAsync(customerId, ct);
        // Without SharePoint the run stops only if some file is stored there. A customer with
        // portal-only files can still be cleared.
        if (target is null && await _db.Uploads.AnyAsync(u => u.CustomerId == customerId && u.SharePointItemId != "", ct))
        {
            progress.Error = "SharePoint is not available:";
            progress.ErrorDetail = error;
            return;
        }
        foreach (var id in ids)
        {
            // Each file in its own unit of work: a file that fails is counted
            // and the deletion continues.
            if (await _db.Uploads.SingleOrDefaultAsync(u => u.Id == id, ct) is { } upload)
            {
                // A file without an item id gets no target, so only its portal trace goes even
                // when SharePoint is connected.
                var result = await DeleteAsync(upload, string.IsNullOrEmpty(upload.SharePointItemId) ? null : target, actorUserId, actorName, ct);
                if (!result.Ok)
                {
                    progress.Failed++;
                    // Clearing the tracker drops the failed upload and any pending changes.
                    // Otherwise the next file's SaveChangesAsync would write them.
                    _db.ChangeTracker.Clear();
                }
                else
                {
                    if (result.SharePoint == SharePointRemoval.RecycleBin)
                        progress.Recycled++;
                    else if (result.SharePoint == SharePointRemoval.LeftOutsideFolder)
                        progress.LeftOutside++;
                }
            }
            progress.Done++;
        }

        // What is left in the customer's folder but is not a portal row goes
        // too. Re-listed for as long as something is removed — a new file can
        // land while the clear runs.
        var folderId = target?.FolderId;
        if (folderId is not null)
        {
            // The listing is capped at 200 children per call, so a large folder takes several
            // rounds. The limit of 50 rounds bounds the loop if new files keep arriving.
            for (var round = 0; round < 50; round++)
            {
                var folder = await target!.Graph.GetAsync($"drives/{target.Drive}/items/{Uri.EscapeDataString(folderId)}/children?$select=id,name&$top=200", ct);
                var children = folder.GetProperty("value").EnumerateArray().Select(c => c.GetProperty("id").GetString()!).ToList();
                if (children.Count == 0)
                    break;
                var removed = 0;
                foreach (var child in children)
                {
                    try
                    {
                        var removal = await RemoveItemAsync(target, child, checkFolder: false, ct);
                        progress.FolderItems++;
                        // An AlreadyGone result also counts as removed, since the item has left
                        // the folder.
                        removed++;
                        if (removal == SharePointRemoval.RecycleBin)
                            progress.Recycled++;
                    }
                    catch (GraphException e)
                    {
                        _logger.LogWarning("Clearing the folder of customer {CustomerId} failed: {Status} {Message}", customerId, e.Status, e.Message);
                        progress.Failed++;
                    }
                }
                // When every removal in a round failed, listing again would return the same items,
                // so the loop stops.
                if (removed == 0)
                    break;
            }
        }

        _audit.Add("customer.files_deleted", customerId, "Customer", customerId.ToString(),
            new { Deleted = progress.Total - progress.Failed, progress.FolderItems, progress.Failed, Sharepoint = progress.Recycled, progress.LeftOutside },
            actorUserId, actorName);
        // This save writes the summary audit entry; each file's own changes were already saved
        // inside DeleteAsync.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// FolderId is null when no company folder is recorded on the customer. Folder checks and the
    /// final folder clear are then skipped.
    /// </summary>
    private sealed record Target(GraphClient Graph, string Drive, string? FolderId);
}

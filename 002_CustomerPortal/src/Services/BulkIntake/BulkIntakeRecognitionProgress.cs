using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The bulk-intake progress banner. Persisted batches for the dashboard card:
/// every batch still approving, plus a batch that finished within
/// <see cref="ShownFor"/>, so the card can show a brief "done" banner before
/// it quietly disappears.
///
/// An item counts as processed once its recognition row is no longer pending
/// or running. Identity documents an owner has hidden are not counted.
/// </summary>
public class BulkIntakeRecognitionProgress
{
    public static readonly TimeSpan ShownFor = TimeSpan.FromDays(14);

    private readonly AppDbContext db;
    private readonly TimeProvider clock;

    public BulkIntakeRecognitionProgress(AppDbContext db, TimeProvider clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <summary>
    /// The progress card to show, summed over the customer's batches that are
    /// still approving or finished within <see cref="ShownFor"/>. The card
    /// points at the most recent of them (approved, else created). Null when
    /// there is none.
    /// </summary>
    public async Task<BulkRecognitionProgress?> ForCustomerAsync(Guid customerId, CancellationToken ct = default)
    {
        var since = clock.GetUtcNow() - ShownFor;

        var batches = await db.BulkIntakes.AsNoTracking()
            .Where(b => b.CustomerId == customerId
                     && (b.Status == BulkIntakeStatus.Approving
                         || b.Status == BulkIntakeStatus.ReadyForReview))
            // Project only the columns the card needs, never the entity.
            .Select(b => new { b.Id, b.Status, b.FinishedAt, b.ApprovedAt, b.CreatedAt })
            .ToListAsync(ct);
        // Approving batches are always kept. Other batches stay only while FinishedAt is unset or
        // no older than ShownFor, e.g. finished 13 days ago is shown and 15 days ago is dropped.
        var inFlight = batches
            .Where(b => b.Status == BulkIntakeStatus.Approving || b.FinishedAt is null || b.FinishedAt >= since)
            .ToList();
        // With no batch left to show, the banner is hidden rather than showing zeros.
        if (inFlight.Count == 0) return null;

        var ids = inFlight.Select(b => b.Id).ToList();
        // Filter in the query, but select just the status and upload id.
        var items = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => ids.Contains(i.BulkIntakeId) && i.Bucket == 0 && i.Sha256 != ""
                        // Items without a customer belong to the uploader's
                        // own context.
                        && (i.CustomerId == null || i.CustomerId == customerId)
                        && (i.Status == BulkItemStatus.Read
                            || i.Status == BulkItemStatus.Failed
                            || i.Status == BulkItemStatus.Filed
                            || i.Status == BulkItemStatus.FileFailed))
            .Select(i => new { i.Status, i.UploadId })
            .ToListAsync(ct);
        var filedIds = items
            .Where(i => i.Status == BulkItemStatus.Filed && i.UploadId is not null)
            .Select(i => i.UploadId!.Value).ToList();

        // One recognition row per upload — fold the group in memory rather
        // than a GroupBy query.
        var recognitions = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => filedIds.Contains(r.UploadId))
            .Select(r => new
            {
                r.UploadId,
                r.Status,
                Suggested = r.SuggestedRequestId != null,
                Confirmed = r.ConfirmedRequestId != null,
            })
            .ToListAsync(ct);
        // If several rows share an upload, only the first returned is used, so each filed upload
        // is counted once.
        var byUpload = recognitions
            .GroupBy(r => r.UploadId)
            .ToDictionary(g => g.Key, g => g.First());

        // WwftIdDocuments.UploadId is nullable, so the ids are lifted to Guid? for Contains to
        // match the column type.
        var nullableUploadIds = filedIds.Select(u => (Guid?)u).ToList();

        // Files an owner has hidden from the upgrade prompt: the page hides
        // them, so counting them here would disagree with the page the
        // banner leads to.
        var pairs = await IdDocumentSides.PairsAsync(db, [customerId], ct);
        var hidden = pairs.Hidden;
        var filedBuckets = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.CustomerId == customerId
                        && nullableUploadIds.Contains(d.UploadId)
                        && d.Status == WwftIdDocumentStatus.Confirmed)
            .Select(d => d.Id)
            .ToListAsync(ct);
        // Only confirmed identity documents from this customer's filed uploads count, minus the
        // ones an owner has hidden.
        var confirmedBatch = filedBuckets.Count(id => !hidden.Contains(id));

        var toConfirmUploads = (await RecognitionToConfirm.Query(db, customerId)
            .Where(r => filedIds.Contains(r.UploadId))
            .Select(r => r.UploadId)
            .ToListAsync(ct)).ToHashSet();

        // Each filed upload with an id lands in exactly one of processed or recognising.
        int processed = 0, recognising = 0, toConfirm = 0;
        foreach (var uploadId in filedIds)
        {
            var recognition = byUpload.GetValueOrDefault(uploadId);
            // An upload with no recognition row is counted as processed, the same as a finished
            // one; only a waiting or reading row counts as still recognising.
            if (recognition is not null
                && recognition.Status is RecognitionStatus.Waiting or RecognitionStatus.Reading)
            {
                recognising++;
            }
            else
            {
                processed++;
                // Only uploads whose recognition has settled can be waiting for confirmation, so
                // to-confirm is always a subset of processed.
                if (toConfirmUploads.Contains(uploadId)) toConfirm++;
            }
        }

        // Read and Failed both count as still being filed. FileFailed items are counted
        // separately in the last argument.
        var filing = items.Count(i => i.Status is BulkItemStatus.Read or BulkItemStatus.Failed);
        // A filed item without an upload has nothing left to recognise.
        processed += items.Count(i => i.Status == BulkItemStatus.Filed && i.UploadId is null);

        // The card links to the batch approved most recently, or created most recently when it has
        // no approval time. The list is non-empty here because of the earlier null return.
        return new BulkRecognitionProgress(
            inFlight.OrderByDescending(b => b.ApprovedAt ?? b.CreatedAt).First().Id,
            items.Count,
            processed,
            filing,
            recognising,
            toConfirm,
            confirmedBatch,
            items.Count(i => i.Status == BulkItemStatus.FileFailed));
    }
}

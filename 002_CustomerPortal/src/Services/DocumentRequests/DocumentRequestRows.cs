/*
 * Loads up to take document requests with their customer and person names, completed uploads and
 * batch title and period, then regroups the rows by batch. Requests are cut to take rows in the
 * database order, and the batch groups are then reordered in memory, so rows of one batch end up
 * next to each other.
 */
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Data;

public static class DocumentRequestRows
{
    /// <summary>
    /// Ranks statuses for batch ordering only: Received 0, Open 1, any other status 2, Cancelled 3.
    /// </summary>
    private static int Priority(DocumentRequestStatus s) => s switch
    {
        DocumentRequestStatus.Received => 0,
        DocumentRequestStatus.Open => 1,
        DocumentRequestStatus.Cancelled => 3,
        _ => 2,
    };

    public static async Task<List<DocumentRequestRow>> LoadAsync(
        AppDbContext db, IQueryable<DocumentRequest> requests, int take,
        CancellationToken ct = default, bool newestFirst = false)
    {
        // Take applies after this order, so it decides which requests are loaded; in the default
        // order, requests without a due date follow dated ones.
        var ordered = newestFirst
            ? requests.AsNoTracking().OrderByDescending(r => r.CreatedAt).ThenBy(r => r.SortOrder)
            : requests.AsNoTracking()
                .OrderBy(r => r.Status)
                .ThenBy(r => r.DueDate == null)
                .ThenBy(r => r.DueDate)
                .ThenByDescending(r => r.CreatedAt);

        var raw = await ordered.Take(take)
            .Select(r => new { Request = r, CustomerName = r.Customer.DisplayName, PersonName = r.Person == null ? null : r.Person.DisplayName })
            .ToListAsync(ct);

        var ids = raw.Select(r => r.Request.Id).ToList();
        // Only uploads with an UploadId count; the lookup returns an empty sequence for requests
        // that have none.
        var files = (await db.DocumentRequestUploads.AsNoTracking()
            .Where(u => ids.Contains(u.RequestId) && u.UploadId != null)
            .ToListAsync(ct))
            .OrderBy(u => u.CompletedAt)
            .ToLookup(u => u.RequestId);

        // Batch-Felder in EINEM batched Abruf auflösen.
        var batchIds = raw.Select(r => r.Request.BatchId).Distinct().ToList();
        var batches = await db.DocumentRequestBatches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => new { b.Title, b.PeriodKey }, ct);

        var groups = raw.GroupBy(r => r.Request.BatchId);
        // A group with no Open request that has a due date sorts after every group that has one,
        // since its date becomes DateOnly.MaxValue.
        var orderedGroups = newestFirst
            ? groups.OrderByDescending(g => g.Max(r => r.Request.CreatedAt))
            : groups
                .OrderBy(g => g.Min(r => Priority(r.Request.Status)))
                .ThenBy(g => g.Where(r => r.Request.Status == DocumentRequestStatus.Open).Min(r => r.Request.DueDate) ?? DateOnly.MaxValue)
                .ThenByDescending(g => g.Max(r => r.Request.CreatedAt));

        return orderedGroups
            .SelectMany(g => g
                .OrderBy(r => r.Request.SortOrder)
                .ThenBy(r => r.Request.Title, StringComparer.CurrentCultureIgnoreCase))
            .Select(x =>
            {
                // A missing batch leaves b null, giving a null title and period.
                batches.TryGetValue(x.Request.BatchId, out var b);
                return new DocumentRequestRow(x.Request, x.CustomerName, files[x.Request.Id].ToList(),
                    b?.Title, b?.PeriodKey, x.PersonName);
            })
            .ToList();
    }
}

using CustomerPortal.Data;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// Removes Uploads that are copies of a document we already have.
///
/// Three steps, in order:
///   1 for each Upload that recognition already hashed, copy that hash to the
///     Upload, so everything below can sort by content
///   2 hash what is left by downloading it
///   3 in each group of Uploads with the same customer, hash and person:
///     a copy that stands for another request than the one kept is not removed
///     the Upload to keep is, in order, the one a request points at,
///       one that something else is linked to, and the oldest one
///
/// Deletion is done by <see cref="DocumentDeletion.RemoveDuplicateAsync"/>.
/// </summary>
public partial class DuplicateUploadCleanup
{
    public const int DownloadsPerRun = 20;

    /// <summary>
    /// This is 1,073,741,824 bytes (1 GiB).
    /// </summary>
    public const long MaxDownloadBytes = 1L << 30;

    private readonly AppDbContext Db;
    private readonly GraphConnector Connector;
    private readonly DocumentDeletion Deletion;
    private readonly DuplicateCleanupSignal Signal;
    private readonly TimeProvider Clock;
    private readonly ILogger<DuplicateUploadCleanup> Logger;

    /// <summary>The time waited between one download and the next.</summary>
    public static TimeSpan DownloadPause { get; set; } = TimeSpan.FromSeconds(3);

    public DuplicateUploadCleanup(
        AppDbContext db,
        GraphConnector connector,
        DocumentDeletion deletion,
        DuplicateCleanupSignal signal,
        TimeProvider clock,
        ILogger<DuplicateUploadCleanup> logger)
    {
        Db = db;
        Connector = connector;
        Deletion = deletion;
        Signal = signal;
        Clock = clock;
        Logger = logger;
    }

    /// <summary>
    /// All Uploads, all customers: a copy is a copy for one customer.
    /// </summary>
    public async Task<DuplicateCleanupResult> RunAsync(CancellationToken ct = default)
    {
        var hashed = await FillFromRecognitionAsync(ct);
        var (downloaded, moreToDo) = await HashByDownloadAsync(ct);
        var (removed, left) = await RemoveDuplicatesAsync(ct);
        // The first figure counts Uploads hashed in this run, from recognition and by download
        // together.
        return new DuplicateCleanupResult(hashed + downloaded, removed, left, moreToDo);
    }

    /// <summary>
    /// Copies the hash recognition already computed for the document to the Upload.
    /// </summary>
    private async Task<int> FillFromRecognitionAsync(CancellationToken ct)
    {
        var hashed = 0;
        while (true)
        {
            var candidates = await Db.Uploads
                .Join(
                    Db.DocumentRecognitions,
                    u => u.Id,
                    r => r.UploadId,
                    (u, r) => new { u, r })
                .Where(j => !j.u.ContentSha256Verified && j.r.ContentSha256 != null)
                .Select(j => new { Upload = j.u, j.r.ContentSha256 })
                .Take(500)
                .ToListAsync(ct);
            // The loop ends once no unverified Upload has a recognition hash left.
            if (candidates.Count == 0) return hashed;

            foreach (var c in candidates)
            {
                c.Upload.ContentSha256 = c.ContentSha256;
                c.Upload.ContentSha256Verified = true;
            }
            await Db.SaveChangesAsync(ct);
            hashed += candidates.Count;

            // Clearing the tracker after each batch stops tracked Uploads from piling up over many
            // batches; saved rows no longer match the query, so the next Take(500) returns only
            // new ones.
            Db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Removes the copies in each group of Uploads with the same customer, hash and person.
    /// </summary>
    private async Task<(int Removed, int Left)> RemoveDuplicatesAsync(CancellationToken ct)
    {
        var groups = await Db.Uploads
            .Where(u => u.ContentSha256Verified && u.ContentSha256 != null)
            .GroupBy(u => new { u.CustomerId, u.ContentSha256 })
            .Where(g => g.Count() > 1)
            .Select(g => new { g.Key.CustomerId, g.Key.ContentSha256 })
            .ToListAsync(ct);

        var removed = 0;
        // This counts both the copies left for another request and the ones whose deletion failed.
        var left = 0;

        foreach (var key in groups)
        {
            // Ordering by CompletedAt, then Id, makes copies[0] the oldest, with a fixed choice on
            // equal times.
            var uploads = await Db.Uploads
                .Where(u => u.CustomerId == key.CustomerId && u.ContentSha256 == key.ContentSha256 && u.ContentSha256Verified)
                .OrderBy(u => u.CompletedAt)
                .ThenBy(u => u.Id)
                .ToListAsync(ct);

            // Uploads with a null PrivatePersonId form one group of their own; a person with a
            // single Upload here has nothing to remove.
            foreach (var perPerson in uploads.GroupBy(u => u.PrivatePersonId).Where(g => g.Count() > 1))
            {
                var (r, l) = await RemoveGroupAsync(perPerson.ToList(), ct);
                removed += r;
                left += l;
            }
            // The tracker is cleared per hash group, so entities touched by deletion are not
            // carried into the next group.
            Db.ChangeTracker.Clear();
        }

        if (removed > 0)
            Logger.LogInformation(
                "Duplicate clean-up: {Removed} copies removed, {Kept} kept because each stands for another request.",
                removed, left);

        return (removed, left);
    }

    private async Task<(int Removed, int Left)> RemoveGroupAsync(List<Upload> copies, CancellationToken ct)
    {
        // Most link columns hold a nullable UploadId and need Guid? values; DocumentPersonLinks
        // compares against the plain Guid.
        var ids = copies.ConvertAll(u => (Guid?)u.Id);
        var plainIds = copies.ConvertAll(u => u.Id);
        var requests = await Db.DocumentRequestUploads.AsNoTracking().Where(l => ids.Contains(l.UploadId))
            .Select(l => new { l.UploadId, l.RequestId }).ToListAsync(ct);
        var requestOf = requests.GroupBy(l => l.UploadId!.Value).ToDictionary(g => g.Key, g => g.Select(x => x.RequestId).ToHashSet());
        var wwft = await Db.WwftIdDocuments.AsNoTracking().Where(d => ids.Contains(d.UploadId)).Select(d => d.UploadId!.Value).ToListAsync(ct);
        var wwftLinked = await Db.DocumentPersonLinks.AsNoTracking().Where(l => plainIds.Contains(l.UploadId)).Select(l => l.UploadId).ToListAsync(ct);
        var received = await Db.DocumentRequests.AsNoTracking().Where(r => ids.Contains(r.ReceivedUploadId)).Select(r => r.ReceivedUploadId!.Value).ToListAsync(ct);
        var idFronts = await Db.Uploads.AsNoTracking().Where(u => ids.Contains(u.IdFrontUploadId)).Select(u => u.IdFrontUploadId!.Value).ToListAsync(ct);
        var linked = wwft.Concat(wwftLinked).Concat(received).Concat(idFronts)
            .Concat(copies.Where(IsLinkedByItself).Select(u => u.Id)).ToHashSet();

        // Kept, in this order of preference. Which request it stands for matters more
        // than it being the one the customer uploaded this time.
        var keep = copies.FirstOrDefault(u => requestOf.ContainsKey(u.Id))
                   ?? copies.FirstOrDefault(u => linked.Contains(u.Id))
                   ?? copies[0];
        // This is null when the kept Upload stands for no request; then every copy that stands for
        // a request is left.
        var keepRequest = requestOf.GetValueOrDefault(keep.Id);

        var removed = 0;
        var left = 0;

        foreach (var upload in copies.Where(u => u.Id != keep.Id))
        {
            // Different requests is one stakeholder sending the same document for two
            // different requests. Removing one can break the other.
            if (requestOf.TryGetValue(upload.Id, out var standsFor) && (keepRequest == null || !standsFor.IsSubsetOf(keepRequest)))
            {
                left++;
                continue;
            }

            var result = await Deletion.RemoveDuplicateAsync(upload, keep, ct);
            if (result.Ok)
            {
                removed++;
                continue;
            }
            left++;
            Logger.LogWarning("Duplicate upload {UploadId} not removed: {Error} {Detail}",
                upload.Id, result.Error, result.Detail);
        }

        return (removed, left);
    }

    /// <summary>
    /// A null customerId counts removals across all customers.
    /// </summary>
    public static Task<int> RemovedCountAsync(AppDbContext db, Guid? customerId = null, CancellationToken ct = default)
    {
        return db.AuditEvents
            .CountAsync(a => a.EventType == "upload.duplicate_removed" && (customerId == null || a.CustomerId == customerId), ct);
    }
}

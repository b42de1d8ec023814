namespace CustomerPortal.Services.BulkIntake;

using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

/// <summary>
/// The ZIP intake: upload it, read it, and get the documents per company/person into the uploads.
/// </summary>
public class BulkIntakeService
{
    private readonly AppDbContext db;
    private readonly BulkIntakeStorage storage;
    private readonly BulkIntakeSettingsStore settings;
    private readonly BulkIntakeSignal signal;
    private readonly UploadLocks locks;
    private readonly AuditLog audit;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;

    /// <summary>The ZIP is sent in parts of this size. The portal's limit must be at least as large.</summary>
    public const int ChunkSize = 10 * 1024 * 1024;

    public BulkIntakeService(AppDbContext db, BulkIntakeStorage storage, BulkIntakeSettingsStore settings,
        BulkIntakeSignal signal, UploadLocks locks, AuditLog audit, TimeProvider clock,
        IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.storage = storage;
        this.settings = settings;
        this.signal = signal;
        this.locks = locks;
        this.audit = audit;
        this.clock = clock;
        this.L = L;
    }

    /// <summary>How long the intake waits for an operator before it is rejected.</summary>
    public static readonly TimeSpan ReviewDeadline = TimeSpan.FromDays(30);

    /// <summary>The statuses during which the background job has work to do.</summary>
    public static readonly BulkIntakeStatus[] Active =
        [
            BulkIntakeStatus.Uploading,
            BulkIntakeStatus.Queued,
            BulkIntakeStatus.Unpacking,
            BulkIntakeStatus.Reading,
            BulkIntakeStatus.ReadyForReview,
            BulkIntakeStatus.Approving,
        ];

    /// <summary>The finished statuses.</summary>
    public static readonly BulkIntakeStatus[] Finished =
        [
            BulkIntakeStatus.Done,
            BulkIntakeStatus.Rejected,
            BulkIntakeStatus.Cancelled,
        ];

    /// <summary>
    /// What the operator sees: per company it manages, plus the ones it created itself. An upload
    /// without a company is only seen by its owner and administrators, until it is given one.
    /// </summary>
    public IQueryable<CustomerPortal.Data.BulkIntake> Visible(DocumentRequestViewer viewer, Guid userId)
    {
        if (viewer.SeesAll) return db.BulkIntakes;

        var mine = viewer.AccountManagerId;
        // The mine != null test sits inside the query, so a viewer without an account manager gets
        // an empty result, even for intakes it created itself.
        return db.BulkIntakes.Where(b => mine != null
            && (b.CreatedByUserId == userId
                || (b.CustomerId != null
                    && db.Customers.Any(c => c.Id == b.CustomerId && c.AccountManagerId == mine))));
    }

    /// <summary>One intake, if the viewer may see it.</summary>
    public async Task<CustomerPortal.Data.BulkIntake?> FindAsync(DocumentRequestViewer viewer, Guid userId, Guid id,
        CancellationToken ct = default)
    {
        return await Visible(viewer, userId).SingleOrDefaultAsync(b => b.Id == id, ct);
    }

    /// <summary>
    /// Starts a new intake and gives the operator the size limits. The body of the request is the
    /// ZIP itself, sent afterwards in parts of <see cref="ChunkSize"/>.
    /// </summary>
    public async Task<BulkStart> StartAsync(DocumentRequestViewer viewer, Guid userId, string userName,
        string requestedName, long size, Guid? customerId, Guid? accountManagerId,
        CancellationToken ct = default)
    {
        if (!viewer.SeesAll && viewer.AccountManagerId == null)
            throw new UploadException(403, L["Only owners, administrators and advisors can upload a company's ZIP."], "forbidden");

        var fileName = FileChecks.CleanName(requestedName);
        if (fileName == null || FileChecks.Extension(fileName) != ".zip")
            throw new UploadException(400, L["Choose a ZIP file."], "not_zip");

        var s = await settings.GetAsync(ct);
        if (size <= 0)
            throw new UploadException(400, L["The file is empty."], "empty");
        if (size > s.MaxZipBytes)
            throw new UploadException(413, L["The file is larger than the limit of {0}.", UploadService.FormatSize(s.MaxZipBytes)], "too_large");

        if (customerId is { } cid)
        {
            var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid, ct);
            // A company the viewer may not manage gets the same 404 as one that does not exist, so
            // the answer does not reveal that it exists.
            if (customer == null || !viewer.MayManage(customer.AccountManagerId))
                throw new UploadException(404, L["Company not found."], "no_company");
            // With a company, the advisor always comes from that company and any passed
            // accountManagerId is overwritten.
            accountManagerId = customer.AccountManagerId;
        }
        else
        {
            // Only a viewer who sees all may pick the advisor; everyone else is tied to their own
            // account manager, whatever accountManagerId was passed in.
            var mid = viewer.SeesAll ? accountManagerId : viewer.AccountManagerId;
            accountManagerId = mid;
            if (mid is not { } m || !await db.AccountManagers.AnyAsync(x => x.Id == m && x.IsActive, ct))
                throw new UploadException(400, L["Choose an advisor."], "no_manager");
        }

        // The same file sent again while the first attempt is still being uploaded: hand the
        // operator back the attempt that is there instead of a second copy.
        var existing = await db.BulkIntakes.SingleOrDefaultAsync(b =>
            b.CreatedByUserId == userId && b.Status == BulkIntakeStatus.Uploading
            && b.FileName == fileName && b.SizeBytes == size && b.CustomerId == customerId, ct);
        if (existing != null)
            return new BulkStart(existing.Id, existing.FileName, existing.SizeBytes, existing.BytesReceived, ChunkSize);

        // Unpacking needs room as well as the ZIP itself.
        var free = storage.FreeBytes();
        var needed = BulkIntakeStorage.NeededBytes(size);
        if (free < needed)
            throw new UploadException(507,
                L["Not enough free disk space on the portal's computer: this ZIP needs {0} free, and {1} is free. Free up space or ask the administrator.",
                    UploadService.FormatSize(needed), UploadService.FormatSize(free)],
                "disk_space");

        var now = clock.GetUtcNow();
        var b = new BulkIntake
        {
            Id = Guid.NewGuid(),
            CreatedByUserId = userId,
            CreatedByName = userName,
            CustomerId = customerId,
            AccountManagerId = accountManagerId,
            FileName = fileName,
            SizeBytes = size,
            Status = BulkIntakeStatus.Uploading,
            CreatedAt = now,
            UpdatedAt = now,
            TracksChanges = true,
        };
        // The folder and the empty file are made before the row is saved, so an intake in the
        // database always has a file to append to.
        Directory.CreateDirectory(storage.Folder(b.Id));
        // An empty file, so the first part can be appended without special-casing "no file yet".
        await File.WriteAllBytesAsync(storage.ZipPath(b.Id), [], ct);
        db.BulkIntakes.Add(b);
        audit.Add("bulk_intake.started", customerId, "BulkIntake", b.Id.ToString(),
            new { FileName = fileName, Size = size });
        await db.SaveChangesAsync(ct);
        return new BulkStart(b.Id, fileName, size, 0, ChunkSize);
    }

    /// <summary>Appends one part of the ZIP and tells the job about it once the whole file is there.</summary>
    public async Task<(long Received, bool Completed)> PutChunkAsync(Guid userId, Guid id, long offset,
        byte[] buffer, int length, CancellationToken ct = default)
    {
        // Only one part is written at a time.
        using var held = await locks.AcquireAsync(id, ct);

        var intake = await db.BulkIntakes.SingleOrDefaultAsync(b => b.Id == id && b.CreatedByUserId == userId, ct)
                     ?? throw new UploadException(404, L["This upload was not found."], "not_found");

        // A part arriving after the upload has left Uploading is not written; it reports the
        // received count and Completed = true unless the intake was cancelled, so a client that
        // re-sends the last part after the file is queued sees success rather than an error.
        if (intake.Status != BulkIntakeStatus.Uploading)
            return (intake.BytesReceived, intake.Status is not BulkIntakeStatus.Cancelled);

        await ChunkedUploads.AppendAsync(storage.ZipPath(id), intake.BytesReceived, intake.SizeBytes, offset,
            buffer, length, L, ct);

        var now = clock.GetUtcNow();
        intake.BytesReceived += length;
        intake.UpdatedAt = now;
        // Completion is equality, not "at least": AppendAsync is given the received count and the
        // total size, and the status only moves to Queued when the bytes exactly match the size
        // announced at start.
        var completed = intake.BytesReceived == intake.SizeBytes;
        if (completed) intake.Status = BulkIntakeStatus.Queued;
        await db.SaveChangesAsync(ct);

        // Woken only after SaveChangesAsync, so the job never looks for a Queued intake before the
        // Queued status is stored.
        if (completed) signal.Wake();
        return (intake.BytesReceived, completed);
    }

    /// <summary>
    /// Stops it. What is already filed stays filed; what is not is removed, together with the ZIP.
    /// </summary>
    public async Task CancelAsync(DocumentRequestViewer viewer, Guid userId, Guid id, CancellationToken ct = default)
    {
        // The job finishes a transfer inside the lock and stops there; so the cancel waits for that
        // transfer to end, and only then removes the file.
        using var held = await locks.AcquireAsync(id, ct);

        var intake = await FindAsync(viewer, userId, id, ct)
                     ?? throw new UploadException(404, L["This upload was not found."], "not_found");
        // Once approval has started, filed documents belong to their customers; cancelling then
        // would leave a batch half filed.
        if (intake.Status is BulkIntakeStatus.Done or BulkIntakeStatus.Approving)
            throw new UploadException(409, L["This intake is approved and can't be cancelled any more."], "approved");

        intake.Status = BulkIntakeStatus.Cancelled;
        intake.UpdatedAt = clock.GetUtcNow();
        intake.FinishedAt = intake.UpdatedAt;
        // Filed items keep their status so the documents already at their customer stay accounted
        // for; every other item becomes Deleted.
        await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == id && i.Status != BulkItemStatus.Filed)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.Status, BulkItemStatus.Deleted), ct);
        audit.Add("bulk_intake.cancelled", intake.CustomerId, "BulkIntake", id.ToString(),
            new { intake.FileName, intake.TotalItems });
        await db.SaveChangesAsync(ct);

        // The folder is removed only after the save, so a failed save leaves the files and the
        // Uploading/Reading state intact.
        storage.DeleteFolder(id);
    }

    /// <summary>Removes a banner for good, for the user it belongs to.</summary>
    public async Task HideBannerAsync(DocumentRequestViewer viewer, Guid userId, Guid id, CancellationToken ct = default)
    {
        var intake = await FindAsync(viewer, userId, id, ct);
        if (intake == null) return;
        // Only one user per intake can hide the banner; hiding it stores the status at that
        // moment, so a later status change can be compared against it.
        intake.BannerHiddenForUserId = userId;
        intake.BannerHiddenStatus = intake.Status;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Why the intake can't be deleted, or null if it can. <see cref="BulkIntakeStatus.Done"/> is
    /// missing on purpose: the documents stay at their customer, so deleting the batch is the point.
    /// </summary>
    public static string? WhyNotDeletable(BulkIntakeStatus status, IStringLocalizer L) => status switch
    {
        BulkIntakeStatus.Queued or BulkIntakeStatus.Unpacking or BulkIntakeStatus.Reading =>
            L["The portal is still reading this ZIP. Stop it first, then remove it."],
        BulkIntakeStatus.Approving =>
            L["The approved documents are being filed. Wait until that is done, then remove it."],
        _ => null,
    };

    /// <summary>
    /// Removes an intake in any status that allows it (see <see cref="WhyNotDeletable"/>). An intake
    /// with FileFailed items is refused without <paramref name="anyway"/>:
    /// those documents were never stored at all.
    /// </summary>
    public async Task DeleteAsync(DocumentRequestViewer viewer, Guid userId, Guid id, bool anyway = false,
        CancellationToken ct = default)
    {
        // Taken before reading the status: the background job holds the same lock around its open
        // transaction, so the status it sees here is the last one it wrote.
        using var held = await locks.AcquireAsync(id, ct);

        var intake = await FindAsync(viewer, userId, id, ct)
                     ?? throw new BulkIntakeException(L["This intake was not found."]);
        if (WhyNotDeletable(intake.Status, L) is { } why) throw new BulkIntakeException(why);
        if (!anyway)
        {
            // Without anyway, a single FileFailed item blocks the delete; those documents exist
            // only in this intake's folder.
            var notFiled = await NotFiledAsync([id], ct);
            var count = notFiled.GetValueOrDefault(id);
            if (count > 0) throw new BulkIntakeException(NotFiledText(count, L));
        }

        await RemoveAsync([intake], clearedList: false, ct);
    }

    /// <summary>
    /// Removes every finished intake the viewer can see, except those with documents that could not
    /// be filed. Returns how many were removed.
    /// </summary>
    public async Task<int> DeleteFinishedAsync(DocumentRequestViewer viewer, Guid userId,
        CancellationToken ct = default)
    {
        var intakes = await Visible(viewer, userId).AsNoTracking()
            .Where(b => Finished.Contains(b.Status))
            .ToListAsync(ct);
        if (intakes.Count == 0) return 0;

        var notFiled = await NotFiledAsync(intakes.ConvertAll(b => b.Id), ct);
        // Intakes with FileFailed items are kept, never removed in bulk; they can only go one at a
        // time with anyway.
        intakes.RemoveAll(b => notFiled.ContainsKey(b.Id));
        if (intakes.Count == 0) return 0;

        await RemoveAsync(intakes, clearedList: true, ct);
        return intakes.Count;
    }

    /// <summary>
    /// How many items of each of the intakes could not be filed. Intakes without such items are
    /// absent, so an absent key means "nothing left unfiled".
    /// </summary>
    public async Task<Dictionary<Guid, int>> NotFiledAsync(IReadOnlyCollection<Guid> intakeIds,
        CancellationToken ct = default)
    {
        return await db.BulkIntakeItems.AsNoTracking()
            .Where(i => intakeIds.Contains(i.BulkIntakeId) && i.Status == BulkItemStatus.FileFailed)
            .GroupBy(i => i.BulkIntakeId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count, ct);
    }

    public static string NotFiledText(int count, IStringLocalizer L)
        => L["{0} file(s) are not stored at the client yet.", count];

    /// <summary>Audits and removes the intakes along with their items, persons and changes.</summary>
    private async Task RemoveAsync(IReadOnlyList<CustomerPortal.Data.BulkIntake> intakes, bool clearedList, CancellationToken ct)
    {
        if (intakes.Count == 0) return;
        var ids = intakes.Select(b => b.Id).ToList();
        // Counts are read before anything is deleted so the audit entries can still name how many
        // files there were and how many were filed.
        var info = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => ids.Contains(i.BulkIntakeId))
            .GroupBy(i => i.BulkIntakeId)
            .Select(g => new
            {
                g.Key,
                Files = g.Count(),
                Filed = g.Count(i => i.Status == BulkItemStatus.Filed),
            })
            .ToDictionaryAsync(g => g.Key, ct);
        foreach (var b in intakes)
        {
            // An intake without items has no row here and is audited with 0 files and 0 filed.
            var row = info.GetValueOrDefault(b.Id);
            audit.Add("bulk_intake.deleted", b.CustomerId, "BulkIntake", b.Id.ToString(),
                new { b.FileName, Status = b.Status.ToString(), Files = row?.Files ?? 0, Filed = row?.Filed ?? 0, ClearedList = clearedList });
        }

        // The child rows use no cascade delete, so they are removed first.
        await db.BulkIntakeItems.Where(i => ids.Contains(i.BulkIntakeId)).ExecuteDeleteAsync(ct);
        await db.BulkIntakePersons.Where(p => ids.Contains(p.BulkIntakeId)).ExecuteDeleteAsync(ct);
        await db.BulkIntakeChanges.Where(c => ids.Contains(c.BulkIntakeId)).ExecuteDeleteAsync(ct);
        db.BulkIntakes.RemoveRange(intakes);
        await db.SaveChangesAsync(ct);
        // Folders go last, after the rows are gone, so a failed save never leaves rows pointing at
        // removed files.
        foreach (var id in ids) storage.DeleteFolder(id);
    }

    /// <summary>The intake, if the viewer may see it and it is ready for review.</summary>
    private async Task<CustomerPortal.Data.BulkIntake> ReviewableAsync(DocumentRequestViewer viewer, Guid userId, Guid id,
        CancellationToken ct)
    {
        var intake = await FindAsync(viewer, userId, id, ct)
                     ?? throw new BulkIntakeException(L["This intake was not found."]);
        if (intake.Status != BulkIntakeStatus.ReadyForReview)
            throw new BulkIntakeException(L["This intake can't be changed now."]);
        return intake;
    }

    /// <summary>
    /// Moves documents that were read or failed into another bucket and marks them as moved by staff
    /// (<see cref="BulkIntakeItem.BucketByStaff"/>). Returns how many items really changed.
    /// </summary>
    public async Task<int> MoveAsync(DocumentRequestViewer viewer, Guid userId, Guid id,
        IReadOnlyCollection<Guid> itemIds, BulkBucket bucket, CancellationToken ct = default)
    {
        await ReviewableAsync(viewer, userId, id, ct);
        // Only Read or Failed items can move, and items already in the target bucket are not
        // counted, so the return value is the number that really changed.
        var moved = await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == id && itemIds.Contains(i.Id) && i.Bucket != bucket
                && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed))
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.Bucket, bucket)
                .SetProperty(i => i.BucketByStaff, true), ct);
        // An item without a digest always stays in Not needed.
        await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == id && i.Sha256 == "" && i.Bucket != BulkBucket.NotNeeded)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.Bucket, BulkBucket.NotNeeded), ct);
        return moved;
    }

    /// <summary>
    /// Puts the whole intake with a company that already exists. Meant for a batch whose letters don't
    /// name a company at all (for example UWV), where the company is known from elsewhere.
    /// </summary>
    public async Task SetCompanyAsync(DocumentRequestViewer viewer, Guid userId, Guid id, Guid customerId,
        CancellationToken ct = default)
    {
        // The company may be set while the ZIP is still being read, unlike moving or assigning
        // items, which wait for ReadyForReview.
        var intake = await ReviewableOrReadingAsync(viewer, userId, id, ct);

        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null || !viewer.MayManage(customer.AccountManagerId))
            throw new BulkIntakeException(L["Company not found."]);

        intake.CustomerId = customerId;
        intake.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The wizard step an intake resumes at, set where staff left the wizard for another page.</summary>
    public async Task PinWizardStepAsync(Guid id, int step, CancellationToken ct = default)
    {
        await db.BulkIntakes.Where(b => b.Id == id).ExecuteUpdateAsync(s => s.SetProperty(b => b.WizardStep, step), ct);
    }

    /// <summary>
    /// Like <see cref="ReviewableAsync"/>, but the batch may still be in the process of being read.
    /// </summary>
    private async Task<CustomerPortal.Data.BulkIntake> ReviewableOrReadingAsync(DocumentRequestViewer viewer, Guid userId, Guid id,
        CancellationToken ct)
    {
        var intake = await FindAsync(viewer, userId, id, ct)
                     ?? throw new BulkIntakeException(L["This intake was not found."]);
        if (intake.Status is not (BulkIntakeStatus.Queued or BulkIntakeStatus.Unpacking
            or BulkIntakeStatus.Reading or BulkIntakeStatus.ReadyForReview))
            throw new BulkIntakeException(L["This intake can't be changed now."]);
        return intake;
    }

    /// <summary>
    /// Gives individual documents a company and a person of their own. The portal cannot always tell
    /// from a scan which company it belongs to, and the operator knows more than it does.
    /// </summary>
    public async Task AssignAsync(DocumentRequestViewer viewer, Guid userId, Guid id,
        IReadOnlyCollection<Guid> itemIds, Guid? customerId, Guid? personId,
        CancellationToken ct = default)
    {
        await ReviewableAsync(viewer, userId, id, ct);

        if (customerId is { } cid)
        {
            var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid, ct);
            if (customer == null || !viewer.MayManage(customer.AccountManagerId))
                throw new BulkIntakeException(L["Company not found."]);
        }
        // The person is checked only for existence; nothing ties it to the chosen company.
        if (personId is { } pid && !await db.Persons.AnyAsync(p => p.Id == pid, ct))
            throw new BulkIntakeException(L["Person not found."]);

        // A null customerId or personId clears that value on the items, and unknown item ids or
        // items of other intakes are skipped without error.
        await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == id && itemIds.Contains(i.Id))
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.CustomerId, customerId)
                .SetProperty(i => i.PersonId, personId), ct);
    }

    /// <summary>The operator approves the intake, and the filing goes ahead.</summary>
    public async Task ApproveAsync(DocumentRequestViewer viewer, Guid userId, string userName, Guid id,
        CancellationToken ct = default)
    {
        // Held so the status change does not race the background job.
        using var held = await locks.AcquireAsync(id, ct);

        var intake = await ReviewableAsync(viewer, userId, id, ct);

        // The filing won't start while a doubtful document is left.
        var counts = await CountsAsync(id, ct);
        if (counts.Doubt > 0)
            throw new BulkIntakeException(L["{0} file(s) are still in Doubt. Move them to Important or Not needed first.", counts.Doubt]);

        // Without a company on the intake, every Important item needs a company of its own; Not
        // needed items may stay without one.
        if (intake.CustomerId == null && await db.BulkIntakeItems
                .AnyAsync(i => i.BulkIntakeId == id && i.Bucket == BulkBucket.Important && i.CustomerId == null, ct))
            throw new BulkIntakeException(L["Choose the company first: create it from the KvK extract or choose an existing one."]);

        var now = clock.GetUtcNow();
        intake.Status = BulkIntakeStatus.Approving;
        intake.ApprovedAt = now;
        intake.ApprovedByUserId = userId;
        intake.ApprovedByName = userName;
        intake.UpdatedAt = now;
        audit.Add("bulk_intake.approved", intake.CustomerId, "BulkIntake", id.ToString(),
            new { Important = counts.Important, NotNeeded = counts.NotNeeded, counts.Total, UserName = userName });
        await db.SaveChangesAsync(ct);

        // The actual filing happens in the background service: the portal stays answerable while
        // hundreds of documents are being copied into their uploads.
        signal.Wake();
    }

    /// <summary>
    /// Puts the items that could not be filed on a Done batch back in the filing queue: a kept
    /// copy that was read can be filed now that the root cause is gone (storage recovered,
    /// reader's UnexpectedError after the portal was restarted, etc.).
    /// </summary>
    public async Task RetryFilingAsync(DocumentRequestViewer viewer, Guid userId, Guid id,
        CancellationToken ct = default)
    {
        using var held = await locks.AcquireAsync(id, ct);

        var intake = await FindAsync(viewer, userId, id, ct)
                     ?? throw new BulkIntakeException(L["This intake was not found."]);
        if (intake.Status != BulkIntakeStatus.Done)
            throw new BulkIntakeException(L["This intake can't be changed now."]);

        // Items go back to Read, the status the filing step picks up, and the batch returns to
        // Approving only when at least one item was reset.
        var reset = await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == id && i.Status == BulkItemStatus.FileFailed)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.Status, BulkItemStatus.Read), ct);
        if (reset == 0) return;

        intake.Status = BulkIntakeStatus.Approving;
        intake.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
        signal.Wake();
    }

    /// <summary>What the class overview of the intake shows.</summary>
    public sealed record Counts(int Important, int Doubt, int NotNeeded, int Total);

    public async Task<Counts> CountsAsync(Guid id, CancellationToken ct = default)
    {
        var rows = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == id && i.Status != BulkItemStatus.Pending)
            .GroupBy(i => i.Bucket)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct);
        int N(BulkBucket b) => rows.FirstOrDefault(r => r.Key == b)?.Count ?? 0;
        return new Counts(N(BulkBucket.Important), N(BulkBucket.Doubt), N(BulkBucket.NotNeeded), rows.Sum(r => r.Count));
    }

    /// <summary>
    /// The stored bytes of one item, for the operator to read — in the portal or after signing off.
    /// The permission is the one of the intake it comes from.
    /// </summary>
    public async Task<(BulkIntakeItem Item, byte[] Content)?> ReadItemAsync(DocumentRequestViewer viewer,
        Guid userId, Guid itemId, CancellationToken ct = default)
    {
        var item = await db.BulkIntakeItems.AsNoTracking().SingleOrDefaultAsync(i => i.Id == itemId, ct);
        // The item's own id is not enough: access follows the intake, and an item in an intake the
        // viewer can't see reads as absent.
        if (item == null || await FindAsync(viewer, userId, item.BulkIntakeId, ct) == null) return null;

        var path = storage.ItemPath(item.BulkIntakeId, item.Id);
        // Returns null when the file is gone, for example after a cancel removed the folder while
        // the row remained.
        if (!File.Exists(path)) return null;
        return (item, await File.ReadAllBytesAsync(path, ct));
    }

    /// <summary>Builds a form file around bytes that were never uploaded through it.</summary>
    public static IFormFile FormFile(string fileName, byte[] content)
        => new FormFile(new MemoryStream(content, false), 0, content.Length, "file", fileName)
        {
            Headers = new HeaderDictionary(),
            ContentType = "application/octet-stream",
        };
}

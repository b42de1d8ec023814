using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Uploads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Recognition.Training;

/// <summary>
/// Receives documents for training as chunked uploads. The rows are kept in the portal's
/// database, so an upload survives a restart. A single document is added while the request
/// that completed it waits. A ZIP is added by a background worker.
/// </summary>
public class TrainingUploads
{
    /// <summary>The size of the pieces an upload is sent in.</summary>
    public const int ChunkSize = 10 * 1024 * 1024;

    /// <summary>A broken or abandoned chunked upload is removed after this long, and with it its half-received file.</summary>
    public static readonly TimeSpan KeepUnfinished = TimeSpan.FromHours(24);

    /// <summary>A finished or failed upload is removed after a day: the outcome is its only point.</summary>
    public static readonly TimeSpan KeepFinished = TimeSpan.FromDays(1);

    /// <summary>10 GB: a dropped ZIP may weigh far more than a single document.</summary>
    public const long MaxZipBytes = 10 * 1024L * 1024 * 1024;

    private readonly AppDbContext db;
    private readonly TrainingStorage storage;
    private readonly TrainingService training;
    private readonly IDiskSpace disk;
    private readonly UploadLocks locks;
    private readonly TrainingUploadSignal signal;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly ILogger<TrainingUploads> logger;

    public TrainingUploads(AppDbContext db,
                           TrainingStorage storage,
                           TrainingService training,
                           IDiskSpace disk,
                           UploadLocks locks,
                           TrainingUploadSignal signal,
                           TimeProvider clock,
                           IStringLocalizer<SharedResource> L,
                           ILogger<TrainingUploads> logger)
    {
        this.db = db;
        this.storage = storage;
        this.training = training;
        this.disk = disk;
        this.locks = locks;
        this.signal = signal;
        this.clock = clock;
        this.L = L;
        this.logger = logger;
    }

    /// <summary>Room for the file itself, the documents unpacked from it for a moment, what is added and the rest of the database while it grows.</summary>
    public static long NeededBytes(long size) => size * 2 + 256L * 1024 * 1024;

    /// <summary>Whether a dropped file is a ZIP of documents rather than one document.</summary>
    public static bool IsZip(string fileName) => FileChecks.Extension(fileName) == ".zip";

    /// <summary>
    /// Queued or Adding: the upload is complete and waits for, or is in, the adding step.
    /// </summary>
    public static bool IsWorking(TrainingUploadStatus status)
        => status is TrainingUploadStatus.Queued or TrainingUploadStatus.Adding;

    /// <summary>Words how far the adding of an upload's documents has come.</summary>
    public string ProgressText(TrainingUpload upload)
        => upload.Total > 0
            ? L["Adding: {0} of {1}", upload.Processed, Math.Max(upload.Total, upload.Processed)].Value
            : L["Adding…"].Value;

    /// <summary>Returns one of the user's uploads, untracked.</summary>
    public Task<TrainingUpload?> FindAsync(Guid userId, Guid id, CancellationToken ct = default)
        => db.TrainingUploads.AsNoTracking().SingleOrDefaultAsync(u => u.Id == id && u.CreatedByUserId == userId, ct);

    /// <summary>Returns the user's uploads that are waiting to be added or are being added, oldest first.</summary>
    public Task<List<TrainingUpload>> WorkingAsync(Guid userId, CancellationToken ct = default)
        => db.TrainingUploads.AsNoTracking()
                             .Where(u => u.CreatedByUserId == userId
                                      && (u.Status == TrainingUploadStatus.Queued || u.Status == TrainingUploadStatus.Adding))
                             .OrderBy(u => u.CreatedAt)
                             .ToListAsync(ct);

    /// <summary>
    /// Starts an upload of one document or a ZIP, or resumes a matching one whose file is only
    /// partly received. A ZIP is held to its own, larger limit. An upload is taken only when the
    /// disk has room for it and for the documents unpacked from it.
    /// </summary>
    public async Task<TrainingUploadStart> StartAsync(Guid userId, string userName, string requestedName, long size, CancellationToken ct = default)
    {
        string fileName = FileChecks.CleanName(Path.GetFileName(requestedName ?? ""))
                          ?? throw new UploadException(400, L["Choose or drop one or more documents first."], "no_file");
        bool zip = IsZip(fileName);
        if (!zip && !TextExtractor.CanRead(fileName))
            throw new UploadException(400, L["{0}: not a document the portal reads.", fileName], "unsupported");
        if (size <= 0)
            throw new UploadException(400, L["The file is empty."], "empty");
        // 30 MB for a single document.
        long limit = zip ? MaxZipBytes : 30L * 1024 * 1024;
        if (size > limit)
            throw new UploadException(413, L["{0} is larger than the limit of {1}.", fileName, UploadService.FormatSize(limit)], "too_large");

        // Clearing stale uploads first frees their disk space before the free-space check below,
        // and drops abandoned rows so they are not picked up for resuming.
        await CleanUpAsync(ct);

        // Retrying the drop continues the half-received file rather than taking the disk for a
        // second copy. A row with no file behind it is not a file to resume.
        TrainingUpload? resumable = await db.TrainingUploads.AsNoTracking().FirstOrDefaultAsync(u => u.CreatedByUserId == userId
                                                                                            && u.Status == TrainingUploadStatus.Uploading
                                                                                            && u.FileName == fileName
                                                                                            && u.SizeBytes == size, ct);
        // A row whose file has gone would resume writing into nothing, so a new upload is started
        // instead.
        if (resumable is not null && File.Exists(storage.UploadPath(resumable.Id)))
            return new TrainingUploadStart(resumable.Id, resumable.FileName, resumable.SizeBytes, resumable.BytesReceived, ChunkSize);

        Directory.CreateDirectory(storage.UploadsFolder);
        long free = disk.FreeBytes(storage.UploadsFolder);
        // For a 30 MB document this asks for 30 × 2 + 256 = 316 MB free; for a full 10 GB ZIP
        // about 20.25 GB.
        long needed = NeededBytes(size);
        if (free < needed)
            throw new UploadException(507, L["Not enough free disk space on the portal's computer: this ZIP needs {0} free, and {1} is free. Free up space or ask the administrator.", UploadService.FormatSize(needed), UploadService.FormatSize(free)], "disk_space");

        DateTimeOffset now = clock.GetUtcNow();
        TrainingUpload upload = new()
        {
            Id = Guid.NewGuid(),
            CreatedByUserId = userId,
            CreatedByName = userName,
            FileName = TrainingService.Cut(fileName, 260),
            SizeBytes = size,
            Status = TrainingUploadStatus.Uploading,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // The empty file is made before the row is saved: a row in Uploading always has a file to
        // resume, and if the save fails, the unowned file is later removed by CleanUpAsync.
        await File.WriteAllBytesAsync(storage.UploadPath(upload.Id), [], ct);
        db.TrainingUploads.Add(upload);
        await db.SaveChangesAsync(ct);
        return new TrainingUploadStart(upload.Id, upload.FileName, size, 0, ChunkSize);
    }

    /// <summary>
    /// Writes a chunk at its place in the upload's file, one chunk of an upload at a time.
    /// When the last chunk arrives, a ZIP is left to the background worker. A single document
    /// is added before the answer is returned.
    /// </summary>
    public async Task<TrainingChunkResult> PutChunkAsync(Guid userId, Guid id, long offset, byte[] buffer, int length, CancellationToken ct = default)
    {
        using IDisposable held = await locks.AcquireAsync(id, ct);
        TrainingUpload upload = await db.TrainingUploads.SingleOrDefaultAsync(u => u.Id == id && u.CreatedByUserId == userId, ct)
                                ?? throw new UploadException(404, L["This upload was not found."], "not_found");
        // A chunk can arrive for an upload that is already complete.
        if (upload.Status != TrainingUploadStatus.Uploading)
            return new TrainingChunkResult(upload.BytesReceived, true, upload.Status);
        await ChunkedUploads.AppendAsync(storage.UploadPath(id), upload.BytesReceived, upload.SizeBytes,
            offset, buffer, length, L, ct);
        upload.BytesReceived += length;
        upload.UpdatedAt = clock.GetUtcNow();
        // Equality is enough only because AppendAsync is given the received and expected sizes and
        // is relied on to turn down a chunk that doesn't fit at that point.
        bool completed = upload.BytesReceived == upload.SizeBytes;
        if (completed)
            upload.Status = TrainingUploadStatus.Queued; // A document is added below; a ZIP waits for the worker
        await db.SaveChangesAsync(ct);
        if (!completed)
            return new TrainingChunkResult(upload.BytesReceived, false, upload.Status);

        if (IsZip(upload.FileName))
        {
            signal.Wake();
            return new TrainingChunkResult(upload.BytesReceived, true, TrainingUploadStatus.Queued);
        }

        // A single document is added while the client waits for this answer. The context is
        // cleared first, so the adding works from the rows as they are in the database.
        db.ChangeTracker.Clear();
        // CancellationToken.None: once the last chunk is in, the row is already Queued and nothing
        // would retry it, so the adding goes on even if the client hangs up.
        TrainingUploadStatus answer = await AddAsync(id, CancellationToken.None);
        return new TrainingChunkResult(upload.BytesReceived, true, answer);
    }

    public async Task CancelAsync(Guid userId, Guid id, CancellationToken ct = default)
    {
        using IDisposable held = await locks.AcquireAsync(id, ct);
        TrainingUpload upload = await db.TrainingUploads.SingleOrDefaultAsync(u => u.Id == id && u.CreatedByUserId == userId, ct)
                                ?? throw new UploadException(404, L["This upload was not found."], "not_found");
        // The adding can't be stopped halfway, so an upload in Adding is kept. A Queued one can
        // still be removed, since AddAsync's claim then finds no row and changes nothing.
        if (upload.Status == TrainingUploadStatus.Adding)
            throw new UploadException(409, L["The documents of this ZIP are being added; that can't be stopped any more."], "adding");
        db.TrainingUploads.Remove(upload);
        await db.SaveChangesAsync(ct);
        // The row is removed before its file, so a failed delete leaves only an unowned file that
        // CleanUpAsync later clears.
        DeleteFile(id);
    }

    /// <summary>
    /// Returns and removes the user's finished uploads among the given ones. The result holds
    /// what the successful uploads added, how many uploads failed, and the names of all of them.
    /// Each upload is reported once.
    /// </summary>
    public async Task<(TrainingAdded Added, int Failed, List<string> Names)> TakeResultsAsync(Guid userId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        List<TrainingUpload> done = await db.TrainingUploads.Where(u => ids.Contains(u.Id)
                                                                     && u.CreatedByUserId == userId
                                                                     && (u.Status == TrainingUploadStatus.Done || u.Status == TrainingUploadStatus.Failed)).ToListAsync(ct);
        List<TrainingUpload> succeeded = done.Where(u => u.Status == TrainingUploadStatus.Done).ToList();
        // Counts are added up over all successful uploads, but only the first ZIP error is
        // reported.
        TrainingAdded added = new(succeeded.Sum(u => u.Added), succeeded.Sum(u => u.Skipped),
                                  succeeded.Sum(u => u.Duplicates), succeeded.Any(u => u.Full),
                                  succeeded.Select(u => u.ZipError).FirstOrDefault(e => e is not null));
        // Removing the rows is what makes each result reported once; a second call with the same
        // ids finds nothing.
        db.TrainingUploads.RemoveRange(done);
        await db.SaveChangesAsync(ct);
        foreach (TrainingUpload upload in done)
            DeleteFile(upload.Id);
        return (added, done.Count(u => u.Status == TrainingUploadStatus.Failed), done.Select(u => u.FileName).ToList());
    }

    /// <summary>Adds the queued upload that has waited longest; returns false when none is queued.</summary>
    public async Task<bool> AddNextAsync(CancellationToken ct = default)
    {
        Guid? next = await db.TrainingUploads.AsNoTracking()
                                            .Where(u => u.Status == TrainingUploadStatus.Queued)
                                            .OrderBy(u => u.UpdatedAt)
                                            .Select(u => (Guid?)u.Id)
                                            .FirstOrDefaultAsync(ct);
        if (next is null)
            return false;
        await AddAsync(next.Value, ct);
        // The worker's context is long-lived; clearing it keeps each upload's entities from
        // building up across runs.
        db.ChangeTracker.Clear();
        return true;
    }

    /// <summary>
    /// Puts the uploads that were being added when the portal stopped back in the queue, so the
    /// worker takes them up again.
    /// </summary>
    public Task<int> ResetInterruptedAsync(CancellationToken ct = default)
        => db.TrainingUploads.Where(u => u.Status == TrainingUploadStatus.Adding)
                             .ExecuteUpdateAsync(s => s.SetProperty(u => u.Status, TrainingUploadStatus.Queued), ct);

    /// <summary>
    /// Claims a queued upload and adds the documents in its file. The outcome is kept on the
    /// upload's row and returned. An upload that was not claimed here keeps its status.
    /// </summary>
    private async Task<TrainingUploadStatus> AddAsync(Guid id, CancellationToken ct)
    {
        // Only one caller can move the upload from Queued to Adding.
        int claimed = await db.TrainingUploads.Where(u => u.Id == id && u.Status == TrainingUploadStatus.Queued)
                                              .ExecuteUpdateAsync(s => s.SetProperty(u => u.Status, TrainingUploadStatus.Adding)
                                                                        .SetProperty(u => u.UpdatedAt, clock.GetUtcNow()), ct);
        TrainingUpload? upload = await db.TrainingUploads.AsNoTracking().SingleOrDefaultAsync(u => u.Id == id, ct);
        // A row that was deleted meanwhile is answered as Failed, since there is nothing left to
        // report on.
        if (claimed == 0 || upload is null)
        {
            return upload?.Status ?? TrainingUploadStatus.Failed;
        }

        DateTimeOffset lastSaved = DateTimeOffset.MinValue;
        try
        {
            TrainingAdded added = await training.AddFileAsync(storage.UploadPath(id), upload.FileName, upload.CreatedByName,
                (done, total) =>
                {
                    DateTimeOffset now = clock.GetUtcNow();
                    // The first and the last count always; the ones between at most once a second.
                    if (done != 0 && done != total && now - lastSaved < TimeSpan.FromSeconds(1)) return;
                    lastSaved = now;
                    db.TrainingUploads.Where(u => u.Id == id)
                                      .ExecuteUpdate(s => s.SetProperty(u => u.Processed, done)
                                                           .SetProperty(u => u.Total, total)
                                                           .SetProperty(u => u.UpdatedAt, now));
                }, ct);
            await db.TrainingUploads.Where(u => u.Id == id)
                                    .ExecuteUpdateAsync(s => s.SetProperty(u => u.Status, TrainingUploadStatus.Done)
                                                              .SetProperty(u => u.Added, added.Added)
                                                              .SetProperty(u => u.Skipped, added.Skipped)
                                                              .SetProperty(u => u.Duplicates, added.Duplicates)
                                                              .SetProperty(u => u.Full, added.Full)
                                                              .SetProperty(u => u.ZipError, added.ZipError)
                                                              .SetProperty(u => u.UpdatedAt, clock.GetUtcNow()), CancellationToken.None);
            DeleteFile(id);
            return TrainingUploadStatus.Done;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Training upload {Id} could not be added.", id);
            // Entities the failed adding left tracked would otherwise go into a later SaveChanges
            // on this context.
            db.ChangeTracker.Clear();
            // CancellationToken.None makes sure the outcome is still written once the documents
            // are added or the attempt has failed, even if the caller has given up meanwhile.
            await db.TrainingUploads.Where(u => u.Id == id)
                                    .ExecuteUpdateAsync(s => s.SetProperty(u => u.Status, TrainingUploadStatus.Failed)
                                                              .SetProperty(u => u.UpdatedAt, clock.GetUtcNow()), CancellationToken.None);
            DeleteFile(id);
            return TrainingUploadStatus.Failed;
        }
    }

    /// <summary>
    /// Removes abandoned and long-finished uploads with their files, and files that no upload owns
    /// any more. Returns how many were removed.
    /// </summary>
    public async Task<int> CleanUpAsync(CancellationToken ct = default)
    {
        DateTimeOffset now = clock.GetUtcNow();
        DateTimeOffset unfinished = now - KeepUnfinished;
        DateTimeOffset finished = now - KeepFinished;
        // Queued and Adding uploads are never removed here, however old, so work in progress is
        // never lost.
        List<TrainingUpload> stale = await db.TrainingUploads.Where(u => (u.Status == TrainingUploadStatus.Uploading && u.UpdatedAt < unfinished)
                                                        || ((u.Status == TrainingUploadStatus.Done
                                                            || u.Status == TrainingUploadStatus.Failed) && u.UpdatedAt < finished)).ToListAsync(ct);
        foreach (TrainingUpload upload in stale)
        {
            // A half-received file is only removed between two chunks, never while one is being written.
            using (await locks.AcquireAsync(upload.Id, ct))
                DeleteFile(upload.Id);
        }
        db.TrainingUploads.RemoveRange(stale);
        await db.SaveChangesAsync(ct);
        int removed = stale.Count;

        // A file whose row is gone and that has been untouched long beyond any upload still growing.
        if (Directory.Exists(storage.UploadsFolder))
        {
            HashSet<Guid> known = (await db.TrainingUploads.AsNoTracking().Select(u => u.Id).ToListAsync(ct)).ToHashSet();
            foreach (string file in Directory.EnumerateFiles(storage.UploadsFolder).ToList())
            {
                // Only files named after a live upload id in "N" form are kept whatever their age;
                // any other file is removed once it is older than KeepUnfinished.
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out Guid id) && known.Contains(id))
                    continue;
                if (File.GetLastWriteTimeUtc(file) >= unfinished.UtcDateTime)
                    continue;
                TryDelete(file);
                removed++;
            }
        }
        return removed;
    }

    private void DeleteFile(Guid id) => TryDelete(storage.UploadPath(id));

    private static void TryDelete(string path)
    {
        // A file that is locked or already gone is left for a later cleanup and is not treated as
        // an error.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.VirusScan;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace CustomerPortal.Services.Recognition.Training;

public partial class TrainingService(
    AppDbContext db, TrainingStorage storage, RecognitionAnalyzer analyzer, BulkIntakeRuleService rules,
    AuditLog audit, TimeProvider clock, TrainingSignal signal, ILogger<TrainingService> logger,
    IOcrEngine ocr, UploadScan scan)
{
    // A file this large is not something a qualification document is.
    public const long MaxFileBytes = 30L * 1024 * 1024;

    // The queue is staff-driven, but must not grow without limit.
    public const int MaxQueue = 2000;

    // Unzipping and recognising can take minutes for a big bundle. This is
    // kept well below a request timeout, so a page holds a short batch.
    public const int ScanBatchFiles = 50;
    public const long ScanBatchBytes = 256L * 1024 * 1024;

    // Waiting this long, a file was not being looked at.
    public static readonly TimeSpan KeepUnhandled = TimeSpan.FromDays(30);

    // An ID document is thrown away this much sooner than anything else,
    // because its whole value was checking the type, and that is already
    // known by then.
    public static readonly TimeSpan KeepIdDocument = TimeSpan.FromDays(7);

    public static readonly TrainingStatus[] Open =
    [
        TrainingStatus.Waiting, TrainingStatus.Reading, TrainingStatus.Ready,
        TrainingStatus.Failed, TrainingStatus.IdDocument,
    ];

    /// <summary>
    ///     Adds staff's files. One file that will not unzip is counted and skipped; it
    ///     does not stop the rest.
    /// </summary>
    public async Task<TrainingAdded> AddAsync(
        IReadOnlyList<(string FileName, Stream Content)> files, string byName, CancellationToken ct = default)
    {
        Adder adder = await AdderAsync(byName, ct);
        foreach ((string path, Stream stream) in files)
        {
            // A name that cleans to nothing is stored as "document".
            string name = FileChecks.CleanName(Path.GetFileName(path)) ?? "document";
            if (FileChecks.Extension(name) == ".zip")
            {
                string folder = storage.NewTempFolder();
                try
                {
                    string zipPath = Path.Combine(folder, "upload.zip");
                    await using (FileStream target = File.Create(zipPath))
                    {
                        await stream.CopyToAsync(target, ct);
                    }

                    // The archive itself is scanned too, before anything is unpacked
                    // out of it. An encrypted or damaged bundle has nothing in it to scan.
                    await AddZipAsync(adder, zipPath, name, folder, null, ct);
                }
                finally
                {
                    TrainingStorage.DeleteFolder(folder);
                }

                continue;
            }

            byte[] content;
            using (MemoryStream memory = new())
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                bool tooLarge = false;
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    // Stops at the first read past 30 MiB; the rest of the stream is left unread
                    // and the file is counted as skipped.
                    if (total > MaxFileBytes)
                    {
                        tooLarge = true;
                        break;
                    }

                    memory.Write(buffer, 0, read);
                }

                if (tooLarge)
                {
                    adder.Skipped++;
                    continue;
                }

                content = memory.ToArray();
            }

            // An upload is scanned before it is stored. Refused is not
            // "not looked at", and the file never reaches OCR
            // or a viewer.
            ScanCheck check = await scan.CheckBytesAsync(content,
                new ScanSubject("training", name, null, null, byName), ct);
            if (!check.Allowed)
            {
                Refused(adder, check);
                continue;
            }

            adder.Add(name, content, null);
        }

        return await adder.FinishAsync(ct);
    }

    /// <summary>
    ///     Adds a file that is already on disk, without reading it into memory. A
    ///     bundle can be several gigabytes of scans, so the page comes here rather
    ///     than receiving the whole archive in one request.
    /// </summary>
    public async Task<TrainingAdded> AddFileAsync(
        string path, string fileName, string byName, Action<int, int>? progress = null, CancellationToken ct = default)
    {
        Adder adder = await AdderAsync(byName, ct);
        string name = FileChecks.CleanName(Path.GetFileName(fileName)) ?? "document";
        if (FileChecks.Extension(name) == ".zip")
        {
            string folder = storage.NewTempFolder();
            try
            {
                await AddZipAsync(adder, path, name, folder, progress, ct);
            }
            finally
            {
                TrainingStorage.DeleteFolder(folder);
            }
        }
        else if (new FileInfo(path).Length > MaxFileBytes)
        {
            adder.Skipped++;
        }
        else
        {
            // The same check as a file uploaded straight away.
            ScanCheck? check = await scan.CheckFileAsync(path,
                new ScanSubject("training", name, null, null, byName), ct);
            if (check is { Allowed: false })
            {
                Refused(adder, check);
            }
            else
            {
                adder.Add(name, await File.ReadAllBytesAsync(path, ct), null);
            }
        }

        return await adder.FinishAsync(ct);
    }

    private static void Refused(Adder adder, ScanCheck check)
    {
        adder.Skipped++;
        // A virus finding always replaces whatever code was recorded before. Any other refusal
        // keeps the first code already set, so one upload reports a single reason.
        adder.ZipError = check.Infected
            ? "virus_found"
            : adder.ZipError ?? check.Code;
    }

    private async Task AddZipAsync(
        Adder adder, string zipPath, string zipName, string folder, Action<int, int>? progress,
        CancellationToken ct)
    {
        // The archive is scanned before anything is unpacked from it. An
        // encrypted or damaged bundle has nothing inside it that could be.
        ScanCheck check = await scan.CheckFileAsync(zipPath,
            new ScanSubject("training", zipName, null, null, null), ct);
        if (!check.Allowed)
        {
            adder.ZipError = check.Code;
            return;
        }

        string files = Path.Combine(folder, "files");
        // Counting the entries takes a second pass over the archive, so it is
        // only done when there is a page to report it to.
        int total = progress == null ? 0 : BulkZip.CountFiles(zipPath);
        int done = 0;

        // The entries that have been unzipped but not scanned yet. They are
        // scanned together, a batch at a time.
        var waiting = new List<BulkZipEntry>();
        long waitingBytes = 0;
        progress?.Invoke(0, total);

        // Unpacked entries are stored under their entry id, not their own name, so two entries
        // with the same file name cannot overwrite each other.
        string Sidecar(BulkZipEntry entry) => Path.Combine(files, entry.Id.ToString("N"));
        void Step()
        {
            int n = ++done;
            // Without a page, total is 0, so the count done so far is reported as the total rather
            // than a total smaller than the count.
            progress?.Invoke(n, Math.Max(total, n));
        }

        void Flush()
        {
            if (waiting.Count == 0)
            {
                return;
            }

            // Flush runs inside the synchronous callback that Unpack calls for each entry, so it
            // waits on the scan here rather than awaiting it.
            BatchScan scanned = scan.CheckFolderAsync(files,
                    waiting.Select(e => (Sidecar(e), new ScanSubject("training", e.FileName, null, null, null))).ToList(), ct)
                .GetAwaiter().GetResult();
            foreach (BulkZipEntry entry in waiting)
            {
                string path = Sidecar(entry);
                try
                {
                    // A refusal of the whole batch refuses every entry in it, whether or not a
                    // given entry was named as infected.
                    ScanCheck? receipt = scanned.RefusedAll;
                    if (receipt is not null)
                    {
                        Refused(adder, receipt);
                    }
                    else if (scanned.Infected.Contains(path))
                    {
                        Refused(adder, new ScanCheck(false, "virus_found", null));
                    }
                    else
                    {
                        adder.Add(entry.FileName, File.ReadAllBytes(path), entry.Sha256);
                    }
                }
                finally
                {
                    // Each unpacked file goes from disk as soon as it is handled, whether it was
                    // added, refused or failed to read, so the temp folder never holds more than
                    // one batch.
                    DeleteIfExists(path);
                }

                Step();
            }

            waiting.Clear();
            waitingBytes = 0;
        }

        try
        {
            BulkZip.Unpack(zipPath, files, _ => true, ct, entry =>
            {
                // Refused or damaged entries are skipped here rather than left
                // for the folder scan to trip over later.
                if (!entry.Written || entry.Size > MaxFileBytes || !TextExtractor.CanRead(entry.FileName))
                {
                    adder.Skipped++;
                    DeleteIfExists(Sidecar(entry));
                    Step();
                    // Returning false tells Unpack to stop. Once the queue is full, the entries
                    // left in the archive are not unpacked at all.
                    return !adder.Full;
                }

                waiting.Add(entry);
                waitingBytes += entry.Size;
                // A batch is scanned at 50 files or at 256 MiB, whichever comes first. For
                // example, six 50 MiB scans reach 300 MiB and are scanned as a batch of six.
                if (waiting.Count >= ScanBatchFiles || waitingBytes >= ScanBatchBytes)
                {
                    Flush();
                }

                // One bundle fills the whole queue, so it stops at the same 2000
                // files as adding them one at a time.
                return !adder.Full;
            });
            // Scans whatever is left when the archive ends below both limits.
            Flush();
        }
        catch (BulkZipRejectedException ex)
        {
            adder.ZipError = ex.Code;
        }
        finally
        {
            // Anything already on disk goes even if the bundle turned out to be
            // unsafe part-way through.
            foreach (BulkZipEntry entry in waiting)
            {
                DeleteIfExists(Sidecar(entry));
            }
        }
    }

    private async Task<Adder> AdderAsync(string byName, CancellationToken ct)
    {
        // Hashes of every document in the table, in any status, are loaded once per upload. A file
        // already in the queue or kept as an example counts as a duplicate.
        var known = new HashSet<string>(
            await db.TrainingDocuments.AsNoTracking().Select(d => d.Sha256).ToListAsync(ct),
            StringComparer.Ordinal);
        // The open count is taken once and then kept up to date by Adder itself, so it holds for
        // every file in this upload.
        int open = await db.TrainingDocuments.AsNoTracking().CountAsync(d => Open.Contains(d.Status), ct);
        // Sequence carries on from the highest one stored, and it gives the reading order used by
        // ReadNextAsync.
        int sequence = await db.TrainingDocuments.AsNoTracking().MaxAsync(d => (int?)d.Sequence, ct) ?? 0;
        return new Adder(db, storage, clock, signal, audit, byName, open, known, sequence);
    }

    /// <summary>
    ///     Collects the files of one upload, saving them in batches, so one failed
    ///     save keeps what was already there.
    /// </summary>
    private sealed class Adder(
        AppDbContext db, TrainingStorage storage, TimeProvider clock, TrainingSignal signal,
        AuditLog audit, string byName, int open, HashSet<string> known, int sequence)
    {
        public const int BatchSize = 50;

        public int Added;
        public int Skipped;
        public int Duplicates;
        public bool Full;
        public string? ZipError;
        private int _unsaved;

        public void Add(string name, byte[] content, string? sha256)
        {
            // The full check comes first, so every file after the 2000th is counted as skipped and
            // sets Full, even a duplicate or an unreadable one.
            if (open >= MaxQueue)
            {
                Full = true;
                Skipped++;
                return;
            }

            // An empty file is skipped here as well as one that is too large or of a type that
            // cannot be read.
            if (content.Length == 0 || content.Length > MaxFileBytes || !TextExtractor.CanRead(name))
            {
                Skipped++;
                return;
            }

            // An entry unpacked from an archive arrives with its hash already known, so it is not
            // hashed a second time.
            string hash = string.IsNullOrEmpty(sha256)
                ? Convert.ToHexStringLower(SHA256.HashData(content))
                : sha256;
            // Add both checks the set and records the hash, so the same file twice within one
            // upload is also counted as a duplicate.
            if (!known.Add(hash))
            {
                Duplicates++;
                return;
            }

            var doc = new TrainingDocument
            {
                Id = Guid.NewGuid(),
                Sequence = ++sequence,
                FileName = TrainingService.Cut(name, 260),
                SizeBytes = content.Length,
                Sha256 = hash,
                Status = TrainingStatus.Waiting,
                CreatedAt = clock.GetUtcNow(),
                CreatedByName = byName,
            };
            // On disk first, so a crash cannot leave a queue entry with nothing
            // in it; at worst there is a file that nothing refers to.
            storage.SaveFile(doc.Id, content);
            db.TrainingDocuments.Add(doc);
            open++;
            Added++;
            // Saves after every 50 added files and wakes the worker, so reading can start before a
            // large bundle has finished adding.
            if (++_unsaved >= BatchSize)
            {
                db.SaveChanges();
                _unsaved = 0;
                signal.Wake();
            }
        }

        public async Task<TrainingAdded> FinishAsync(CancellationToken ct)
        {
            // The audit entry is added before the final save, so it is written in the same save as
            // the last partial batch.
            audit.Add("recognition.training_added", null, null, null,
                new { Added, Skipped, Duplicates, Full, ZipError }, null, byName);
            // Saves the remainder under 50 that the batch save in Add has not written yet.
            await db.SaveChangesAsync(ct);
            if (Added > 0)
            {
                signal.Wake();
            }

            return new TrainingAdded(Added, Skipped, Duplicates, Full, ZipError);
        }
    }

    /// <summary>
    ///     Takes one waiting file and reads it. Returns whether there was anything
    ///     to do, so the worker can stop or wait.
    /// </summary>
    public async Task<bool> ReadNextAsync(CancellationToken ct = default)
    {
        // The oldest waiting file is taken first, by Sequence rather than by time.
        Guid? id = await db.TrainingDocuments.AsNoTracking()
            .Where(d => d.Status == TrainingStatus.Waiting)
            .OrderBy(d => d.Sequence).Select(d => (Guid?)d.Id)
            .FirstOrDefaultAsync(ct);
        if (id is null)
        {
            return false;
        }

        await ReadAsync(id.Value, ct);
        // Clears tracked entities so the next file starts from fresh database values, and the
        // context does not grow across a long run.
        db.ChangeTracker.Clear();
        return true;
    }

    /// <summary>Put back any file that a stopped worker had not finished reading.</summary>
    public Task<int> ResetInterruptedAsync(CancellationToken ct = default) =>
        db.TrainingDocuments.Where(d => d.Status == TrainingStatus.Reading)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.Status, TrainingStatus.Waiting), ct);

    /// <returns>False if the file is gone (deleted) rather than unreadable.</returns>
    public async Task<bool> ReadAsync(Guid id, CancellationToken ct = default)
    {
        // Claims the file first: another pass over the same list could otherwise
        // be reading the same one at the same time.
        if (await db.TrainingDocuments.Where(d => d.Id == id && d.Status == TrainingStatus.Waiting)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.Status, TrainingStatus.Reading), ct) == 0)
        {
            // The file has been claimed by another pass, removed, or is no longer waiting.
            return false;
        }

        // The claim is an ExecuteUpdate, so the tracked copy that was loaded to
        // look at the file is out of date; it has to come back as written, or the
        // save below would write the old status straight back over it.
        TrainingDocument doc = await db.TrainingDocuments.SingleAsync(d => d.Id == id, ct);
        // SingleAsync can return an instance that is already tracked with old values. The reload
        // makes the status Reading, so the save below does not write Waiting back.
        await db.Entry(doc).ReloadAsync(ct);

        try
        {
            // A picture that was cut out or turned is read as it is shown now,
            // so the words that end up stored are where the words are, not
            // where they were when the file was uploaded sideways.
            byte[] content = await TurnedAsync(doc, storage.LoadFile(doc.Id)
                ?? throw new UnreadableFileException("missing", "The file is gone."), ct);
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The per-file limit cancels only the linked token. A timeout therefore matches the
            // filter below and fails this file, while a cancellation of ct itself escapes, leaving
            // the file in Reading for ResetInterruptedAsync.
            limit.CancelAfter(RecognitionLimits.MaxTimePerFile);
            RecognitionAnalysis analysis = await analyzer.AnalyseAsync(
                doc.FileName, content, ct: limit.Token);
            Apply(doc, analysis);
        }
        catch (UnreadableFileException ex)
        {
            Fail(doc, ex.ReasonCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A single bad file must not take the worker down with it. Logged by its
            // type alone: the message is not safe to write down, and neither is the
            // stack, which names the folder.
            logger.LogWarning(
                "Training document {Id} could not be read: {Type}", doc.Id, ex.GetType().Name);
            Fail(doc, "error");
        }

        // ReadAt is set whether reading succeeded or failed, so both count as finished for the
        // progress estimate's time window.
        doc.ReadAt = clock.GetUtcNow();
        try
        {
            // Not cancellable: by this point the analysis is done, and dropping the save would
            // leave the file stuck in Reading.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The file was removed while it was being read. Its words went
            // with it (they live beside it), so there is nothing left to
            // save, and writing them afresh would only bring back a file
            // that has been deleted on purpose.
            storage.DeleteAll(doc.Id);
            return false;
        }

        return true;
    }

    private void Fail(TrainingDocument doc, string code)
    {
        doc.Status = TrainingStatus.Failed;
        // Reason codes are cut to 40 characters.
        doc.ReasonCode = Cut(code, 40);
    }

    private void Apply(TrainingDocument doc, RecognitionAnalysis analysis)
    {
        ExtractedText text = analysis.Extracted;
        doc.Method = text.Method;
        doc.Pages = text.Pages;
        doc.ReadEngine = text.Engine is null ? null : Cut(text.Engine, 200);

        // An ID document is never kept as text: these are exactly the files that
        // must not sit in a queue as text anywhere.
        if (analysis.Type.Sensitive || analysis.Type.Type == "id-document")
        {
            MarkIdDocument(doc);
            return;
        }

        // Fewer than 10 letters counts as no usable text, and the analyser's own reason is used
        // when it has one.
        if (TextExtractor.Letters(text.Text) < 10)
        {
            Fail(doc, analysis.ReasonCode ?? "no_text");
            return;
        }

        doc.MayHoldBsn = LayoutVariants.MayHoldBsn(text.Text);
        var read = new TrainingRead
        {
            Text = LayoutVariants.WithoutBsn(text.Text),
            Pages = (text.Boxes ?? []).Select(WithoutBsn).ToList(),
            Facts = analysis.Type.Facts
                .Select(f => new DocumentFact(f.Key, LayoutVariants.WithoutBsn(f.Value))).ToList(),
            // Only the anchors are kept. "Woningcorporatie X" is a name and must
            // not appear in what an example is compared against.
            LearnedKeys = analysis.Learned?.Read.Keys.ToList() ?? [],
            Reasons = [.. analysis.Type.Reasons],
            Year = analysis.Type.Year,
        };
        SetFound(read, FoundEntities.Read(
            analysis.Type.Type, text.Text,
            analysis.Learned));
        storage.SaveRead(doc.Id, read);

        doc.DocumentType = analysis.Type.Type;
        // Confidence is stored only for a type the analyser knew; otherwise it is null rather than
        // a number.
        doc.TypeConfidence = analysis.Type.Known ? analysis.Type.Confidence : null;
        doc.TemplateId = analysis.Learned?.Template.Id;
        doc.MatchScore = analysis.Learned?.Score;
        // Ready is set only after the reading has been saved to storage.
        doc.Status = TrainingStatus.Ready;
        doc.ReasonCode = null;
    }

    private void MarkIdDocument(TrainingDocument doc)
    {
        // An ID is nobody's variant and the reading of it teaches nothing, so
        // anything left behind here would be kept without being wanted.
        storage.DeleteRead(doc.Id);
        doc.DocumentType = "id-document";
        doc.Status = TrainingStatus.IdDocument;
        doc.ReasonCode = "id_document";
        doc.MayHoldBsn = true;
    }

    /// <summary>the way the page shows the file: turned and cut, as a picture can be.</summary>
    public static PictureEdit EditOf(TrainingDocument doc) =>
        PictureEdit.From(doc.Turn, doc.CutX, doc.CutY, doc.CutW, doc.CutH, doc.Angle) ?? PictureEdit.None;

    /// <summary>Whether the file is a picture that can be edited at all.</summary>
    public static bool CanEdit(TrainingDocument doc) =>
        RecognitionWorker.CanEditPicture(doc.FileName);

    /// <summary>The file's content after its edit has been applied.</summary>
    public Task<byte[]> TurnedAsync(TrainingDocument doc, byte[] content, CancellationToken ct = default) =>
        RecognitionWorker.EditedAsync(ocr, doc.FileName, EditOf(doc), content, ct);

    /// <summary>The stored file as it is shown, or null when it is gone.</summary>
    public async Task<byte[]?> ContentAsReadAsync(TrainingDocument doc, CancellationToken ct = default)
    {
        byte[]? content = storage.LoadFile(doc.Id);
        return content is null ? null : await TurnedAsync(doc, content, ct);
    }

    /// <returns>
    ///     True when the click was recorded; false when the file is gone (already
    ///     handled, or removed from the list), which the page should say rather
    ///     than showing a turn that was saved on something that no longer exists.
    /// </returns>
    public Task<bool> TurnAsync(Guid id, int by, string? byName, CancellationToken ct = default) =>
        ChangeEditAsync(id, existing => existing.ThenTurn(by), byName, ct);

    public Task<bool> StraightenAsync(Guid id, double angle, string? byName, CancellationToken ct = default) =>
        ChangeEditAsync(id, existing => existing.WithAngle(angle), byName, ct);

    public Task<bool> EditAsync(Guid id, PictureEdit edit, string? byName, CancellationToken ct = default) =>
        ChangeEditAsync(id, _ => edit ?? PictureEdit.None, byName, ct);

    private async Task<bool> ChangeEditAsync(Guid id, Func<PictureEdit, PictureEdit> change, string? byName,
        CancellationToken ct)
    {
        TrainingDocument? doc = await db.TrainingDocuments.SingleOrDefaultAsync(d => d.Id == id, ct);
        // Only files still in the queue can be edited; Handled and Example files return false.
        if (doc is null || !Open.Contains(doc.Status))
        {
            // A file already handled is not something a view can still change,
            // and the explicit false lets the controller tell the page so.
            return false;
        }

        // This click can arrive after the file has already been read. A
        // successful turn then sends it back to be read again from the new
        // picture.
        bool read = doc.Status == TrainingStatus.Ready;
        PictureEdit edited = change(EditOf(doc));

        doc.Turn = edited.Turn;
        doc.CutX = edited.X;
        doc.CutY = edited.Y;
        doc.CutW = edited.W;
        doc.CutH = edited.H;
        doc.Angle = edited.Angle;
        if (read)
        {
            // The analysis file still shows the picture as it was read.
            storage.DeleteRead(doc.Id);
            // Back to Waiting, so ReadNextAsync picks it up again and reads the new picture.
            doc.Status = TrainingStatus.Waiting;
        }

        // Recorded in the audit as well as on the document, which only carries
        // the latest edit.
        audit.Add("recognition.training_edited", null, "TrainingDocument", doc.Id.ToString(),
            new
            {
                edited.Turn, edited.X, edited.Y, edited.W, edited.H, edited.Angle,
            }, null, byName);
        await db.SaveChangesAsync(ct);
        if (read)
        {
            // The worker is woken only after the save, so it cannot look before the Waiting status
            // is stored.
            signal.Wake();
        }
        return true;
    }

    /// <summary>
    ///     The outcome has gone out, so nothing about the file is kept: not the
    ///     file, and not the names and addresses that only a full reading had.
    /// </summary>
    public async Task HandedOverAsync(TrainingDocument doc, string? byName, CancellationToken ct = default)
    {
        // The files go before the status is saved; if the save fails, the row still points to a
        // file that is gone.
        storage.DeleteAll(doc.Id);
        doc.Status = TrainingStatus.Handled;
        doc.HandledAt = clock.GetUtcNow();
        doc.HandledByName = byName;
        await db.SaveChangesAsync(ct);
        await CleanUpAsync(ct);
    }

    private static PageBoxes WithoutBsn(PageBoxes page) =>
        page with { Words = page.Words.Select(w => w with { Text = LayoutVariants.WithoutBsn(w.Text) }).ToList() };

    /// <summary>The file to show: the one wanted, or the most recently looked at.</summary>
    /// <param name="id">The file to show, or null to pick the one most recently looked at.</param>
    /// <param name="onlyBy">Only this person's own upload: for a user without the right to sort training.</param>
    public async Task<TrainingDocument?> CurrentAsync(Guid? id, CancellationToken ct = default, string? onlyBy = null)
    {
        if (id is not null)
        {
            TrainingDocument? wanted = await Mine(db.TrainingDocuments.AsNoTracking(), onlyBy)
                .SingleOrDefaultAsync(d => d.Id == id, ct);
            if (wanted is not null)
            {
                return wanted;
            }
        }

        // The one being read comes first while work is running.
        TrainingDocument? reading = await Mine(db.TrainingDocuments.AsNoTracking(), onlyBy)
            .Where(d => d.Status == TrainingStatus.Reading)
            .OrderByDescending(d => d.ReadAt)
            .FirstOrDefaultAsync(ct);
        if (reading is not null)
        {
            return reading;
        }

        // Read-at time, not arrival order: a document read a moment ago is what
        // somebody would dispute, whatever order they were added in.
        return await Mine(db.TrainingDocuments.AsNoTracking(), onlyBy)
            .Where(d => d.Status != TrainingStatus.Handled)
            .OrderByDescending(d => d.ReadAt).ThenByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>True when the file was added by this person.</summary>
    public Task<bool> IsByAsync(Guid id, string? byName, CancellationToken ct = default) =>
        string.IsNullOrEmpty(byName)
            ? Task.FromResult(false)
            : db.TrainingDocuments.AnyAsync(d => d.Id == id && d.CreatedByName == byName, ct);

    /// <summary>The training queue: the documents still open, in the order they were added (at
    /// most 500), only this person's when <paramref name="onlyBy"/> is given.</summary>
    public Task<List<TrainingDocument>> QueueAsync(CancellationToken ct = default, string? onlyBy = null) =>
        Mine(db.TrainingDocuments.AsNoTracking(), onlyBy).Where(d => Open.Contains(d.Status))
            .OrderBy(d => d.Sequence).Take(500).ToListAsync(ct);

    private static IQueryable<TrainingDocument> Mine(IQueryable<TrainingDocument> q, string? onlyBy) =>
        onlyBy is null ? q : q.Where(d => d.CreatedByName == onlyBy);

    public async Task<TrainingProgress> ProgressAsync(TrainingDocument? current, CancellationToken ct = default,
        string? onlyBy = null)
    {
        var since = clock.GetUtcNow().AddHours(-24);
        int open = await Mine(db.TrainingDocuments.AsNoTracking(), onlyBy).CountAsync(d => Open.Contains(d.Status), ct);

        // ETA from the files read most recently.
        var times = await Mine(db.TrainingDocuments.AsNoTracking(), onlyBy)
            .Where(d => d.ReadAt >= since && d.ReadAt != null && (d.Method == "text" || d.Method == "ocr"))
            .OrderByDescending(d => d.ReadAt)
            .Select(d => d.ReadAt!.Value)
            .Take(50)
            .ToListAsync(ct);
        // The average gap between the newest and oldest of up to 50 reads. For example, 50 reads
        // spread over 490 seconds give 490 / 49 = 10 seconds each.
        double seconds = times.Count < 2
            ? 0
            : (times[0] - times[^1]).TotalSeconds / (times.Count - 1);

        int? etaSeconds = null;
        // Fewer than five reads give no pace at all, rather than an estimate drawn from one or two
        // files.
        double? across = times.Count < 5 ? null : seconds;

        // The remaining count covers the whole queue, so the pace is the whole
        // queue's pace and not just the file being read.
        if (current?.Status == TrainingStatus.Reading)
        {
            // A document takes as long as it takes, so the estimate grows with
            // the time the current one has already taken.
            TimeSpan waited = current.ReadAt is { } readAt ? clock.GetUtcNow() - readAt : TimeSpan.Zero;
            // With a pace of 10 seconds and a current file that has run for 30 seconds, each file
            // is estimated at max(10, 36) = 36 seconds. Without a pace, the per-file time limit is
            // used instead.
            double wait = Math.Max(across ?? RecognitionLimits.MaxTimePerFile.TotalSeconds,
                waited.TotalSeconds * 1.2);
            // The file being read is part of the open count, so it is taken off. Max keeps the
            // estimate at zero or more.
            etaSeconds = (int)Math.Ceiling(wait * Math.Max(0, open - 1));
        }
        else if (across is { } pace && open > 0)
        {
            // The per-file limit is a floor here, so the estimate never assumes files finish
            // faster than that limit allows.
            double wait = Math.Max(pace, RecognitionLimits.MaxTimePerFile.TotalSeconds);
            etaSeconds = (int)Math.Ceiling(wait * open);
        }

        return new TrainingProgress(open, times.Count, etaSeconds);
    }

    /// <summary>A file's words, without reopening the database entry.</summary>
    public TrainingRead? Read(Guid id) => storage.LoadRead(id);

    /// <summary>The file itself, for a preview.</summary>
    public byte[]? Content(Guid id) => storage.LoadFile(id);

    /// <summary>A file that has not been handled yet.</summary>
    public Task<TrainingDocument?> FindAsync(Guid id, CancellationToken ct = default) =>
        db.TrainingDocuments.AsNoTracking().SingleOrDefaultAsync(d => d.Id == id && d.Status != TrainingStatus.Handled, ct);

    /// <summary>Every variant, without the ID layouts.</summary>
    public async Task<List<RecognitionTemplate>> VariantsAsync(CancellationToken ct = default)
    {
        List<RecognitionTemplate> templates = await db.RecognitionTemplates
            .AsNoTracking().OrderBy(t => t.DocumentType).ThenBy(t => t.Variant ?? t.Name).ToListAsync(ct);
        return templates
            .Where(t => !IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson)))
            .ToList();
    }

    /// <summary>
    ///     What the file is, and which variant it belongs to. Exactly one of
    ///     <paramref name="variantId" /> and <paramref name="newVariant" /> names a
    ///     variant; neither leaves the file without one.
    /// </summary>
    /// <returns>The variant, whether recognition could use it, or a reason why not.</returns>
    public async Task<(RecognitionTemplate? Variant, bool Recognisable, string? Error)> ClassifyAsync(
        Guid id, string kind, Guid? variantId, string? newVariant, string? byName, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments.SingleOrDefaultAsync(d => d.Id == id, ct);

        // An ID document is never read, so it is marked as one straight away.
        if (kind == "id-document" && doc?.Status is TrainingStatus.Ready or TrainingStatus.Failed)
        {
            MarkIdDocument(doc);

            // Attributed to who is sorting it out.
            doc.ConfirmedType = kind;
            audit.Add("recognition.training_classified", null, "TrainingDocument", doc.Id.ToString(),
                new { Kind = kind, ByUser = true }, actor: byName);
            await db.SaveChangesAsync(ct);
            return (null, false, null);
        }

        var read = doc is null ? null : storage.LoadRead(doc.Id);
        if (doc is null || read is null || doc.Status != TrainingStatus.Ready)
        {
            // Any status other than Ready, or a reading that is gone, ends here without changing
            // anything.
            return (null, false, "state");
        }

        // An ID document has nothing of theirs to be taught from, and is never
        // handed to anyone, so it can only ever be "no".
        if (kind is null || !DocumentTypes.All.Contains(kind) || DocumentTypes.IsSensitive(kind))
        {
            return (null, false, "kind");
        }

        // "other" is stored as a template with no kind, so it can match any kind's variant check
        // below.
        string? kindOfTemplate = kind == "other" ? null : kind;

        RecognitionTemplate? template = null;
        bool created = false;
        DateTimeOffset now = clock.GetUtcNow();

        if (variantId is { } chosen)
        {
            template = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == chosen, ct);
            if (template is null || IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(template.IdsJson)) ||
                (template.DocumentType is not null && template.DocumentType != kindOfTemplate))
            {
                // A variant that is an ID layout, or one that belongs to a different kind, cannot
                // take this file.
                return (null, false, "variant");
            }

            // A variant that was saved without its kind picks one up from the
            // first example that is put under it, like anything else here does.
            template.DocumentType ??= kindOfTemplate;
        }
        else if (newVariant is not null)
        {
            string name = newVariant.Trim();
            if (name.Length == 0)
            {
                return (null, false, "name");
            }

            template = new RecognitionTemplate
            {
                Id = Guid.NewGuid(),
                Name = Cut(name, 200),
                Variant = Cut(name, 100),
                DocumentType = kindOfTemplate,
                LabelsJson = "[]",
                CreatedAt = now,
            };
            db.RecognitionTemplates.Add(template);
            created = true;
        }

        Guid? before = doc.VariantId;
        // Moving the file to another variant, or to none, takes it out of the old variant's
        // example list first.
        if (before is { } beforeId && (template is null || beforeId != template.Id))
        {
            RecognitionTemplate? old = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == beforeId, ct);
            if (old is not null)
            {
                var ids = LearnedLayouts.ParseJson<Guid>(old.ExamplesJson);
                if (ids.Remove(doc.Id))
                {
                    old.ExamplesJson = JsonSerializer.Serialize(ids);
                    // The count is clamped at zero, and it only goes down when the id was really
                    // in the list.
                    old.Examples = Math.Max(0, old.Examples - 1);
                }
            }
        }

        var recognisable = true;
        if (template is not null)
        {
            recognisable = AddExample(template, doc, read, now, byName);
        }

        doc.ConfirmedType = kind;
        doc.VariantId = template?.Id;

        // The reading is redone against what an example is supposed to be,
        // rather than leaving a number behind that nothing actually found.
        Reread(doc, read, template, kind);
        storage.SaveRead(doc.Id, read);

        audit.Add("recognition.training_classified", null, "TrainingDocument", doc.Id.ToString(),
            new { Kind = kind, Variant = template?.Variant ?? template?.Name, template?.Id, Created = created, template?.Examples });
        await db.SaveChangesAsync(ct);
        return (template, recognisable, null);
    }

    // Adds the file's layout to the variant, and says whether the variant now
    // has enough to be recognised by.
    private static bool AddExample(RecognitionTemplate template, TrainingDocument doc,
        TrainingRead read, DateTimeOffset now, string? byName)
    {
        // A person's name or address often comes back as the first lines
        // of the document, which is exactly what a layout's own words are taken
        // from. Without this, one person's letter becomes the stamp that every
        // letter needs before it will be read as theirs.
        // The fingerprint uses its own boxes: a form's numbers and addresses
        // belong to the sender and the client while the words around them do
        // not change, so the numbers have to leave the filter.
        HashSet<string> personalWords = LayoutVariants.PersonalWords(
            read.Facts.Select(f => f.Value).Concat(read.Expected.Values).Concat(PersonalValues(read)));
        (List<string> ids, List<string> words) = LearnedLayouts.Fingerprint(
            read.Text, read.Pages.Count == 0 ? null : read.Pages);
        var safeIds = LayoutVariants.SafeIds(ids);
        var safeWords = LayoutVariants.WithoutPersonal(words, personalWords);
        var labels = LayoutVariants.WithoutPersonal(LayoutVariants.Labels(read.Text), personalWords);
        List<Guid> examples = LearnedLayouts.ParseJson<Guid>(template.ExamplesJson);
        if (!examples.Contains(doc.Id))
        {
            bool first = examples.Count == 0;

            // A bank's header differs between its accounts, so the words an account's
            // letters really share are whatever is the same again in the next one,
            // and what the first example alone happened to carry drops away.
            var current = LearnedLayouts.ParseJson<string>(template.HeaderWordsJson);
            var shared = current.Intersect(safeWords).ToList();
            // The first example sets the header words. After that, only the words shared with this
            // one are kept, and only when at least three are shared; otherwise the earlier set
            // stays. For example, with 2 words in common the set is left as it was.
            template.HeaderWordsJson = JsonSerializer.Serialize(first ? safeWords : shared.Count >= 3 ? shared : current);
            template.LabelsJson = JsonSerializer.Serialize(LayoutVariants.Merge(
                LearnedLayouts.ParseJson<string>(template.LabelsJson), labels, first || template.LabelsJson is null or "[]"));
            template.IdsJson = JsonSerializer.Serialize(LearnedLayouts.ParseJson<string>(template.IdsJson)
                .Union(safeIds).Take(30).ToList());
            examples.Add(doc.Id);
            // Only the last 200 example ids are kept in the list.
            template.ExamplesJson = JsonSerializer.Serialize(examples.TakeLast(200).ToList());
            // The count never goes down when the list is trimmed, so it can be higher than the 200
            // ids stored.
            template.Examples = Math.Max(template.Examples + 1, examples.Count);
        }

        template.TrainedAt = now;
        template.UpdatedAt = now;
        template.UpdatedByName = byName;
        // Recognisable means at least one id, two header words or three labels. OverviewAsync uses
        // the same rule.
        return LearnedLayouts.ParseJson<string>(template.IdsJson).Count > 0
               || LearnedLayouts.ParseJson<string>(template.HeaderWordsJson).Count >= 2
               || LearnedLayouts.ParseJson<string>(template.LabelsJson).Count >= 3;
    }

    private void Reread(TrainingDocument doc, TrainingRead read, RecognitionTemplate? template, string kind)
    {
        string? type = kind == "other" ? null : kind;
        // The current year is passed to the detection, alongside the type staff confirmed.
        var detection = DocumentTypes.Detect(read.Text, doc.FileName, clock.GetUtcNow().Year, forcedType: type);
        var facts = detection.Facts
            .Select(f => new DocumentFact(f.Key, LayoutVariants.WithoutBsn(f.Value))).ToList();
        int? year = detection.Year;
        var keys = new List<string>();
        IReadOnlyList<BlockRead> tables = Array.Empty<BlockRead>();

        // What the variant is taught about is read again as well, and merged
        // into what the kind's own reading found: a bank statement's balances
        // and dates are the statement's, and the number at "Rekeningnummer:"
        // is this account's.
        if (template is not null && read.Pages.Count > 0)
        {
            LearnedRead learned = LearnedLayouts.Read(
                LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson), read.Pages,
                LearnedLayouts.ParseJson<TemplateBlock>(template.BlocksJson));
            tables = learned.Blocks;
            // A year from the learned reading wins over the year from detection.
            year = learned.Year ?? year;
            foreach (KeyValuePair<string, string> item in learned.Facts)
            {
                (string key, string fact) = item;
                LearnedLayoutService.Merge(facts, key, LayoutVariants.WithoutBsn(fact), year);
            }

            keys.AddRange(learned.Keys);

            // Numbers taught on a block's columns join the rows, so the totals
            // row is compared against the table instead of carried unchecked.
            AccountFacts.MergeInto(facts, AccountFacts.FromBlocks(tables, year));
        }

        // What staff confirmed by hand outranks either reading, whichever of
        // them it was taught from.
        foreach ((string key, string value) in read.Expected)
        {
            // NumberStyles.None accepts digits only, so a year typed with a sign, spaces or
            // separators is not used as the year.
            if (key == "year" && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int taught))
            {
                year = taught;
            }
            else if (key != "year")
            {
                LearnedLayoutService.Merge(facts, key, value, year);
            }
        }

        read.Facts = facts;
        read.Year = year;
        read.LearnedKeys = keys;
        read.Reasons = [.. detection.Reasons];
        SetFound(read, FoundEntities.Read(type, read.Text, tables,
            template?.Variant is not null));

        doc.DocumentType = kind;
        // A type staff confirmed is stored with a fixed confidence of 95, and "other" has none.
        doc.TypeConfidence = kind == "other" ? null : 95;
    }

    /// <summary>
    ///     Teaches the variant where a field's value sits, from the words staff
    ///     selected on a page.
    /// </summary>
    public async Task<(string? Key, string? Value, RecognitionTemplate? Variant, string? Error)> TeachAsync(
        Guid id, string fieldKey, int pageNumber, IReadOnlyList<int> valueWords, IReadOnlyList<int>? labelWords,
        string? byName, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.Ready, ct);
        TrainingRead? read = doc is null ? null : storage.LoadRead(doc.Id);
        if (doc is null || read is null)
        {
            return (null, null, null, "nothing");
        }

        RecognitionTemplate? template = doc.VariantId is { } variant
            ? await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == variant, ct)
            : null;
        if (template is null)
        {
            return (null, null, null, "variant");
        }

        // An ID field is never taught, whatever key the page sends.
        TeachField? teachField = IdLayouts.Field(fieldKey) is not null
            ? null
            : LearnedLayouts.Fields.FirstOrDefault(f => f.Key == fieldKey);
        PageBoxes? page = read.Pages.FirstOrDefault(p => p.Number == pageNumber);
        if (teachField is null || page is null || valueWords.Count == 0)
        {
            // With no page or no word there is nothing to choose between.
            return (null, null, null, "nothing");
        }

        var highlighted = LearnedLayouts.SelectedText(page, valueWords);
        string? value = LearnedLayouts.ValueOf(teachField, highlighted);

        // A field's own check can pass for a value with a separator, because
        // those count as part of it. Nothing of that kind is ever an address,
        // so it is never stored, whatever was selected.
        if (value is null || value.Contains('•'))
        {
            // The field's kind is given back as the error when the value does not fit it; a value
            // containing a separator is reported as "nothing".
            return (null, null, null, value is null ? teachField.Kind : "nothing");
        }

        TemplateField rule = LearnedLayouts.Learn(teachField.Key, page, valueWords, labelWords);
        Learn(doc, read, template, teachField, value, rule, byName);

        await db.SaveChangesAsync(ct);
        return (teachField.Key, value, template, null);
    }

    /// <summary>
    ///     The value staff dragged round, on the page they saw it on. The label is
    ///     found from the anchors the rest of this variant already has, so what is
    ///     learned is the same kind of rule word selection produces.
    /// </summary>
    public async Task<(string? Key, string? Value, RecognitionTemplate? Variant, string? Error)> TeachBoxAsync(
        Guid id, string fieldKey, int pageNumber, TeachBoxArea box, string? text, string? byName,
        CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.Ready, ct);
        TrainingRead? read = doc is null ? null : storage.LoadRead(doc.Id);
        if (doc is null || read is null)
        {
            return (null, null, null, "nothing");
        }

        RecognitionTemplate? template = doc.VariantId is { } variant
            ? await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == variant, ct)
            : null;
        if (template is null)
        {
            return (null, null, null, "variant");
        }

        TeachField? field = TeachBox.Field(fieldKey);
        TemplateField? rule = TeachBox.Rule(fieldKey, pageNumber, box);
        if (field is null || rule is null)
        {
            return (null, null, null, "nothing");
        }

        string? value = TeachBox.Value(field, text);
        if (value is null || value.Contains('•'))
        {
            return (null, null, null, value is null ? field.Kind : "nothing");
        }

        Learn(doc, read, template, field, value, rule, byName);
        await db.SaveChangesAsync(ct);

        return (field.Key, value, template, null);
    }

    /// <summary>Shared between word selection and a box.</summary>
    private void Learn(
        TrainingDocument doc, TrainingRead read, RecognitionTemplate template, TeachField field,
        string value, TemplateField rule, string? byName)
    {
        // One rule per field: teaching it again replaces what was there, so two
        // rules cannot disagree about what the same kind of address is.
        List<TemplateField> fields = [.. LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson)
            .Where(f => f.Key != rule.Key), rule];
        // Later rules are appended after the ones that remain, so the rule just taught is always
        // last in the list.
        template.FieldsJson = JsonSerializer.Serialize(fields);
        DateTimeOffset now = clock.GetUtcNow();
        template.TrainedAt = now;
        template.UpdatedAt = now;
        template.UpdatedByName = byName;

        // The value being taught is taken out of the layout's own words, so a
        // print of the same statement whose client or year changes still matches
        // the variant. The fingerprint is what tells two statements apart and a
        // value may not feed it.
        HashSet<string> valueWords = LayoutVariants.PersonalWords([value]);
        template.HeaderWordsJson = JsonSerializer.Serialize(
            LayoutVariants.WithoutPersonal(LearnedLayouts.ParseJson<string>(template.HeaderWordsJson), valueWords));
        // A null label list stays null rather than becoming an empty list.
        if (template.LabelsJson is not null)
        {
            template.LabelsJson = JsonSerializer.Serialize(
                LayoutVariants.WithoutPersonal(LearnedLayouts.ParseJson<string>(template.LabelsJson), valueWords));
        }

        // Shown immediately as well: recognition only sees it once it is saved and
        // the file is read again.
        read.Expected[field.Key] = value;
        if (field.Key == "year")
        {
            read.Year = int.Parse(value, CultureInfo.InvariantCulture);
        }
        else
        {
            LearnedLayoutService.Merge(read.Facts, field.Key, value, read.Year);
        }

        if (!read.LearnedKeys.Contains(field.Key))
        {
            read.LearnedKeys.Add(field.Key);
        }

        storage.SaveRead(doc.Id, read);
        audit.Add("recognition.training_taught", null, "TrainingDocument", doc.Id.ToString(),
            new { Key = field.Key, rule.Anchor, rule.Where, Variant = template.Variant ?? template.Name, Template = template.Id });
    }

    /// <summary>Saves what the whole review did.</summary>
    /// <returns>Taught, confirmed, checked absent, and any that needed re-doing.</returns>
    public async Task<(int, int, int, IReadOnlyList<string>, string? Error)> TeachManyAsync(
        Guid id, IReadOnlyList<GuideAnswer> answers, string? byName, CancellationToken ct = default)
    {
        // Not tracked: each teaching call below loads and saves its own copy.
        TrainingDocument? doc = await db.TrainingDocuments.AsNoTracking()
            .SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.Ready, ct);
        if (doc?.VariantId is null)
        {
            return (0, 0, 0, [], doc is null ? "nothing" : "variant");
        }

        List<string> wrong = [];
        var taught = 0;
        foreach (GuideAnswer answer in answers.Where(a => a.State is "taught" or "region"))
        {
            (string? key, _, _, string? error) = answer.State == "region"
                ? await TeachBoxAsync(id, answer.Key, answer.Page, answer.Box, answer.Text, byName, ct)
                : await TeachAsync(id, answer.Key, answer.Page, answer.Words, answer.Label, byName, ct);
            // "nothing" means there was nothing to teach, so it is not reported as a field that
            // needs re-doing.
            if (key is null && error != "nothing")
            {
                wrong.Add(answer.Key);
            }
            else if (key is not null)
            {
                taught++;
            }
        }

        // Loaded again after the teaching calls above, since each of them saves its own change to
        // the reading.
        TrainingRead? read = storage.LoadRead(id);
        var confirmed = 0;
        var typed = 0;

        // What was typed in goes first, so the confirmations below see it.
        if (read is not null)
        {
            foreach (GuideAnswer answer in answers.Where(a => a.State == "typed"))
            {
                TeachField? teachField = TeachBox.Field(answer.Key);
                string? typedValue = teachField is null ? null : TeachBox.Value(teachField, answer.Text);
                if (typedValue is null || typedValue.Contains('•'))
                {
                    wrong.Add(answer.Key);
                    continue;
                }

                read.Expected[answer.Key] = typedValue;
                if (answer.Key == "year")
                {
                    read.Year = int.Parse(typedValue, CultureInfo.InvariantCulture);
                }
                else
                {
                    LearnedLayoutService.Merge(read.Facts, answer.Key, typedValue, read.Year);
                }

                typed++;
                confirmed++;
            }

            // Only what the reading already said "yes" to: nothing is ever written
            // in by a button, and what is not there simply has not been kept.
            foreach (GuideAnswer answer in answers.Where(a => a.State == "ok"))
            {
                string? current = answer.Key == "year"
                    ? read.Year?.ToString(CultureInfo.InvariantCulture)
                    : read.Facts.FirstOrDefault(f => f.Key == answer.Key)?.Value;
                // Only a value that is present and has no separator is confirmed; a missing value
                // is left unconfirmed.
                if (current is not null && !current.Contains('•'))
                {
                    read.Expected[answer.Key] = current;
                    confirmed++;
                }
            }

            storage.SaveRead(id, read);
        }

        // Fields staff worked out do not apply need a rule of their own kept,
        // or the next document of this kind is checked for a value this one
        // did not have.
        var absentKeys = answers.Where(a => a.State == "absent").Select(a => a.Key).ToHashSet(StringComparer.Ordinal);
        RecognitionTemplate? template = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == doc.VariantId, ct);
        // Each absent key replaces any rule already taught for it, as in Learn.
        if (template is not null && absentKeys.Count > 0)
        {
            template.FieldsJson = JsonSerializer.Serialize(LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson)
                .Where(f => !absentKeys.Contains(f.Key))
                .Concat(absentKeys.Select(TeachGuide.AbsentRule)).ToList());
            template.UpdatedAt = clock.GetUtcNow();
            template.UpdatedByName = byName;
        }

        audit.Add("recognition.guide_saved", null, "TrainingDocument", id.ToString(),
            new
            {
                Taught = taught, Confirmed = confirmed, CheckedAbsent = absentKeys.ToList(), Wrong = wrong,
                Typed = typed, Variant = template?.Variant ?? template?.Name,
            });
        await db.SaveChangesAsync(ct);

        // Absent fields count only when there was a variant to keep them on.
        return (taught, confirmed, template is null ? 0 : absentKeys.Count, wrong, null);
    }

    /// <summary>
    ///     Teaches that a kind repeats its value blocks on every matching page, or
    ///     stops doing so, and reads what that makes of this file's own reading.
    /// </summary>
    public async Task<(int Rows, TemplateBlock? Block, string? Error)> RepeatAsync(
        Guid id, string kind, bool more, string? byName, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.Ready, ct);
        TrainingRead? read = doc is null ? null : storage.LoadRead(doc.Id);
        if (doc is null || read is null)
        {
            return (0, null, "nothing");
        }

        RecognitionTemplate? template = doc.VariantId is { } variant
            ? await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == variant, ct)
            : null;
        if (template is null)
        {
            // Without a variant, a valid kind reports "variant" and an unknown one reports "kind".
            return (0, null, RepeatingBlocks.IsKind(kind) ? "variant" : "kind");
        }

        (TemplateBlock? block, string? error) = RepeatingBlocks.Apply(
            template, kind, more, read.Pages);
        if (error is not null)
        {
            return (0, null, error);
        }

        DateTimeOffset now = clock.GetUtcNow();
        template.TrainedAt = now;
        template.UpdatedAt = now;
        template.UpdatedByName = byName;

        // Re-read on the file staff are looking at with the new rule, so the
        // table below them shows what the teaching actually changed rather
        // than the reading it was derived from.
        Reread(doc, read, template, doc.ConfirmedType ?? doc.DocumentType ?? "other");
        storage.SaveRead(doc.Id, read);

        int rows = block is null ? 0 : RepeatingBlocks.Read([block], read.Pages).Count;
        audit.Add("recognition.training_block_taught", null, "RecognitionTemplate", template.Id.ToString(),
            new
            {
                Kind = kind, More = more, block?.Anchor,
                Fields = block?.Fields.Select(f => f.Key).ToList(), Rows = rows, Variant = template.Variant ?? template.Name,
            });
        await db.SaveChangesAsync(ct);
        return (rows, block, null);
    }

    /// <summary>Saves the review's striking-out for the file staff are looking at.</summary>
    public async Task<(int Persons, int Locations, string? Error)> SaveFoundAsync(
        Guid id, IReadOnlyList<FoundRow> persons, IReadOnlyList<FoundRow> locations,
        FoundRow? newPerson, FoundRow? newLocation, string? byName, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && (d.Status == TrainingStatus.Ready || d.Status == TrainingStatus.Example), ct);
        TrainingRead? read = doc is null ? null : storage.LoadRead(doc.Id);
        if (doc is null || read is null)
        {
            return (0, 0, "state");
        }

        var keptPersons = new List<FoundPerson>();
        // At most 200 rows are looked at. A row that is the same person as one kept earlier is
        // dropped.
        foreach (FoundRow row in persons.Take(200).Where(r => r.Keep))
        {
            FoundPerson? person = Person(row, row.Source);
            if (person is not null && keptPersons.All(k => !FoundEntities.SamePerson(k, person)))
            {
                keptPersons.Add(person);
            }
        }

        if (newPerson is not null && !Blank(newPerson.Name, newPerson.BirthDate, newPerson.Function, newPerson.Authority))
        {
            if (string.IsNullOrWhiteSpace(newPerson.Name))
            {
                return (0, 0, "name");
            }

            if (!string.IsNullOrWhiteSpace(newPerson.BirthDate) && FoundEntities.NormalDate(newPerson.BirthDate) is null)
            {
                return (0, 0, "date");
            }

            // Cannot be null here: the name was checked above as not blank.
            keptPersons.Add(Person(newPerson, "staff")!);
        }

        var keptLocations = new List<FoundLocation>();
        foreach (FoundRow? row in locations.Take(200).Where(r => r.Keep)
                     .Append(newLocation is null ? null : new FoundRow
                     {
                         Number = newLocation.Number, TradeName = newLocation.TradeName,
                         Address = newLocation.Address, Source = "staff",
                     }))
        {
            // The appended entry is null when no new location was given.
            if (row is null)
            {
                continue;
            }

            FoundLocation? location = Location(row);
            if (location is not null && keptLocations.All(k => !FoundEntities.SameLocation(k, location)))
            {
                keptLocations.Add(location);
            }
        }

        read.ExpectedPersons = keptPersons;
        read.ExpectedLocations = keptLocations;
        storage.SaveRead(doc.Id, read);

        // How many were kept and how many staff typed in, in the audit as well.
        audit.Add("recognition.training_found_confirmed", null, "TrainingDocument", doc.Id.ToString(),
            new
            {
                Persons = keptPersons.Count,
                Locations = keptLocations.Count,
                Confirmed = keptPersons.Count(p => p.Source == "staff") +
                            keptLocations.Count(l => l.Source == "staff"),
            }, actor: byName);
        await db.SaveChangesAsync(ct);
        return (keptPersons.Count, keptLocations.Count, null);
    }

    private static FoundPerson? Person(FoundRow row, string source)
    {
        string? name = Clean(row.Name, 200);
        if (name is null)
        {
            return null;
        }

        return new FoundPerson(name, FoundEntities.NormalDate(row.BirthDate),
            Clean(row.Function, 100), Clean(row.Authority, 200), Source(source));
    }

    private static FoundLocation? Location(FoundRow row)
    {
        // Only ASCII digits are kept, cut to 12. An input with no digits at all gives no number.
        string digits = new string((row.Number ?? "").Where(char.IsAsciiDigit).ToArray());
        var location = new FoundLocation(digits.Length == 0 ? null : Cut(digits, 12),
            Clean(row.TradeName, 200), Clean(row.Address, 300), Source(row.Source));
        // A location with none of its three parts is dropped.
        return location.Number is null && location.TradeName is null && location.Address is null ? null : location;
    }

    // Staff can only keep an entity they saw on the document (learned or read)
    // or add one themselves; anything else is recorded as coming from the rules.
    private static string Source(string source) =>
        source is "learned" or "staff" ? source : "rules";

    private static bool Blank(params string?[] values) => values.All(string.IsNullOrWhiteSpace);

    private static string? Clean(string? value, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : Cut(LayoutVariants.WithoutBsn(string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))), max);

    // What the reading found, with any BSN taken out.
    private static void SetFound(TrainingRead read, FoundSet found) =>
        (read.Persons, read.Locations) = (
            FoundEntities.Distinct(found.Persons).Take(100).Select(p => p with
            {
                Name = LayoutVariants.WithoutBsn(p.Name),
                Authority = p.Authority is null ? null : LayoutVariants.WithoutBsn(p.Authority),
            }).ToList(),
            FoundEntities.Distinct(found.Locations).Take(100).Select(l => l with
            {
                TradeName = l.TradeName is null ? null : LayoutVariants.WithoutBsn(l.TradeName),
                Address = l.Address is null ? null : LayoutVariants.WithoutBsn(l.Address),
            }).ToList());

    // Names, addresses and personnel numbers entered on a form: the same
    // kind of document a client fills in never prints these, and a value here
    // must not appear in the fingerprint or be taken for a printed example.
    private static IEnumerable<string?> PersonalValues(TrainingRead read) =>
        read.Persons.Concat(read.ExpectedPersons ?? []).Select(p => p.Name)
            .Concat((read.Locations.Concat(read.ExpectedLocations ?? [])).SelectMany(l => new[] { l.TradeName, l.Address }));

    /// <summary>
    ///     Records what staff decided about a file: whether it is relevant, and
    ///     whether it is kept as an example.
    /// </summary>
    /// <returns>The rule made, or the message to show instead.</returns>
    public async Task<(BulkIntakeRule? Rule, string? Error)> HandleAsync(
        Guid id, bool relevant, string? reason, RelevanceBasis basis, string? keywords, bool keep,
        string? byName, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.Ready, ct);
        TrainingRead? read = doc is null ? null : storage.LoadRead(doc.Id);
        if (doc is null || read is null)
        {
            return (null, "state");
        }

        // The learned type never overrides a type someone chose themselves.
        doc.ConfirmedType ??= doc.DocumentType;
        BulkIntakeRule? rule = null;
        // A rule is made only for a "not relevant" answer with a basis. A failed rule stops here,
        // before anything about the file changes.
        if (!relevant && basis != RelevanceBasis.None)
        {
            (rule, string? error) = await MakeRuleAsync(
                basis, doc.ConfirmedType ?? doc.DocumentType, doc.VariantId,
                Sender(read.Facts), keywords, reason, byName, ct);

            if (error is not null)
            {
                return (null, error);
            }
        }

        DateTimeOffset now = clock.GetUtcNow();
        doc.Relevant = relevant;
        doc.RelevanceReason = string.IsNullOrWhiteSpace(reason) ? null : Cut(reason.Trim(), 200);
        doc.RuleId = rule?.Id;
        doc.HandledAt = now;
        doc.HandledByName = byName;

        var fileKept = false;
        if (keep)
        {
            doc.Status = TrainingStatus.Example;

            // The file may hold a BSN, so only the file goes and the reading, stored without it,
            // stays.
            if (doc.MayHoldBsn)
            {
                // Only the file goes. The reading is kept, and it has no number
                // in it: the text is stored without it.
                storage.DeleteFile(doc.Id);
            }
            else
            {
                fileKept = true;
            }
        }
        else
        {
            Forget(doc);
        }

        audit.Add("recognition.training_handled", null, "TrainingDocument", doc.Id.ToString(),
            new
            {
                Relevant = relevant,
                Kept = keep,
                FileKept = fileKept,
                Rule = rule is null ? null : basis.ToString(),
                rule?.Id,
                Type = doc.ConfirmedType,
                Variant = doc.VariantId,
            });
        await db.SaveChangesAsync(ct);
        // Runs after the save, so the cleanup sees this file's new status.
        await CleanUpAsync(ct);

        return (rule, null);
    }

    /// <summary>Who a file says it is from, if it says so at all.</summary>
    public static string? Sender(IEnumerable<DocumentFact> facts)
    {
        string? sender = facts.FirstOrDefault(f => f.Key == "issuer")?.Value;
        return string.IsNullOrEmpty(sender) ? null : sender;
    }

    /// <summary>
    ///     Marks a recognised document as relevant or not. A "no" makes a rule; a
    ///     "yes" lists the rules that would have sorted it away.
    /// </summary>
    public async Task<(BulkIntakeRule? Rule, IReadOnlyList<BulkIntakeRule> Dropping, string? Error)> MarkDocumentAsync(
        DocumentRecognition job, bool relevant, RelevanceBasis basis, string? keywords, string? note,
        string? byName, CancellationToken ct = default)
    {
        string? sender = Sender(LearnedLayouts.ParseJson<DocumentFact>(job.FactsJson));
        BulkIntakeRule? rule = null;
        var dropping = new List<BulkIntakeRule>();
        if (!relevant)
        {
            (rule, string? error) = await MakeRuleAsync(
                basis, job.DocumentType, job.TemplateId, sender, keywords, note, byName, ct);
            if (error is not null)
            {
                return (null, [], error);
            }
        }
        else
        {
            // A "yes" takes back the "not needed" rules that would sort this very
            // file away. A rule about a person is never taken away here.
            var item = new BulkIntakeItem
            {
                Sha256 = "document", Reason = "type",
                DocumentType = job.DocumentType, TemplateId = job.TemplateId, Sender = sender,
            };
            IReadOnlySet<string> words = BulkIntakeRules.TextWords(job.Text);
            List<BulkIntakeRule> standing = await db.BulkIntakeRules.AsNoTracking().ToListAsync(ct);
            // Person rules are left out, matching the rule that a "yes" never takes one away.
            dropping = standing.Where(r => r.Bucket == BulkBucket.NotNeeded && r.Kind != BulkRuleKind.Person &&
                                           BulkIntakeRules.Matches(r, item, words)).ToList();
        }

        audit.Add("recognition.relevance_marked", job.CustomerId, "DocumentRecognition", job.Id.ToString(),
            new { Relevant = relevant, Rule = rule is null ? null : basis.ToString(), rule?.Id, Dropped = dropping.Count },
            actor: byName);
        await db.SaveChangesAsync(ct);
        return (rule, dropping, null);
    }

    // The words a keyword rule keeps: at least three letters long and not only
    // digits.
    public static string KeywordKey(string? keywords) =>
        string.Join(' ', BulkIntakeRules.Key(keywords).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && !w.All(char.IsDigit)).Distinct().Take(8));

    /// <returns>The rule, or the message to show instead.</returns>
    public async Task<(BulkIntakeRule? Rule, string? Error)> MakeRuleAsync(
        RelevanceBasis basis, string? kind, Guid? variantId, string? sender, string? keywords,
        string? note, string? byName, CancellationToken ct = default)
    {
        switch (basis)
        {
            case RelevanceBasis.Sender when !string.IsNullOrEmpty(sender) &&
                                            BulkIntakeRules.Key(sender) is { Length: > 0 } key:
                return (await rules.SaveKeyAsync(BulkRuleKind.Sender, key,
                    sender, BulkBucket.NotNeeded, null, byName, note, ct), null);

            case RelevanceBasis.Kind when kind is not null && kind != "other" &&
                                          DocumentTypes.All.Contains(kind) && !DocumentTypes.IsSensitive(kind):
                return (await rules.SaveKeyAsync(BulkRuleKind.DocumentType, kind, kind,
                    BulkBucket.NotNeeded, null, byName, note, ct), null);

            case RelevanceBasis.Keywords
                when KeywordKey(keywords) is { Length: > 0 } key:
                // Kept verbatim, not as the tokenised key: the rule has to be
                // readable in the list it is removed from.
                return (await rules.SaveKeyAsync(BulkRuleKind.Keywords, key,
                    Cut(keywords!.Trim(), 200), BulkBucket.NotNeeded, null, byName, note, ct), null);

            case RelevanceBasis.Variant when variantId is { } chosen:
                // A whole variant, by the id it is clicked on by. Its own words
                // carry the variant's name, which a second variant of the same
                // type can legitimately share.
                var template = await db.RecognitionTemplates.AsNoTracking()
                    .SingleOrDefaultAsync(t => t.Id == chosen, ct);
                if (template is null)
                {
                    return (null, "basis");
                }

                return (await rules.SaveKeyAsync(BulkRuleKind.Variant, chosen.ToString("N"),
                    Cut(template.Variant ?? template.Name, 200), BulkBucket.NotNeeded, null, byName, note, ct), null);

            default:
                return (null, "basis");
        }
    }

    // The file and everything read from it go; what was noted about it and the
    // type and variant chosen are not, since those outlive it.
    private void Forget(TrainingDocument doc)
    {
        storage.DeleteAll(doc.Id);
        doc.Status = TrainingStatus.Handled;
        // The name and hash are cleared, so a later upload of the same file is no longer refused
        // as a duplicate.
        doc.FileName = "";
        doc.Sha256 = "";
        // The reason is cleared as well; relevance, type, variant and rule stay on the row.
        doc.RelevanceReason = null;
    }

    public async Task<bool> SkipAsync(Guid id, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && (d.Status == TrainingStatus.Waiting || d.Status == TrainingStatus.IdDocument), ct);
        if (doc is null)
        {
            return false;
        }

        // The analysis file goes if it was made.
        storage.DeleteAll(doc.Id);
        db.TrainingDocuments.Remove(doc);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Out of the queue, not into the Examples: staff taking back a file they handed over already.</summary>
    public async Task<bool> RemoveAsync(Guid id, string? byName, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.Ready, ct);
        if (doc is null)
        {
            return false;
        }

        storage.DeleteAll(doc.Id);
        db.TrainingDocuments.Remove(doc);
        audit.Add("recognition.training_file_removed", null, "TrainingDocument", doc.Id.ToString(),
            new { doc.DocumentType, doc.ConfirmedType, doc.VariantId, doc.CheckOk }, actor: byName);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <returns>How many were in the queue before it was cleared.</returns>
    public async Task<int> ClearQueueAsync(string? byName, CancellationToken ct = default)
    {
        int removed = 0;
        List<TrainingDocument> queued = await db.TrainingDocuments
            .Where(d => Open.Contains(d.Status)).ToListAsync(ct);
        foreach (TrainingDocument doc in queued)
        {
            storage.DeleteAll(doc.Id);
            db.TrainingDocuments.Remove(doc);
            removed++;
        }

        // The bulk uploads that fed the queue go with it.
        db.TrainingUploads.RemoveRange(
            db.TrainingUploads.Where(u => u.Status != TrainingUploadStatus.Adding));

        audit.Add("recognition.training_queue_cleared", null, null, null, new { Removed = removed }, actor: byName);
        await db.SaveChangesAsync(ct);
        return removed;
    }

    /// <summary>Deletes what the settings say is past being kept.</summary>
    public async Task CleanUpAsync(CancellationToken ct = default)
    {
        DateTimeOffset now = clock.GetUtcNow();
        List<TrainingDocument> old = await db.TrainingDocuments
            .Where(d => (d.Status == TrainingStatus.Waiting || d.Status == TrainingStatus.Failed || d.Status == TrainingStatus.IdDocument)
                        && (d.IdDeadline != null && now >= d.IdDeadline || d.ExpiresAt != null && now >= d.ExpiresAt))
            .ToListAsync(ct);
        if (old.Count == 0)
        {
            return;
        }

        foreach (TrainingDocument doc in old)
        {
            storage.DeleteAll(doc.Id);
            db.TrainingDocuments.Remove(doc);
        }

        audit.Add("recognition.training_culled", null, "System", null, new { Count = old.Count });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>What staff see before choosing to take the rest of the files off too.</summary>
    public async Task<TrainingStored> StoredAsync(CancellationToken ct = default) =>
        new(await db.TrainingDocuments.AsNoTracking().Where(d => d.Status != TrainingStatus.Example).CountAsync(ct),
            await db.TrainingDocuments.AsNoTracking().Where(d => d.Status == TrainingStatus.Example).CountAsync(ct),
            storage.CountFiles());

    /// <summary>
    ///     Deletes every training file: the queue, the examples, the bulk uploads
    ///     and any file left behind on disk.
    /// </summary>
    public async Task<TrainingFilesDeleted> DeleteAllFilesAsync(string? byName, CancellationToken ct = default)
    {
        List<TrainingStatus> statuses = await db.TrainingDocuments.AsNoTracking()
            .Select(d => d.Status).ToListAsync(ct);
        var queue = statuses.Count(s => Open.Contains(s));
        var examples = statuses.Count(s => s == TrainingStatus.Example);

        // The rows and the audit entry commit together. The files on disk are deleted outside it
        // and are not brought back if the commit fails.
        await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(ct);
        await db.TrainingDocuments.ExecuteDeleteAsync(ct);
        await db.TrainingUploads.Where(u => u.Status != TrainingUploadStatus.Adding).ExecuteDeleteAsync(ct);
        (int deleted, int failed) = storage.DeleteEverything();

        audit.Add("recognition.training_files_deleted", null, null, null,
            new { Queue = queue, Examples = examples, Files = deleted, Failed = failed }, actor: byName);
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        return new TrainingFilesDeleted(queue, examples, deleted, failed);
    }

    /// <summary>Every file that has been kept, by type and file name.</summary>
    public Task<List<TrainingDocument>> ExamplesAsync(CancellationToken ct = default) =>
        db.TrainingDocuments.AsNoTracking()
            .Where(d => d.Status == TrainingStatus.Example)
            .OrderBy(d => d.ConfirmedType).ThenBy(d => d.FileName)
            .ToListAsync(ct);

    /// <summary>Whether the example's file is still on disk.</summary>
    public bool ExampleHasFile(Guid id) => storage.HasFile(id);

    /// <summary>Removes one example and its files.</summary>
    public async Task<bool> DeleteExampleAsync(Guid id, string? byName, CancellationToken ct = default)
    {
        TrainingDocument? doc = await db.TrainingDocuments
            .SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.Example, ct);
        if (doc is null)
        {
            return false;
        }

        storage.DeleteAll(doc.Id);
        db.TrainingDocuments.Remove(doc);
        audit.Add("recognition.training_example_deleted", null, "TrainingDocument", doc.Id.ToString(),
            new { doc.ConfirmedType }, actor: byName);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    ///     Reads every kept example again with the layouts as they stand now,
    ///     and compares each one to what it said when it was saved.
    /// </summary>
    public async Task<List<ExampleCheck>> CheckExamplesAsync(string? byName,
        CancellationToken ct = default)
    {
        List<TrainingDocument> examples = await db.TrainingDocuments
            .Where(d => d.Status == TrainingStatus.Example).OrderBy(d => d.Sequence).Take(500).ToListAsync(ct);
        // Loaded once rather than once per example below.
        var templates = await db.RecognitionTemplates.AsNoTracking().Select(t => t.Id).ToListAsync(ct);
        List<BulkIntakeRule> allRules = await db.BulkIntakeRules.AsNoTracking().ToListAsync(ct);
        var results = new List<ExampleCheck>();

        foreach (TrainingDocument doc in examples)
        {
            List<string> wrong = [];
            List<EntityDifference> differences = [];
            try
            {
                TrainingRead read = storage.LoadRead(doc.Id) ?? throw new UnreadableFileException(
                    "missing", "The reading is gone.");
                using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(RecognitionLimits.MaxTimePerFile);

                // The file as it is shown - turned or cut - or, where there is
                // none, the words as they were kept.
                byte[]? content = storage.LoadFile(doc.Id);
                RecognitionAnalysis analysis = content is null
                    ? await analyzer.AnalyseExtractedAsync(doc.FileName, new ExtractedText(
                            read.Text, doc.Method ?? "text", doc.Pages ?? 1, false,
                            Boxes: read.Pages.Count == 0 ? null : read.Pages), ct: limit.Token)
                    : await analyzer.AnalyseAsync(doc.FileName, await TurnedAsync(doc, content, limit.Token), ct: limit.Token);
                wrong.AddRange(Compare(doc, read, analysis, templates, allRules));
                differences = Differences(read, analysis);

                // The differences are kept with the example, so that checking
                // the same examples again does not name them as a fault a
                // second time.
                if (differences.Count > 0 || read.CheckDifferences.Count > 0)
                {
                    // Stored, even when empty, whenever there are differences now or were before,
                    // so fixed differences are cleared.
                    read.CheckDifferences =
                        [.. differences.Take(100)];
                    storage.SaveRead(doc.Id, read);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                logger.LogWarning(
                    "Training example {Id} could not be checked: {Type}", doc.Id, ex.GetType().Name);
                wrong.Add("error");
            }

            doc.PreviousCheckOk = doc.CheckOk;
            doc.CheckOk = wrong.Count == 0;
            // The list of wrong fields is stored cut to 1000 characters of JSON.
            doc.CheckJson = Cut(JsonSerializer.Serialize(wrong), 1000);
            doc.CheckedAt = clock.GetUtcNow();
            results.Add(new ExampleCheck(doc.Id, doc.FileName, doc.ConfirmedType, doc.VariantId,
                doc.CheckOk.Value, doc.PreviousCheckOk == true && doc.CheckOk == false, wrong,
                differences));
        }

        audit.Add("recognition.training_checked", null, null, null,
            new { Checked = results.Count, Ok = results.Count(r => r.Ok), Regression = results.Count(r => r.Regression) },
            actor: byName);
        await db.SaveChangesAsync(ct);
        return results;
    }

    /// <summary>Where reading an example now disagrees with what staff confirmed for it: the
    /// type, the variant (while its layout still exists) and each expected field value.</summary>
    private static IEnumerable<string> Compare(TrainingDocument doc, TrainingRead read, RecognitionAnalysis analysis,
        List<Guid> templates, List<BulkIntakeRule> rules)
    {
        if (doc.ConfirmedType is { } type && type != analysis.Type.Type) yield return "type";
        if (doc.VariantId is { } variant && templates.Contains(variant) && analysis.Learned?.Template.Id != variant) yield return "variant";
        static string Plain(string? value) => new string((value ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        foreach (var (key, expected) in read.Expected)
        {
            var found = (analysis.Type.Facts ?? []).FirstOrDefault(f => f.Key == key)?.Value;
            if (Plain(found) != Plain(expected)) yield return key;
        }
    }

    /// <summary>What a reading shows against what its example was put away saying.</summary>
    public static List<EntityDifference> Differences(TrainingRead read, RecognitionAnalysis analysis) =>
        read.ExpectedPersons is not null || read.ExpectedLocations is not null
            ? FoundEntities.Compare(read.ExpectedPersons, read.ExpectedLocations,
                FoundEntities.Read(analysis.Type.Known ? analysis.Type.Type : null, analysis.Extracted.Text,
                    analysis.Learned))
            : [];

    // Compared word by word rather than as written, so a value printed across
    // lines or with its spacing changed still matches.
    private static bool Same(string? a, string? b) =>
        string.Equals(string.Join(' ', (a ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
            string.Join(' ', (b ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
            StringComparison.OrdinalIgnoreCase);

    // Loaded once and matched in memory, rather than a query per variant.
    public async Task<List<KindOverview>> OverviewAsync(CancellationToken ct = default)
    {
        List<RecognitionTemplate> templates = await VariantsAsync(ct);
        var examples = await db.TrainingDocuments.AsNoTracking()
            .Where(d => d.Status == TrainingStatus.Example)
            .Select(d => new { d.ConfirmedType, d.VariantId, d.CheckOk, d.PreviousCheckOk, d.HandledAt })
            .ToListAsync(ct);

        VariantOverview VariantOf(RecognitionTemplate t)
        {
            var samples = examples.Where(e => e.VariantId == t.Id).ToList();
            List<string> labels = LearnedLayouts.ParseJson<string>(t.LabelsJson);
            return new VariantOverview(t.Id, t.Variant ?? t.Name, t.Variant is not null, t.Examples,
                LearnedLayouts.ParseJson<TemplateField>(t.FieldsJson).Count, labels.Count,
                t.TrainedAt ?? t.UpdatedAt, samples.Count, samples.Count(e => e.CheckOk == true),
                LearnedLayouts.ParseJson<string>(t.IdsJson).Count > 0
                || LearnedLayouts.ParseJson<string>(t.HeaderWordsJson).Count >= 2
                || labels.Count >= 3,
                labels.Take(12).ToList(), LearnedLayouts.ParseJson<TemplateBlock>(t.BlocksJson).Count);
        }

        KindOverview KindOf(string? kind)
        {
            List<VariantOverview> variants = templates.Where(t => t.DocumentType == kind).Select(VariantOf)
                .OrderByDescending(v => v.IsVariant).ThenBy(v => v.Name).ToList();
            // Examples confirmed as "other" are grouped with templates that have no kind.
            var ofKind = examples.Where(e => (e.ConfirmedType == "other" ? null : e.ConfirmedType) == kind).ToList();
            var checkedOnes = ofKind.Where(e => e.CheckOk is not null).ToList();
            // The latest of the variants' training times and the examples' handling times; it is
            // null when there are neither.
            DateTimeOffset? last = variants.Select(v => v.TrainedAt).Concat(ofKind.Select(e => e.HandledAt)).Max();
            return new KindOverview(kind, variants, ofKind.Count, last, checkedOnes.Count,
                checkedOnes.Count(e => e.CheckOk == true),
                checkedOnes.Count(e => e.PreviousCheckOk == true && e.CheckOk == false));
        }

        return templates.Select(t => t.DocumentType)
            .Concat(examples.Select(e => e.ConfirmedType == "other" ? null : e.ConfirmedType))
            .Distinct().ToList()
            .Select(KindOf)
            .OrderBy(k => k.Kind is null ? 1 : 0).ThenBy(k => k.Kind)
            .ToList();
    }

    public async Task<bool> RenameVariantAsync(Guid id, string name, string? byName, CancellationToken ct = default)
    {
        RecognitionTemplate? template = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == id, ct);
        var clean = name?.Trim() ?? "";
        // ID layouts cannot be renamed.
        if (template is null || clean.Length == 0 || IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(template.IdsJson)))
        {
            return false;
        }

        string before = template.Variant ?? template.Name;
        template.Variant = Cut(clean, 100);
        template.UpdatedAt = clock.GetUtcNow();
        audit.Add("recognition.training_variant_changed", null, "RecognitionTemplate", id.ToString(),
            new { Was = before, Now = template.Variant }, actor: byName);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Cuts by UTF-16 code unit, so a character outside the basic range can be split at the limit.
    /// </summary>
    internal static string Cut(string value, int max) => value.Length <= max ? value : value[..max];

    internal static void DeleteIfExists(string path)
    {
        // A missing file is not an error.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

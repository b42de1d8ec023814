using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Tax;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The server's own reading of documents: takes jobs from the queue, reads the file, records what
/// it found and files it.
/// </summary>
public partial class RecognitionWorker
{
    public static readonly TimeSpan[] Backoff =
        [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30)];

    /// <summary>
    /// A reading that has been running longer than this was interrupted (service restart) and is
    /// moved back to the queue.
    /// </summary>
    public static readonly TimeSpan Stale = RecognitionLimits.MaxTimePerFile + TimeSpan.FromMinutes(2);

    /// <summary>What a sufficient suggestion is worth when the document is filed without asking.</summary>
    public const int AutoReceiveConfidence = 80;
    public const int MaxAttempts = 4;

    private readonly AppDbContext _db;
    private readonly GraphConnector _connector;
    private readonly RecognitionAnalyzer _analyzer;
    private readonly RecognitionSettingsStore _settings;
    private readonly RecognitionHealth _health;
    private readonly TimeProvider _clock;
    private readonly ILogger<RecognitionWorker> _logger;
    private readonly DocumentFiling _filing;
    private readonly WwftIdDocuments _idDocuments;
    private readonly LearnedLayoutService _layouts;
    private readonly IOcrEngine _ocr;
    private readonly AuditLog _audit;
    private readonly IdDocumentSides _sides;
    private readonly IdRedaction _redaction;
    private readonly StoredReadings _readings;
    private readonly DocumentRequestService _documentRequests;
    private readonly DuplicateCleanupSignal _duplicateCleanup;
    private readonly OtherEmployers _otherEmployers;

    public RecognitionWorker(
        AppDbContext db,
        GraphConnector connector,
        RecognitionAnalyzer analyzer,
        RecognitionSettingsStore settings,
        RecognitionHealth health,
        TimeProvider clock,
        ILogger<RecognitionWorker> logger,
        DocumentFiling filing,
        WwftIdDocuments idDocuments,
        LearnedLayoutService layouts,
        IOcrEngine ocr,
        AuditLog audit,
        IdDocumentSides sides,
        IdRedaction redaction,
        StoredReadings readings,
        DocumentRequestService documentRequests,
        DuplicateCleanupSignal duplicateCleanup,
        OtherEmployers otherEmployers)
    {
        _db = db;
        _connector = connector;
        _analyzer = analyzer;
        _settings = settings;
        _health = health;
        _clock = clock;
        _logger = logger;
        _filing = filing;
        _idDocuments = idDocuments;
        _layouts = layouts;
        _ocr = ocr;
        _audit = audit;
        _sides = sides;
        _redaction = redaction;
        _readings = readings;
        _documentRequests = documentRequests;
        _duplicateCleanup = duplicateCleanup;
        _otherEmployers = otherEmployers;
    }

    /// <summary>
    /// Reads queued jobs until the queue is empty or recognition is switched off. Returns how many
    /// were handled.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        var handled = 0;
        while (!ct.IsCancellationRequested && (await _settings.GetAsync(ct)).Enabled
               && await ProcessNextAsync(ct))
        {
            handled++;
        }
        return handled;
    }

    /// <summary>
    /// Moves readings that have been running too long (or all running readings) back to the queue.
    /// </summary>
    public async Task<int> ResetInterruptedAsync(bool all, CancellationToken ct = default)
    {
        // Stale is MaxTimePerFile plus two minutes, so a reading still inside its own time limit
        // is never taken back from a running worker.
        var before = _clock.GetUtcNow() - Stale;
        var stuck = await _db.DocumentRecognitions
            .Where(r => r.Status == RecognitionStatus.Reading
                        && (all || r.StartedAt == null || r.StartedAt < before))
            .ToListAsync(ct);
        foreach (var job in stuck)
        {
            job.Status = RecognitionStatus.Waiting;
            job.NextAttemptAt = _clock.GetUtcNow();
            job.ReasonCode = "interrupted";
        }
        await _db.SaveChangesAsync(ct);
        return stuck.Count;
    }

    /// <summary>
    /// Removes the read text of readings finished more than the keep period ago. The facts, the
    /// suggestion and the template stay, so the facts still show and filing still finds the place.
    /// </summary>
    public async Task<int> RemoveOldTextAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        var settings = await _settings.GetAsync(ct);
        var before = now.AddDays(-settings.TextDays);
        await _readings.RemoveOlderThanAsync(before, ct);
        return await _db.DocumentRecognitions
            .Where(r => r.Text != null && r.FinishedAt != null && r.FinishedAt < before)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Text, (string?)null)
                .SetProperty(r => r.TextRemovedAt, now), ct);
    }

    /// <summary>
    /// Takes and processes the next waiting job. Returns whether there was one.
    /// </summary>
    public async Task<bool> ProcessNextAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        var job = await _db.DocumentRecognitions
            .Where(r => r.Status == RecognitionStatus.Waiting && r.NextAttemptAt <= now)
            .OrderBy(r => r.NextAttemptAt).ThenBy(r => r.QueuedAt)
            .FirstOrDefaultAsync(ct);
        if (job == null)
        {
            return false;
        }
        await ProcessAsync(job, quickLimit: null, ct);
        // Clearing the tracker after each job keeps the context from holding on to every job and
        // upload read in a long run.
        _db.ChangeTracker.Clear();
        return true;
    }

    /// <summary>
    /// Reads one waiting job directly, without waiting for the worker, under a shorter time limit,
    /// so an upload never waits long because of it.
    /// </summary>
    /// <returns>whether the job was read to a conclusion; when it could not be finished in time it is
    /// waiting again and the worker takes it up as well</returns>
    public async Task<bool> ProcessNowAsync(Guid jobId, TimeSpan limit, CancellationToken ct = default)
    {
        var job = await _db.DocumentRecognitions
            .SingleOrDefaultAsync(r => r.Id == jobId && r.Status == RecognitionStatus.Waiting, ct);
        if (job == null)
        {
            return false;
        }
        await ProcessAsync(job, limit, ct);
        // A job still Waiting here ran out of its short time and stays queued for the worker.
        return job.Status != RecognitionStatus.Waiting;
    }

    /// <summary>
    /// Takes the file and the words that the browser sent for this job, so the file is not
    /// downloaded and read again.
    /// </summary>
    /// <returns>whether the job was read to a conclusion</returns>
    public async Task<bool> ProcessPreReadAsync(
        Guid jobId, byte[] content, ExtractedText extracted, CancellationToken ct = default)
    {
        var job = await _db.DocumentRecognitions
            .SingleOrDefaultAsync(r => r.Id == jobId && r.Status == RecognitionStatus.Waiting, ct);
        if (job == null || job.PictureEditJson != null)
        {
            // Crops and cleanings of a picture are read on this computer: the browser's reading
            // would belong to the whole picture, not to the part that was filed.
            return false;
        }
        await ProcessAsync(job, quickLimit: null, ct, preRead: (content, extracted));
        return job.Status != RecognitionStatus.Waiting;
    }

    private async Task ProcessAsync(
        DocumentRecognition job, TimeSpan? quickLimit, CancellationToken ct,
        (byte[] Content, ExtractedText Extracted)? preRead = null)
    {
        var now = _clock.GetUtcNow();
        job.Status = RecognitionStatus.Reading;
        job.StartedAt = now;
        job.Attempts++;
        job.ReasonCode = null;
        // The Reading status and StartedAt are saved before the file is read, so
        // ResetInterruptedAsync can find a job that a restart left behind.
        await _db.SaveChangesAsync(ct);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A quick limit can only shorten the reading: one longer than MaxTimePerFile falls back to
        // MaxTimePerFile, and the linked source still stops when the caller's token is cancelled.
        limit.CancelAfter(quickLimit is { } quick && quick < RecognitionLimits.MaxTimePerFile
            ? quick
            : RecognitionLimits.MaxTimePerFile);
        try
        {
            await ReadAsync(job, limit.Token, preRead);
        }
        catch (OperationCanceledException) when (quickLimit != null && !ct.IsCancellationRequested)
        {
            // The short time ran out, not this computer's: the job carries on as a normal
            // background reading, and its attempt is free.
            job.Status = RecognitionStatus.Waiting;
            job.StartedAt = null;
            // The attempt counted at the start is given back, so a quick reading that ran out of
            // time does not use up one of the MaxAttempts.
            job.Attempts--;
            job.NextAttemptAt = _clock.GetUtcNow();
        }
        catch (ReaderStoppedException ex)
        {
            // The separate reader stopped on this file: the job fails without further attempts.
            Finish(job, RecognitionStatus.Failed, ex.ReasonCode, ex.Message);
            _logger.LogWarning(
                "Reading {File} ({Id}) stopped the separate reader ({Kind}): {Error}",
                job.FileName, job.Id, ex.Kind, ex.Message);
            _health.Error($"{job.FileName}: {ex.Message}", _clock.GetUtcNow());
            _audit.Add("recognition.reader_stopped", job.CustomerId, "DocumentRecognition",
                job.Id.ToString(),
                new { job.FileName, ex.Kind, ex.Message });
        }
        catch (UnreadableFileException ex)
        {
            Finish(job, RecognitionStatus.NotRecognised, ex.ReasonCode, ex.Message);
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            Finish(job, RecognitionStatus.Failed, "missing", ex.Message);
            _health.Error($"{job.FileName}: {ex.Message}", _clock.GetUtcNow());
        }
        catch (GraphNotReadyException ex) when (!ct.IsCancellationRequested)
        {
            Retry(job, "sharepoint", "SharePoint: " + ex.Message);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A limit that ran out counts as an attempt.
            var detail = ex is OperationCanceledException ? "Reading took longer than the time limit." : $"{ex.GetType().Name}: {ex.Message}";
            Retry(job, ex is GraphException or HttpRequestException ? "sharepoint" : "error", detail);
        }

        if (job.Status is RecognitionStatus.Done or RecognitionStatus.NotRecognised && job.Method != null)
        {
            _health.Read(_clock.GetUtcNow());
        }
        try
        {
            // Saving ignores the caller's token, so the outcome of a finished or failed reading is
            // still stored when the caller stops.
            await _db.SaveChangesAsync(CancellationToken.None);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The row was changed while the file was being read.
        }
    }

    private void Retry(DocumentRecognition job, string kind, string detail)
    {
        _logger.LogWarning("Reading {File} ({Id}) failed, attempt {Attempt}: {Error}",
            job.FileName, job.Id, job.Attempts, detail);
        _health.Error($"{job.FileName}: {detail}", _clock.GetUtcNow());
        // With MaxAttempts at 4, the fourth failure ends the job as Failed rather than queueing it
        // again.
        if (job.Attempts < MaxAttempts)
        {
            job.Status = RecognitionStatus.Waiting;
            // Attempts has already been raised for this run, so attempt 1 waits 1 minute, attempt
            // 2 waits 5 and attempt 3 waits 30; the Math.Min keeps any higher count on the last
            // entry instead of reading past the table.
            job.NextAttemptAt = _clock.GetUtcNow() + Backoff[Math.Min(job.Attempts, Backoff.Length) - 1];
            job.ReasonCode = kind == "sharepoint" ? "retry_sharepoint" : "retry";
            job.ErrorDetail = Cut(detail, 500);
        }
        else
        {
            Finish(job, RecognitionStatus.Failed, kind == "sharepoint" ? "sharepoint" : "error", detail);
        }
    }

    private async Task ReadAsync(
        DocumentRecognition job, CancellationToken ct,
        (byte[] Content, ExtractedText Extracted)? preRead = null)
    {
        if (!TextExtractor.CanRead(job.FileName))
        {
            throw new UnreadableFileException("unsupported", "This file type is not read.");
        }
        if (job.SizeBytes > 30L * 1024 * 1024)
        {
            throw new UnreadableFileException("too_large", "The file is larger than 30 MB.");
        }
        var content = preRead?.Content ?? await DownloadAsync(job, ct);
        // The unedited bytes are kept apart because blacking out the BSN works on the stored
        // original, not on the turned or cropped copy that is read.
        var stored = content;
        // The hash is of the file as it was uploaded; a cleaned or cropped version is a new copy.
        job.ContentSha256 = Convert.ToHexStringLower(SHA256.HashData(content));
        await KeepHashAsync(job, ct);
        // The hash is taken before the edit, so an edited copy still matches other uploads of the
        // same original.
        content = await EditedAsync(_ocr, job, content, ct);

        var result = preRead is { } given
            ? await _analyzer.WithBoxesAsync(
                await _analyzer.AnalyseExtractedAsync(
                    job.FileName, given.Extracted, job.CustomerId, job.UploadId, ct),
                job.FileName, content, ct)
            : await _analyzer.AnalyseAsync(job.FileName, content, job.CustomerId, job.UploadId, ct);

        // A file read before keeps what it said, so the changes can be recorded; a confirmed
        // identity document stays one.
        var before = job.Method == null ? null : new ReadBefore(job.DocumentType, job.FactsJson, job.DetectedYear);
        // This check is made before Apply, because Apply replaces the type and confidence that the
        // check depends on.
        var confirmedId = DocumentTypes.IsConfirmedId(job.DocumentType, job.TypeConfidence);
        if (DocumentTypes.IsConfirmedOther(job.DocumentType, job.TypeConfidence)
            && !result.Type.Sensitive
            && TextExtractor.Letters(result.Extracted.Text) >= 10)
        {
            // A file confirmed as "Other" keeps that type every time it is read again, whatever
            // the words happen to say.
            var kept = DocumentTypes.ConfirmOther(result.Type);
            var (status, reason) = RecognitionAnalyzer.Outcome(result.Extracted, kept, result.Match, result.Items.Count);
            result = result with { Type = kept, Status = status, ReasonCode = reason };
        }
        Apply(job, result, _clock.GetUtcNow());
        if (confirmedId)
        {
            MarkConfirmedId(job, _clock.GetUtcNow());
        }
        if (before != null)
        {
            MarkChanges(job, Changes(before, job), _clock.GetUtcNow());
        }

        if (result.Learned is { } learned)
        {
            await _layouts.UsedAsync(learned.Template.Id, ct);
        }
        // A confirmed identity document always ends as Done with no reason code, whatever the new
        // reading concluded.
        Finish(job, confirmedId ? RecognitionStatus.Done : result.Status, confirmedId ? null : result.ReasonCode);
        try
        {
            // The status is already final when filing runs, so a failure while filing or during
            // the ID check is only logged and does not make the reading fail.
            await AfterReadAsync(job, result.Extracted.Text, content, before != null, ct, result.Extracted.Boxes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Filing or the ID check of {File} ({Id}) failed.", job.FileName, job.Id);
        }

        // An upload marked with an ID side counts as an identity document even when the reading
        // gave it another type.
        var idDocument = job.DocumentType == "id-document"
                         || await _db.Uploads.AnyAsync(u => u.Id == job.UploadId && u.IdSide != null, ct);
        if (idDocument)
        {
            // An identity document: black out the BSN on the stored original. The reading is saved
            // first, so the check works on what was just read. A failure only leaves the BSN as it is.
            try
            {
                // These pending changes are saved first, so the check on the stored original sees
                // the type that was just read.
                await _db.SaveChangesAsync(ct);
                await _redaction.CheckStoredAsync(job.UploadId, stored, null, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogWarning("Blacking out the BSN on {Id} failed: {Type}", job.Id, ex.GetType().Name);
            }
        }

        // Keep the words so the reading can be reused.
        try
        {
            await _readings.KeepAsync(job, result.Extracted, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure only means the words are read again when they are needed.
            _logger.LogWarning(ex, "Keeping the words of {File} ({Id}) failed; they are read again on request.",
                job.FileName, job.Id);
        }
    }

    /// <summary>
    /// The known details of a document that was read: the type, the overview's facts and the year.
    /// </summary>
    public sealed record ReadBefore(string? DocumentType, string? FactsJson, int? DetectedYear);

    /// <summary>
    /// The work for a finished reading: the file is received, an identity document is checked, a
    /// statement is linked to its person, and the suggestion is recorded either way; a sufficient
    /// one is filed without asking when that has been chosen. The caller saves it.
    /// <paramref name="reread"/> means the file was read again and may have come out different;
    /// <paramref name="boxes"/> are the places of the identity document's blocks.
    /// </summary>
    private async Task AfterReadAsync(
        DocumentRecognition job, string text, byte[] content, bool reread, CancellationToken ct,
        IReadOnlyList<PageBoxes>? boxes = null)
    {
        var upload = await _db.Uploads
            .SingleOrDefaultAsync(u => u.Id == job.UploadId && u.CustomerId == job.CustomerId, ct);
        if (upload == null)
        {
            return;
        }
        await AutoReceiveAsync(job, upload, ct);
        var item = await (from l in _db.DocumentRequestUploads.AsNoTracking()
                          where l.UploadId == upload.Id
                          select new { l.Request.ItemKey, l.Request.Title, l.Request.BatchId, l.Request.CreatedAt, l.Request.PersonId })
            .FirstOrDefaultAsync(ct);

        // Identity documents, files sent in for an identity request, and unplaced PDFs and
        // pictures: look for a machine readable zone.
        var identityItem = item?.ItemKey is { } key && key.StartsWith("identity.", StringComparison.Ordinal);
        MrzData? zone = null;
        var extension = Path.GetExtension(job.FileName).ToLowerInvariant();
        // A file counts as unplaced only when it has no type or the type "other", and only a PDF
        // or a picture is searched for a zone.
        var unplaced = (job.DocumentType == null || job.DocumentType == "other")
                       && (extension == ".pdf" || TextExtractor.PictureExtensions.Contains(extension));
        if (job.DocumentType == "id-document" || identityItem || unplaced)
        {
            zone = await ReadZoneAsync(job, text, content, ct);
            // A zone found on a file with no identity request and no identity type is kept only
            // when IdDocumentKind judges it convincing.
            if (zone != null && !identityItem && job.DocumentType != "id-document" && !IdDocumentKind.Convincing(zone))
            {
                // A zone on a file nothing marked as an identity document has to look like one.
                zone = null;
            }
            if (zone != null && job.Status == RecognitionStatus.NotRecognised)
            {
                job.Status = RecognitionStatus.Done;
                job.ReasonCode = null;
            }
            // A zone found here turns the reading sensitive: the text and the facts are dropped,
            // just as MarkConfirmedId drops them.
            if (zone != null && !job.Sensitive)
            {
                job.Sensitive = true;
                job.Text = null;
                job.TextRemovedAt = _clock.GetUtcNow();
                job.FactsJson = null;
                job.DocumentType = "id-document";
            }
            // A file read again is not proposed here; RereadAsync below deals with it.
            if (job.DocumentType == "id-document" && !reread)
            {
                await _idDocuments.ProposeAsync(upload, zone, text, ct, boxes);
            }
        }

        if (reread && await _idDocuments.RereadAsync(
                upload, job.DocumentType == "id-document", zone, text, ct, boxes))
        {
            MarkChanges(job, ["id-document"], _clock.GetUtcNow());
        }

        if (job.DocumentType == "id-document")
        {
            await _sides.AfterReadAsync(upload, zone, ct);
        }

        // An annual statement asked for a person is linked to that person, once.
        if (item?.PersonId is { } linkedPerson && job.DocumentType == "annual-statement"
            && !await _db.DocumentPersonLinks.AnyAsync(l => l.RecognitionId == job.Id, ct)
            && !_db.DocumentPersonLinks.Local.Any(l => l.RecognitionId == job.Id))
        {
            _db.DocumentPersonLinks.Add(new DocumentPersonLink
            {
                Id = Guid.NewGuid(),
                RecognitionId = job.Id,
                UploadId = upload.Id,
                CustomerId = upload.CustomerId,
                PersonId = linkedPerson,
                ConfirmedAt = _clock.GetUtcNow(),
                ConfirmedByName = "system",
            });
            _audit.Add("tax_overview.statement_person_linked", upload.CustomerId,
                "DocumentRecognition", job.Id.ToString(),
                new { PersonId = linkedPerson, upload.Id, Auto = true }, actorName: "system");
        }
        else if (job.DocumentType == "annual-statement"
                 && job.Status == RecognitionStatus.Done)
        {
            await _otherEmployers.AutoLinkReadAsync(job, ct);
        }

        // A file put in a folder by hand keeps it through recognition.
        if (upload.CategoryManual)
        {
            return;
        }

        // The request itself says where the file belongs.
        string? suggested;
        int? documentLabelYear = job.DetectedYear;
        if (item != null)
        {
            suggested = DocumentCategories.ForRequestItem(item.ItemKey, item.Title);
            var batchYear = await _db.DocumentRequestBatches.AsNoTracking()
                .Where(b => b.Id == item.BatchId)
                .Select(b => b.Year).SingleOrDefaultAsync(ct);
            // The batch's year, or else the year the request was made.
            documentLabelYear = batchYear ?? TimeZoneInfo.ConvertTime(item.CreatedAt, TimeZoneInfo.Local).Year;
        }
        else
        {
            // No request: the words decide, and a learned layout that names a known folder wins.
            string? byTemplate = null;
            if (job.TemplateId is { } templateId)
            {
                byTemplate = await _db.RecognitionTemplates.AsNoTracking()
                    .Where(t => t.Id == templateId)
                    .Select(t => t.Category)
                    .SingleOrDefaultAsync(ct);
            }
            // A business's own bank statement is recognised by the customer's and the company's
            // names.
            var knownBusinesses = new List<string?>();
            if (job.DocumentType == "bank-statement")
            {
                var facts = await _db.Customers.AsNoTracking()
                    .Where(c => c.Id == job.CustomerId)
                    .Select(c => new { c.DisplayName }).SingleOrDefaultAsync(ct);
                var profile = await _db.CompanyProfiles.AsNoTracking()
                    .Where(p => p.CustomerId == job.CustomerId)
                    .Select(p => new { p.LegalForm, p.LegalName }).SingleOrDefaultAsync(ct);
                // Only a customer whose legal form is known and is not a private individual gets
                // business names to compare against.
                if (profile is { LegalForm: not LegalForm.Unknown and not LegalForm.PrivateIndividual })
                {
                    knownBusinesses.Add(facts?.DisplayName);
                    knownBusinesses.Add(profile.LegalName);
                }
            }
            suggested = DocumentCategories.ForDocument(
                job.DocumentType, text, knownBusinesses, job.DetectedPeriod);
            // A form the reader knows, but one with no place of its own: it is labelled
            // all the same.
            if (suggested == null && DocumentTypes.IsConfirmedOther(job.DocumentType, job.TypeConfidence))
            {
                suggested = "other";
            }
            // The learned layout's folder replaces the suggestion from the words only when it
            // names a known folder.
            if (byTemplate != null && DocumentCategories.IsKnown(byTemplate))
            {
                suggested = byTemplate;
            }
        }

        // A folder chosen by hand for the same contents wins over both the request and the words.
        var hashCategory = await _layouts.ManualCategoryForHashAsync(
            job.ContentSha256, upload.Id, ct);
        if (hashCategory != null && DocumentCategories.IsKnown(hashCategory))
        {
            suggested = hashCategory;
        }

        if (suggested == null)
        {
            return;
        }

        var settings = await _settings.GetAsync(ct);
        if (!settings.AutoFile)
        {
            // The suggestion is kept so the file can be filed by hand.
            _filing.Record(upload, suggested, manual: false, byName: null);
            return;
        }
        var result = await _filing.FileAsync(upload, suggested, documentLabelYear, manual: false, byName: null, ct: ct);
        if (!result.Ok)
        {
            // The document stays where it is, and the suggestion is kept so that it can be filed
            // by hand later.
            _logger.LogInformation("{File} not filed: {Reason}", job.FileName, result.Error);
            _filing.Record(upload, suggested, manual: false, byName: null);
        }
    }

    /// <summary>
    /// A file that was sent in loose and matches an open request with at least
    /// <see cref="AutoReceiveConfidence"/> is received under that request.
    /// </summary>
    private async Task AutoReceiveAsync(DocumentRecognition job, Upload upload, CancellationToken ct)
    {
        if (job.SuggestedRequestId is not { } requestId || job.Confidence is not { } confidence
            || confidence < AutoReceiveConfidence
            || await _db.DocumentRequestUploads.AnyAsync(l => l.UploadId == upload.Id, ct))
        {
            return;
        }
        var request = await _db.DocumentRequests.FirstOrDefaultAsync(r => r.Id == requestId
            && r.CustomerId == upload.CustomerId && r.Status == DocumentRequestStatus.Open, ct);
        if (request == null)
        {
            return;
        }
        if (await _documentRequests.AssignFileAsync(upload, request, "system", ct) is { } error)
        {
            _logger.LogInformation("{File} not received under {Request}: {Error}", job.FileName, request.Title, error);
            return;
        }
        _audit.Add(AuditEvents.RecognitionAutoReceived, job.CustomerId, "DocumentRecognition", job.Id.ToString(),
            new { job.FileName, request.Title, Confidence = confidence });
    }

    /// <summary>
    /// Looks for the machine readable zone of an identity document: the engine reads the zone of
    /// a PDF or picture separately, and the best of those readings and the page's text is chosen.
    /// </summary>
    private async Task<MrzData?> ReadZoneAsync(
        DocumentRecognition job, string text, byte[] content, CancellationToken ct)
    {
        var extension = Path.GetExtension(job.FileName).ToLowerInvariant();
        IReadOnlyList<MrzZoneReading> zone = Array.Empty<MrzZoneReading>();
        if (extension == ".pdf" || TextExtractor.PictureExtensions.Contains(extension))
        {
            try
            {
                zone = await _ocr.ReadMrzZoneAsync(content, pdf: extension == ".pdf", ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The page's own text is still tried.
                _logger.LogInformation(
                    "Reading the machine readable zone of {Id} separately failed: {Error}", job.Id, ex.Message);
            }
        }

        var learned = await _idDocuments.LearnedPairsAsync(ct);
        var zone2 = MrzSelection.Best(
            zone.Select(z => z.Text).Append(text).ToList(), _clock.GetUtcNow().Year, learned);
        if (zone2 is { } chosen)
        {
            _logger.LogInformation(
                "Machine readable zone of {Id} read by {Engine}, check digits {Valid}.",
                job.Id, chosen.Reading < zone.Count ? zone[chosen.Reading].Engine : "the whole page", chosen.Mrz.ChecksValid ? "valid" : "invalid");
        }
        return zone2?.Mrz;
    }

    /// <summary>
    /// Keeps the read file's hash on the upload and wakes the duplicate cleanup when the same
    /// contents are already there.
    /// </summary>
    private async Task KeepHashAsync(DocumentRecognition job, CancellationToken ct)
    {
        var upload = await _db.Uploads.SingleOrDefaultAsync(u => u.Id == job.UploadId, ct);
        if (upload == null)
        {
            return;
        }
        var hash = job.ContentSha256;
        // The work is done only when the hash is new or not yet verified, so reading the same file
        // again never wakes the cleanup a second time.
        if (hash != null && (upload.ContentSha256 != hash || !upload.ContentSha256Verified))
        {
            upload.ContentSha256 = hash;
            upload.ContentSha256Verified = true;
            // The same contents already uploaded for the same person, or for the customer itself.
            var samePerson = upload.PrivatePersonId is { } person
                ? _db.Uploads.Where(u => u.PrivatePersonId == person)
                : _db.Uploads.Where(u => u.CustomerId == upload.CustomerId && u.PrivatePersonId == null);
            if (await samePerson.AnyAsync(u => u.Id != upload.Id && u.ContentSha256 == hash, ct))
            {
                _duplicateCleanup.Wake();
            }
        }
    }

    private Task<byte[]> DownloadAsync(DocumentRecognition job, CancellationToken ct)
        => DownloadAsync(_db, _connector, job, ct);

    /// <summary>
    /// What a reading is about: the file as it was put in, or the version the picture was turned
    /// and framed into.
    /// </summary>
    public static Task<byte[]> EditedAsync(IOcrEngine ocr, DocumentRecognition job, byte[] content, CancellationToken ct)
        => EditedAsync(ocr, job.FileName, PictureEdit.Parse(job.PictureEditJson), content, ct);

    /// <summary>
    /// Turns the picture and adjusts its light when the edit asks for it. Only pictures and PDFs
    /// are changed; a file that cannot be rendered as it was asked comes out as it was.
    /// </summary>
    public static async Task<byte[]> EditedAsync(IOcrEngine ocr, string fileName, PictureEdit? edit, byte[] content, CancellationToken ct)
    {
        var extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        // The edit is checked before the file type, so a file without an edit always comes back
        // unchanged.
        if (edit == null || edit.IsNone)
        {
            return content;
        }
        if (extension == ".pdf")
        {
            return await EditedPdfAsync(ocr, content, edit, ct) ?? content;
        }
        if (!TextExtractor.PictureExtensions.Contains(extension))
        {
            return content;
        }
        var rendered = await ocr.RenderAsync(content, pdf: false, pageIndex: 0, edit: edit, png: true,
            maxSide: 6000, ct: ct);
        return rendered?.Bytes ?? content; // nothing readable survived: read the file as it was put in
    }

    /// <summary>Whether the file is a form a person turns and trims: a picture or a PDF.</summary>
    public static bool CanEditPicture(string fileName)
    {
        var extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        return extension == ".pdf" || TextExtractor.PictureExtensions.Contains(extension);
    }

    /// <summary>
    /// Puts the edited first page of a PDF back as a picture; the other pages are kept as they are.
    /// </summary>
    private static async Task<byte[]?> EditedPdfAsync(IOcrEngine ocr, byte[] content, PictureEdit edit, CancellationToken ct)
    {
        var rendered = await ocr.RenderAsync(content, pdf: true, pageIndex: 0, edit: edit, png: false,
            maxSide: 3000, ct: ct);
        // A render with no width or height would give a page of zero size, so the PDF is kept as
        // it was.
        if (rendered == null || rendered.Width < 1 || rendered.Height < 1)
        {
            return null;
        }
        try
        {
            using var source = PdfSharp.Pdf.IO.PdfReader.Open(
                new MemoryStream(content), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            using var rebuilt = new PdfSharp.Pdf.PdfDocument();
            // PDF points at 200 dots per inch.
            var page = rebuilt.AddPage();
            // The page size follows the rendered picture at 200 dots per inch; a width of 2000
            // pixels gives 2000 × 72 / 200 = 720 points.
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(rendered.Width * 72d / 200d);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(rendered.Height * 72d / 200d);
            using (var image = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(rendered.Bytes)))
            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
            {
                gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
            }
            // The loop starts at 1 because the rendered picture takes the place of the first page.
            for (var i = 1; i < source.PageCount; i++)
            {
                rebuilt.AddPage(source.Pages[i]);
            }
            using var output = new MemoryStream();
            rebuilt.Save(output, closeStream: false);
            return output.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    public static async Task<byte[]> DownloadAsync(
        AppDbContext db, GraphConnector connector, DocumentRecognition job, CancellationToken ct)
    {
        var upload = await db.Uploads.AsNoTracking().SingleOrDefaultAsync(u => u.Id == job.UploadId, ct)
                     ?? throw new UnreadableFileException("missing", "The upload record no longer exists.");
        var driveId = await db.Customers.AsNoTracking().Where(c => c.Id == job.CustomerId)
            .Select(c => c.SharePointDriveId).SingleOrDefaultAsync(ct);
        // The drive stored for the customer is used first, and the connection's own drive only
        // when the customer has none.
        var connection = await connector.ConnectAsync(ct, true);
        var content = (await connection.Graph.GetBytesAsync(
            $"drives/{driveId ?? connection.DriveId}/items/{upload.SharePointItemId}/content",
            30 * 1024 * 1024, ct))?.Item1;
        // A null result is taken to mean the file went over the 30 MB cap given to GetBytesAsync.
        return content ?? throw new UnreadableFileException("too_large", "The file in SharePoint is larger than the limit.");
    }

    // -------------------------------------------------------------- recording
    private void Finish(DocumentRecognition job, RecognitionStatus status, string? reason, string? detail = null)
    {
        job.Status = status;
        job.FinishedAt = _clock.GetUtcNow();
        job.ReasonCode = reason;
        job.ErrorDetail = detail == null ? null : Cut(detail, 500);
    }

    /// <summary>
    /// Keeps a file confirmed as an identity document one after a new reading, with its text
    /// and facts removed.
    /// </summary>
    public static void MarkConfirmedId(DocumentRecognition job, DateTimeOffset now)
    {
        job.DocumentType = "id-document";
        job.TypeConfidence = 95;
        // Like an automatic reading of one: the text and the facts are not kept.
        job.Sensitive = true;
        job.Text = null;
        job.TextRemovedAt = now;
        job.FactsJson = null;
        job.TemplateId = null;
    }

    /// <summary>
    /// What a new reading changed: the type, the year and the overview's facts.
    /// </summary>
    public static List<string> Changes(ReadBefore before, DocumentRecognition now)
    {
        var changes = new List<string>();
        if (before.DocumentType != now.DocumentType)
        {
            changes.Add("type");
        }
        if (before.DetectedYear != now.DetectedYear)
        {
            changes.Add("year");
        }
        var old = TaxOverviewService.ReadFacts(before.FactsJson);
        var current = TaxOverviewService.ReadFacts(now.FactsJson);
        // A fact key present on only one side also counts as a change; the keys are sorted so the
        // same changes always give the same list.
        changes.AddRange(old.Keys.Union(current.Keys, StringComparer.Ordinal)
            .Where(k => old.GetValueOrDefault(k) != current.GetValueOrDefault(k))
            .Order(StringComparer.Ordinal));
        return changes;
    }

    public static void MarkChanges(DocumentRecognition job, IReadOnlyCollection<string> changes, DateTimeOffset now)
    {
        if (changes.Count == 0)
        {
            return;
        }
        // Earlier changes are kept and merged with the new ones, so the record builds up over
        // several readings rather than being replaced.
        var recorded = ReadChanges(job.RereadChangesJson).Union(changes, StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToList();
        // Cut can shorten the JSON at 2000 characters, and ReadChanges then returns an empty list
        // for text that no longer parses.
        job.RereadChangesJson = Cut(System.Text.Json.JsonSerializer.Serialize(recorded), 2000);
        job.RereadChangedAt = now;
    }

    public static List<string> ReadChanges(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return [];
        }
        try
        {
            // Empty or unparseable JSON yields an empty list, so a damaged record never stops the
            // reading.
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json!) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    public static void Apply(DocumentRecognition job, RecognitionAnalysis result, DateTimeOffset now)
    {
        var extracted = result.Extracted;
        var type = result.Type;
        job.Method = extracted.Method;
        job.ReadEngine = extracted.Engine == null ? null : Cut(extracted.Engine, 200);
        job.Pages = extracted.Pages;
        // The word positions of the first pages, so what was read can be found in the picture.
        job.PagesJson = extracted.PageList.Count == 0
            ? null
            : Cut(System.Text.Json.JsonSerializer.Serialize(extracted.PageList.Take(50)), 4000);
        job.Sensitive = type.Sensitive;
        // Sensitive text is never stored, and when other text is stored the BSN is taken out of it
        // first.
        job.Text = extracted.Text.Length > 0 && !type.Sensitive ? LayoutVariants.WithoutBsn(extracted.Text) : null;
        job.TextLength = extracted.Text.Length;
        job.TextRemovedAt = type.Sensitive ? now : null;
        // With fewer than 10 letters no type is set at all, since so little text is taken as too
        // little to judge.
        job.DocumentType = TextExtractor.Letters(extracted.Text) < 10 ? null : type.Type;
        // The confidence is kept only for a known type or one confirmed as "Other"; otherwise it
        // is cleared.
        job.TypeConfidence = type.Known || type.ConfirmedOther ? type.Confidence : null;
        job.TypeReasonsJson = type.Reasons.Count == 0 ? null : Cut(System.Text.Json.JsonSerializer.Serialize(type.Reasons), 1000);
        job.FactsJson = type.Facts.Count == 0 ? null : Cut(System.Text.Json.JsonSerializer.Serialize(type.Facts), 8000);
        job.TemplateId = result.Learned?.Template.Id;
        job.ScoresJson = Cut(System.Text.Json.JsonSerializer.Serialize(new RecognitionScores(
            TextExtractor.Letters(extracted.Text),
            type.Runners.Select(r => new RecognitionScore(r.Type, r.Score)).ToList())), 1000);

        var match = result.Match;
        // The type's year comes first, and the year from the request match is used only when the
        // type gives none.
        job.DetectedYear = type.Year ?? match.Year;
        // The period comes from the same source as the year, so the two always belong together.
        job.DetectedPeriod = type.Year != null ? type.Period : match.Period;
        job.CandidatesJson = match.Ranked.Count == 0
            ? null
            : Cut(System.Text.Json.JsonSerializer.Serialize(match.Ranked), 2000);
        // Without a best match the earlier suggestion is cleared, so a stale one never stays on
        // the job.
        if (match.Best is { } best)
        {
            job.SuggestedRequestId = best.Id;
            job.SuggestedTitle = Cut(best.Title, 200);
            job.Confidence = best.Confidence;
        }
        else
        {
            job.SuggestedRequestId = null;
            job.SuggestedTitle = null;
            job.Confidence = null;
        }
    }

    public sealed record RecognitionScores(int Letters, List<RecognitionScore> Scores);
    public sealed record RecognitionScore(string Type, int Points);

    internal static string Cut(string value, int max)
        => value.Length <= max ? value : value[..max];
}

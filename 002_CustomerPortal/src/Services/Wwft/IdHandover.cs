using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Handing an uploaded ID document to a person. Staff confirm the document, choose
/// whose it is from a list of candidates, and the recognition queue reads it while
/// they wait.
/// </summary>
public class IdHandover(AppDbContext db, IOcrEngine ocr, IdRedaction redaction,
    StaffUploadService staffUploads, RecognitionQueue queue, RecognitionWorker worker,
    RecognitionSignal signal, WwftIdDocuments idDocuments, AuditLog audit,
    TimeProvider clock, ILogger<IdHandover> logger)
{
    /// <summary>The most candidates offered; proposed persons above the rest.</summary>
    public const int MaxChoices = 15;

    /// <summary>
    /// How long staff wait before the handover returns and the queue reads on. If the
    /// reading has not finished by then the background daemon takes over.
    /// </summary>
    public static TimeSpan ReadNowLimit { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Confirms a staged upload as an ID and asks for a reading right away.
    /// Returns whether the reading reached an outcome within the wait.
    /// </summary>
    public async Task<bool> ConfirmUploadAsync(DocumentRecognition job, string byName,
        CancellationToken ct = default)
    {
        RecognitionWorker.MarkConfirmedId(job, clock.GetUtcNow());
        audit.Add("recognition.type_taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(),
        new { type = "id-document", wwft = true }, null, byName);
        await db.SaveChangesAsync(ct);
        return await ReadNowAsync(job.Id, ct);
    }

    /// <summary>
    /// The queue reads the document while its page waits for the answer.
    /// Returns whether it reached an outcome this way.
    /// </summary>
    private async Task<bool> ReadNowAsync(Guid jobId, CancellationToken ct)
    {
        if (!await queue.RetryAsync(jobId, ct)) return false;
        bool done;
        try
        {
            done = await worker.ProcessNowAsync(jobId, ReadNowLimit, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning("Reading ID document {Id} right away failed; the queue reads it: {Type}",
                jobId, ex.GetType().Name);
            done = false;
        }
        // A job left queued still needs the daemon. No new upload happened, so nothing
        // would ring it, and the document would wait for the next sweep.
        if (!done) signal.Wake();
        return done;
    }

    /// <summary>
    /// The data in a document's machine-readable zone. `null` when OCR is unavailable,
    /// the file is neither a PDF nor a picture, or no reading yields a usable zone.
    /// </summary>
    /// <remarks>
    /// The zone is read where it sits; for a picture the whole picture is read as well,
    /// as a further candidate reading.
    /// </remarks>
    public async Task<MrzData?> ReadZoneAsync(byte[] content, string fileName,
        CancellationToken ct = default)
    {
        string extension = Path.GetExtension(fileName).ToLowerInvariant();
        bool isPdf = extension == ".pdf";
        if (!ocr.Status().Available || (!isPdf && !TextExtractor.PictureExtensions.Contains(extension)))
            return null;
        try
        {
            // The zone readings and, for a picture, the whole picture are handed over
            // together; the best candidate among them is chosen.
            var zone = await ocr.ReadMrzZoneAsync(content, isPdf, ct);
            string? picture = isPdf ? null : await ocr.ReadImageAsync(content, ct);
            var readings = zone.Select(z => z.Text).Append(picture).ToList();
            // Cross-checked against the clock and against ambiguities learned from
            // earlier documents.
            int year = clock.GetUtcNow().Year;
            var learned = await idDocuments.LearnedPairsAsync(ct);
            return MrzSelection.Best(readings, year, learned)?.Item1;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// The persons staff may hand the document to, most likely first: those whose name
    /// matches the search, or whose last name matches the zone's surname. A person whose
    /// last name and birth date both match the zone is proposed. Only persons at customers
    /// the viewer may manage are offered, each person once per customer.
    /// </summary>
    public async Task<List<IdPersonChoice>> ChoicesAsync(DocumentRequestViewer viewer,
        string? search, MrzData? mrz, CancellationToken ct = default)
    {
        string term = (search ?? "").Trim();
        string? surname = mrz?.Surname?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (term.Length < 2 && surname is null) return [];
        var persons = db.PersonCompanyRoles.AsNoTracking()
            .Where(r => (term.Length >= 2 && EF.Functions.Like(r.Person.DisplayName, "%" + term + "%"))
                     || (surname != null && EF.Functions.Like(r.Person.LastName, surname)))
            .Select(r => new
            {
                PersonId = r.PersonId, CustomerId = r.CustomerId,
                DisplayName = r.Person.DisplayName, LastName = r.Person.LastName,
                DateOfBirth = r.Person.DateOfBirth, Company = r.Customer.DisplayName,
                r.Customer.AccountManagerId,
            }).Distinct();
        return (await persons.ToListAsync(ct))
            .Where(r => viewer.MayManage(r.AccountManagerId))
            .Take(200)
            .GroupBy(r => (r.PersonId, r.CustomerId))
            .Select(g => g.First())
            .Select(r => new IdPersonChoice(r.PersonId, r.CustomerId, r.DisplayName, r.Company,
                r.DateOfBirth, Proposed: mrz?.BirthDate is { } born && r.DateOfBirth == born
                    && surname != null && string.Equals(r.LastName, surname, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(c => c.Proposed)
            .ThenBy(c => c.PersonName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.CustomerName, StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxChoices).ToList();
    }

    /// <summary>
    /// Hands a customer's training document to a person of theirs as identification:
    /// the file, redacted where needed, is stored as a staff upload of the customer,
    /// confirmed as an ID and read right away. Returns the upload, or an error.
    /// </summary>
    public async Task<(Guid? UploadId, string? Error)> HandOverAsync(TrainingDocument doc, byte[] content,
        Guid personId, Guid customerId, DocumentRequestViewer viewer, Guid staffUserId, string byName,
        CancellationToken ct = default)
    {
        var customer = await db.Customers.SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer is null || !viewer.MayManage(customer.AccountManagerId)
            || !await db.PersonCompanyRoles.AnyAsync(r => r.PersonId == personId
                && r.CustomerId == customerId, ct))
            return (null, "Choose the person this document belongs to.");
        // The citizen service number is redacted before anything keeps the picture;
        // when nothing was redacted the file is stored as it is.
        string name = Path.GetFileName(doc.FileName);
        var result = await redaction.RedactAsync(content, name, ct);
        if (result.IsRedacted) { content = result.Content; name = result.FileName ?? name; }
        await using var stream = new MemoryStream(content);
        var file = new FormFile(stream, 0, content.Length, "file", name);
        var added = await staffUploads.AddFileAsync(customer, staffUserId, byName, file,
            "identity", null, null, null, ct, true, "staff");
        if (added.UploadId is not { } uploadId) return (null, added.Error ?? "The file could not be stored.");
        // The check is recorded only when the redaction run redacted a number or found none.
        var upload = await db.Uploads.SingleAsync(u => u.Id == uploadId, ct);
        upload.BsnCheckedAt = result.State is "redacted" or "none" ? clock.GetUtcNow() : null;
        upload.BsnState = result.State switch
        {
            "redacted" => "before-storing", "none" => "none", _ => null,
        };
        if (result.IsRedacted)
            audit.Add("wwft.id_bsn_redacted", customerId, "Upload", uploadId.ToString(),
                new { fileName = upload.FileName, boxes = result.Boxes, reasons = result.Reasons,
                      state = "before-storing", trainingDocumentId = doc.Id }, staffUserId, byName);
        var job = await db.DocumentRecognitions.SingleOrDefaultAsync(r => r.UploadId == uploadId, ct);
        if (job != null) RecognitionWorker.MarkConfirmedId(job, clock.GetUtcNow());
        // One record answers both: what came in, and who it was handed to.
        audit.Add("recognition.training_id_handed_over", customerId, "Upload", uploadId.ToString(),
            new { trainingDocumentId = doc.Id, personId, redacted = result.IsRedacted }, staffUserId, byName);
        await db.SaveChangesAsync(ct);
        bool read = job != null && await ReadNowAsync(job.Id, ct);
        // When the reading finished right away, the references it proposed for this
        // upload are attributed to the chosen person.
        if (read)
        {
            foreach (var wwft in await db.WwftIdDocuments
                .Where(d => d.UploadId == uploadId && d.Status == WwftIdDocumentStatus.Proposed).ToListAsync(ct))
                wwft.ProposedPersonId = personId;
            await db.SaveChangesAsync(ct);
        }
        return (uploadId, null);
    }
}

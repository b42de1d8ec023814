using System.IO;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.VirusScan;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// What came back from a photo of an identity document.
/// </summary>
/// <param name="Code">
/// <c>saved</c> when it went through; otherwise what stopped it (<c>type</c>, <c>empty</c>,
/// <c>too_large</c>, <c>content</c>, <c>blurry</c>, <c>upload</c>, or the virus check's own code).
/// </param>
/// <param name="BsnHidden">The document carried a citizen service number, and it was blacked out.</param>
/// <param name="Message">The reason in plain words, from the virus check or the upload pipeline; null
/// for the codes this service chose itself.</param>
public sealed record IdPhotoResult(
    string Code,
    Guid? UploadId = null,
    string? FileName = null,
    bool BsnHidden = false,
    string? Message = null)
{
    public bool Ok => Code == "saved";
}

/// <summary>
/// Checks a photo of an identity document and saves it.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>A file that fails the type, size, content or virus check is not stored at all.</item>
///   <item>A photo the OCR engine cannot read is sent back to be taken again, unless the client sends
///         it in anyway; without an OCR engine it is saved as it is.</item>
///   <item>The citizen service number is blacked out before the file is stored, where that succeeds;
///         what came of it is kept on the upload.</item>
/// </list>
/// </remarks>
public class IdPhotoIntake
{
    public const string Passport = "passport";
    public const string IdCard = "id-card";

    /// <summary>Twenty-five megabytes.</summary>
    public const long MaxBytes = 26214400;

    /// <summary>Letters enough to conclude that an image is readable.</summary>
    // A scan of a document has dozens of letters in it; a blurry or blank photo has a handful.
    private const int MinLetters = 20;

    // Extensions an identity document may arrive as.
    public static readonly IReadOnlySet<string> Extensions = new HashSet<string>
    {
        ".jpg", ".jpeg", ".png", ".pdf",
    };

    private readonly AppDbContext db;
    private readonly IOcrEngine ocr;
    private readonly IdRedaction redaction;
    private readonly UploadService uploads;
    private readonly IdDocumentSides sides;
    private readonly WwftIdDocuments idDocuments;
    private readonly AuditLog audit;
    private readonly TimeProvider clock;
    private readonly Microsoft.Extensions.Logging.ILogger<IdPhotoIntake> logger;
    private readonly UploadScan scan;

    public IdPhotoIntake(
        AppDbContext db,
        IOcrEngine ocr,
        IdRedaction redaction,
        UploadService uploads,
        IdDocumentSides sides,
        WwftIdDocuments idDocuments,
        AuditLog audit,
        TimeProvider clock,
        Microsoft.Extensions.Logging.ILogger<IdPhotoIntake> logger,
        UploadScan scan)
    {
        this.db = db;
        this.ocr = ocr;
        this.redaction = redaction;
        this.uploads = uploads;
        this.sides = sides;
        this.idDocuments = idDocuments;
        this.audit = audit;
        this.clock = clock;
        this.logger = logger;
        this.scan = scan;
    }

    /// <summary>
    /// The name a document is stored under.
    /// </summary>
    public static string FileName(string kind, string side, string extension)
    {
        var part = kind == Passport ? "Paspoort" : side == "back" ? "ID-kaart achterkant" : "ID-kaart voorkant";
        return part + extension;
    }

    /// <summary>
    /// Whether the picture goes through at all: does it hold a machine-readable zone, or words.
    /// </summary>
    /// <remarks>
    /// Null when there is nothing to ask of: no engine, or the front of a card sent as a PDF.
    /// </remarks>
    public async Task<bool?> SharpAsync(byte[] content, string extension, string kind, string side,
        CancellationToken ct = default)
    {
        if (!ocr.Status().Available) return null;
        var pdf = extension == ".pdf";

        // A passport and the back of an ID card carry a machine-readable zone; the front of an ID
        // card is judged by the letters read from it.
        try
        {
            // The reading of the full image is added to the zone's lines, when there is an image.
            if (kind == Passport || side == "back")
            {
                var zone = await ocr.ReadMrzZoneAsync(content, pdf, ct);
                // A PDF gets no full-image reading, and the null it adds to the lines is left for
                // MrzSelection to weigh.
                var fullText = pdf ? null : await ocr.ReadImageAsync(content, ct);
                var lines = zone.Select(z => z.Text).Append(fullText).ToList();
                // The current year goes to MrzSelection alongside the lines and the learned pairs.
                var year = clock.GetUtcNow().Year;
                var learned = await idDocuments.LearnedPairsAsync(ct);
                var read = MrzSelection.Best(lines, year, learned);
                return IdDocumentKind.Convincing(read?.Item1);
            }

            // A PDF front of a card cannot be read as an image, so it is neither accepted nor
            // refused here.
            if (pdf) return null;
            var letters = TextExtractor.Letters(await ocr.ReadImageAsync(content, ct));
            return letters >= MinLetters;
        }
        catch (OcrUnavailableException)
        {
            return null; // the tool went away mid-intake; saving the document as it is
        }
    }

    /// <summary>
    /// Checks a photo of an identity document and, when the checks pass, saves it.
    /// </summary>
    /// <param name="anyway">The client has seen the warning and sent the document in all the same.
    /// Only the blur check is overruled this way.</param>
    public async Task<IdPhotoResult> SaveAsync(Customer customer, Guid userId, string actorName,
        Guid requestId, string kind, string side, string? uploadedName, byte[] content, bool anyway,
        CancellationToken ct = default)
    {
        // Anything other than a passport is handled as an ID card, and a passport has only a
        // front, so the stored name and the OCR path both follow from these two values alone.
        kind = kind == Passport ? Passport : IdCard;
        side = kind == Passport || side != "back" ? "front" : "back";
        var extension = Path.GetExtension(uploadedName ?? "").ToLowerInvariant();
        // Both spellings are stored and named as .jpg, so a JPEG always gets the same file name
        // whichever extension it came with.
        if (extension == ".jpeg") extension = ".jpg";

        // The order of these checks is the order of the codes: an unknown extension wins over an
        // empty file, and an empty file wins over an oversized one.
        if (!Extensions.Contains(extension)) return new IdPhotoResult("type");
        if (content.Length == 0) return new IdPhotoResult("empty");
        if (content.Length > MaxBytes) return new IdPhotoResult("too_large");

        // A .png holding a script is no more a photo than a .docm holding one is a report.
        if (!FileChecks.ContentMatchesExtension(extension, content.AsSpan(0, Math.Min(content.Length, 65536))))
            return new IdPhotoResult("content");

        // The virus check runs before anything is stored.
        var verdict = await scan.CheckBytesAsync(content,
            new ScanSubject("id_photo", uploadedName ?? "photo" + extension, customer.Id, userId, actorName), ct);
        if (!verdict.Allowed) return new IdPhotoResult(verdict.Code, Message: verdict.Message);

        // Only an explicit false stops the photo; a null from SharpAsync, meaning no engine or
        // nothing to judge, lets it through like a readable one.
        if (!anyway && await SharpAsync(content, extension, kind, side, ct) == false)
            return new IdPhotoResult("blurry");

        // The citizen service number is blacked out before the file is kept, where that succeeds.
        var name = FileName(kind, side, extension);
        // Redaction runs before the file is stored, but its outcome never stops the save; when it
        // fails, the original bytes and name are kept.
        var result = await redaction.RedactAsync(content, name, ct);
        if (result.IsRedacted)
        {
            content = result.Content;
            // The redaction may rename the file, for instance when it changes the format; without
            // a new name the chosen one stays.
            name = result.FileName ?? name;
        }

        UploadStart start;
        try
        {
            // The person the request is for is looked up on the customer's own requests only.
            var personId = await db.DocumentRequests.AsNoTracking()
                .Where(r => r.Id == requestId && r.CustomerId == customer.Id)
                .Select(r => r.PersonId)
                .SingleOrDefaultAsync(ct);

            start = await uploads.StartAsync(customer, userId, name, content.Length, ct,
                requestId: requestId, personId: personId);
            // The upload may already report bytes received, so sending resumes from that offset
            // rather than from zero.
            var offset = start.Received;
            while (offset < content.Length)
            {
                // The last chunk is shorter: 26214400 bytes at a 4194304-byte chunk size is six
                // full chunks and a final one of 1048576.
                var length = (int)Math.Min(start.ChunkSize, content.Length - offset);
                // The cast to int holds because content is a byte array, whose length fits an int.
                var chunk = content.AsSpan((int)offset, length).ToArray();
                await uploads.PutChunkAsync(customer, userId, start.Id, offset, chunk, length, ct);
                offset += length;
            }
        }
        catch (UploadException ex)
        {
            logger.LogInformation("An ID photo for {CustomerKey} was not stored: {Code}",
                customer.CustomerKey, ex.Code);
            return new IdPhotoResult("upload", Message: ex.Message);
        }

        // The upload row is looked up by its session after the chunks are in; when none exists,
        // the result is the upload code without a message.
        var upload = await db.Uploads.SingleOrDefaultAsync(u => u.UploadSessionId == start.Id, ct);
        if (upload is null) return new IdPhotoResult("upload");

        // The side the client chose is kept on the upload.
        await sides.SetSideAsync(upload, side, "client", actorName, ct);

        // Whether the number was checked, and what came of it, is kept on the upload.
        upload.BsnCheckedAt = result.State is "redacted" or "none" ? clock.GetUtcNow() : null;
        upload.BsnState = result.State switch
        {
            "redacted" => "before-storing",
            "none" => "none",
            _ => null,
        };

        if (result.IsRedacted)
        {
            audit.Add("wwft.id_bsn_redacted", customer.Id, "Upload", upload.Id.ToString(), new
            {
                upload.FileName, result.Boxes, result.Reasons, State = "before-storing",
                Anyway = anyway,
            }, userId, actorName);
        }

        // Side, number state and audit entry are all kept by this one save, so none of them is
        // stored without the others.
        await db.SaveChangesAsync(ct);
        return new IdPhotoResult("saved", upload.Id, upload.FileName, result.IsRedacted);
    }
}

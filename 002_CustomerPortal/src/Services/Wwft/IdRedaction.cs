using System.Linq.Expressions;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Blacks out the citizen service number on an accepted identity document
/// before it is kept (VISION-SSOT §16.1).
///
/// A document is checked when it is stored and again by the periodic job
/// for documents that have not been checked yet. The check reads the
/// stored original in SharePoint, and a document that has been checked is
/// not checked again until its check is cleared, so a repeated run neither
/// loses nor blacks out twice.
/// </summary>
public partial class IdRedaction(
    AppDbContext db,
    Recognition.IOcrEngine ocr,
    GraphConnector connector,
    SharePointFiles files,
    AuditLog audit,
    TimeProvider clock,
    ILogger<IdRedaction> logger,
    Recognition.TextExtractor extractor,
    Persons.IPhotoCodec? codec = null)
{
    /// <summary>The information has been changed before it is stored.</summary>
    public const string Redacted = "redacted";

    /// <summary>Left to Recognition — the changed file is the one that is stored.</summary>
    public const string BeforeStoring = "before-storing";

    /// <summary>Checked, and no service number was found.</summary>
    public const string NoneFound = "none";

    /// <summary>A readable document, but no way to produce a changed copy.</summary>
    public const string Unavailable = "unavailable";

    /// <summary>Not a format that can be opened to make this check.</summary>
    public const string Unsupported = "unsupported";

    /// <summary>The longest side carried on for orientation and size.</summary>
    private const int MaxSide = 4000;

    /// <summary>The longest side a PDF page is rendered at.</summary>
    private const int PdfMaxSide = 2600;

    /// <summary>A PDF with more pages is not opened for this check.</summary>
    private const int MaxPdfPages = 6;

    /// <summary>The JPEG quality of a picture in which a number has been blacked out.</summary>
    private const int JpegQuality = 90;

    /// <summary>
    /// Whether a photo codec and the OCR engine are available to black out
    /// a service number.
    /// </summary>
    public bool CanRedact => codec is not null && ocr.Status().Available;

    public Task<RedactionResult> RedactAsync(byte[] content, string fileName, CancellationToken ct = default) =>
        RedactAsync(content, fileName, null, ct);

    /// <summary>
    /// Takes the service number out of an original's bytes. Pictures and
    /// PDFs of up to six pages are checked; when an edit was recorded on the
    /// picture, it is read a second time with that edit applied.
    /// </summary>
    public async Task<RedactionResult> RedactAsync(byte[] content, string fileName,
        Recognition.PictureEdit? edit, CancellationToken ct = default)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        // Checked again here because RedactAsync is public and can be called without going through
        // CanRedact.
        if (codec is null || !ocr.Status().Available)
            return new RedactionResult(Unavailable, null, null, 0, []);
        try
        {
            // HEIC and WebP are accepted here in addition to the extractor's picture extensions,
            // as long as the codec can decode them.
            if (Recognition.TextExtractor.PictureExtensions.Contains(extension) || extension is ".heic" or ".webp")
                return await PictureAsync(content, fileName, extension, edit, ct);
            if (extension == ".pdf")
                return await PdfAsync(content, fileName, edit, ct);
        }
        // The OCR engine is not available. Nothing has been decided: the
        // scan is neither blacked out nor treated as checked (VISION-SSOT §16.1).
        catch (Recognition.OcrUnavailableException)
        {
            return new RedactionResult(Unavailable, null, null, 0, []);
        }
        // Reached only for an extension that is neither a picture nor a PDF.
        return new RedactionResult(Unsupported, null, null, 0, []);
    }

    /// <summary>
    /// One picture: decoded, turned by its stored orientation and scaled
    /// down, then checked. When a service number is found it is blacked out
    /// and the picture is encoded again, as PNG when it was one and as JPEG
    /// otherwise.
    /// </summary>
    private async Task<RedactionResult> PictureAsync(byte[] content, string fileName,
        string extension, Recognition.PictureEdit? edit, CancellationToken ct)
    {
        var decoded = await codec!.DecodeAsync(content, MaxSide, ct);
        if (decoded is null)
            // A format the codec cannot decode.
            return new RedactionResult(Unsupported, null, null, 0, []);
        // The orientation is read from the original bytes because the decoded picture no longer
        // carries it. Boxes are found and painted on this turned, scaled picture, which is also
        // what gets stored.
        var picture = Persons.PhotoShaping.ScaleDown(
            Persons.PhotoShaping.Orient(decoded, Persons.PhotoShaping.ReadOrientation(content)), MaxSide);
        var boxes = await FindAsync(picture, edit, ct);
        if (boxes.Count == 0)
            return new RedactionResult(NoneFound, null, null, 0, []);
        BsnLocator.Paint(picture, boxes);
        var png = extension == ".png";
        return new RedactionResult(
            Redacted,
            png
                ? await codec.EncodePngAsync(picture, ct)
                // JPEG has no alpha channel: transparent pixels are
                // flattened onto white.
                : await codec.EncodeJpegAsync(Persons.PhotoShaping.FlattenOnWhite(picture), JpegQuality, ct),
            png || extension is ".jpg" or ".jpeg" ? fileName : Path.ChangeExtension(fileName, ".jpg"),
            boxes.Count,
            [.. boxes.Select(b => b.Reason).Distinct().Order(StringComparer.Ordinal)]);
    }

    /// <summary>
    /// The boxes of one picture. Read as it is and, when an edit was
    /// recorded, again with that edit applied; the boxes of the second
    /// reading are mapped back onto the picture as it is.
    /// </summary>
    private async Task<List<RedactBox>> FindAsync(Recognition.BgraImage picture,
        Recognition.PictureEdit? edit, CancellationToken ct)
    {
        // The OCR engine reads PNG bytes, so the picture is encoded once per reading.
        var boxes = BsnLocator.FindUnturned((await ocr.ReadImageWithWordsAsync(
            await codec!.EncodePngAsync(picture, ct), ct)).Boxes);
        if (edit is not null && !edit.IsNone)
        {
            var spoken = await ocr.ReadImageWithWordsAsync(
                await codec!.EncodePngAsync(picture.Apply(edit), ct), ct);
            // Boxes that fall outside the picture once mapped back are dropped.
            var ratio = (double)picture.Width / picture.Height;
            // Boxes are added, not merged, so one number found in both readings is counted and
            // painted twice; painting twice changes nothing.
            boxes.AddRange(BsnLocator.FindUnturned(spoken.Boxes)
                .Select(b => b.Unedited(edit, ratio))
                .Where(b => b.W > 0 && b.H > 0));
        }
        return boxes;
    }

    /// <summary>
    /// A PDF is looked at by rasterising each page, and its file is only
    /// replaced when there is something to hide. Every page is checked, so
    /// a page that has nothing on it does not end the check.
    /// </summary>
    private async Task<RedactionResult> PdfAsync(byte[] content, string fileName,
        Recognition.PictureEdit? edit, CancellationToken ct)
    {
        var pages = await extractor.PdfPageCountAsync(content, ct);
        // Null means the page count could not be read. Zero pages, or more than six, are not
        // opened.
        if (pages is null or < 1 or > MaxPdfPages)
            return new RedactionResult(Unsupported, null, null, 0, []);
        var pictures = new List<Recognition.BgraImage>();
        var reasons = new List<string>();
        var count = 0;
        for (var page = 0; page < pages; page++)
        {
            // The recorded edit belongs to the first page, so no other page
            // is turned or lit on its account.
            var rendered = await ocr.RenderAsync(content, true, page, null,
                png: false, maxSide: PdfMaxSide, ct);
            var picture = rendered is null ? null : await codec!.DecodeAsync(rendered.Bytes, PdfMaxSide, ct);
            // One page that cannot be rendered or decoded makes the whole PDF Unsupported, so a
            // partial redaction is never stored.
            if (picture is null)
                return new RedactionResult(Unsupported, null, null, 0, []);
            // Only page 0 gets the edit; every page still gets its own unedited reading.
            var boxes = await FindAsync(picture, page == 0 ? edit : null, ct);
            BsnLocator.Paint(picture, boxes);
            count += boxes.Count;
            reasons.AddRange(boxes.Select(b => b.Reason));
            pictures.Add(picture);
        }
        if (count == 0)
            return new RedactionResult(NoneFound, null, null, 0, []);
        // The new PDF holds only the page images, so text or layers of the original that could
        // still carry the number are not copied over.
        var document = new PdfSharp.Pdf.PdfDocument();
        foreach (var picture in pictures)
        {
            var bytes = await codec!.EncodeJpegAsync(Persons.PhotoShaping.FlattenOnWhite(picture), JpegQuality, ct);
            var image = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(bytes));
            var page = document.AddPage();
            // Rendered at 200 dpi, so a page is its width x height / 200 inches.
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(picture.Width * 72.0 / 200);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(picture.Height * 72.0 / 200);
            using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
        }
        await using var output = new MemoryStream();
        document.Save(output, false);
        return new RedactionResult(Redacted, output.ToArray(), fileName, count,
            [.. reasons.Distinct().Order(StringComparer.Ordinal)]);
    }

    /// <summary>
    /// Blacks out the citizen service number on an accepted identity
    /// document and records the outcome. Run when the document is stored
    /// (content already held) and again from the periodic job (content
    /// fetched); a document that has been checked is left as it is.
    /// </summary>
    public async Task<string?> CheckStoredAsync(Guid uploadId, byte[]? content,
        string? actorName = null, CancellationToken ct = default)
    {
        var upload = await db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId, ct);
        // A document already checked returns its recorded state unchanged. One with no SharePoint
        // item, or checked while redaction is unavailable, is left unchecked.
        if (upload is null || (upload.BsnCheckedAt is not null ||
            string.IsNullOrEmpty(upload.SharePointItemId) || !CanRedact))
            return upload?.BsnState;

        var drive = await db.Customers.AsNoTracking()
            .Where(c => c.Id == upload.CustomerId).Select(c => c.SharePointDriveId).SingleOrDefaultAsync(ct);
        GraphConnection connection;
        try { connection = await connector.ConnectAsync(ct, allowWrite: true); }
        // Not connected: tried again on a later run.
        catch (GraphNotReadyException) { return null; }
        // A customer without a drive of its own uses the connection's default drive.
        drive ??= connection.DriveId;
        var itemPath = $"drives/{drive}/items/{Uri.EscapeDataString(upload.SharePointItemId!)}";

        // The download is capped at 30 MiB (30 × 1024 × 1024 = 31,457,280 bytes). A null from
        // GetBytesAsync leaves content null, and the upload is then marked Unsupported.
        content ??= await connection.Graph.GetBytesAsync($"{itemPath}/content", 30 * 1024 * 1024, ct) is { } f
            ? f.Item1 : null;
        if (content is null)
            return await MarkAsync(upload, Unsupported, actorName, ct);

        // The edit recorded on the picture, so that a number that is only
        // readable with it applied is found too.
        var edit = Recognition.PictureEdit.Parse(await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.UploadId == upload.Id).Select(r => r.PictureEditJson).FirstOrDefaultAsync(ct));
        var result = await RedactAsync(content, upload.FileName, edit, ct);
        // The OCR engine is unavailable: left unchecked, so a later run tries again.
        if (result.State == Unavailable)
            return null;
        if (!result.IsRedacted)
        {
            // Nothing to black out. A file already redacted keeps that state.
            return await MarkAsync(upload,
                upload.BsnState is Redacted or BeforeStoring ? upload.BsnState! : result.State, actorName, ct);
        }

        // The redacted copy goes into the original's folder.
        var parentUp = await connection.Graph.GetAsync(
            $"{itemPath}?$select=id,name,parentReference", ct);
        var folder = parentUp.TryGetProperty("parentReference", out var parentOf)
            && parentOf.TryGetProperty("id", out var parentId) ? parentId.GetString() : null;
        // Without a parent folder there is nowhere to put the copy; the upload stays unchecked and
        // is tried again.
        if (folder is null) return null;

        // A picture that is encoded again as JPEG gets a .jpg name.
        var name = result.FileName ?? upload.FileName;
        var saved = await files.UploadAsync(connection, (drive, folder), name, result.Content!, ct);
        // The original is deleted only after the redacted copy has been uploaded, so a failed
        // upload still leaves a stored file. The order is kept: with the delete first, a failed
        // upload would leave nothing.
        var original = await DeleteForGoodAsync(connection.Graph, itemPath, ct);
        // The row points at the copy at once, so a later failure leaves it on a file that exists
        // and the periodic job checks that copy again.
        upload.SharePointItemId = saved.Id;
        upload.BsnState = Redacted;
        await db.SaveChangesAsync(CancellationToken.None);
        var finalName = saved.Name;
        // SharePoint may store the copy under another name when the folder already holds that
        // name. The original has been deleted by now, so a rename to the intended name can
        // succeed; a failed rename keeps SharePoint's name rather than failing the check.
        if (!string.Equals(saved.Name, name, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var renamed = await connection.Graph.PatchAsync($"drives/{drive}/items/{Uri.EscapeDataString(saved.Id)}",
                    new Dictionary<string, object?> { ["name"] = name }, ct);
                finalName = renamed.TryGetProperty("name", out var renamedName) ? renamedName.GetString() ?? name : name;
            }
            catch (GraphException exception)
            {
                logger.LogInformation(
                    "The redacted file {Id} keeps the name SharePoint gave it: {Message}",
                    upload.Id, exception.Message);
            }
        }

        var oldFileName = upload.FileName;
        upload.SharePointItemId = saved.Id;
        // The name is cut to 260 characters and the path to 600, the longest the stored columns
        // are given here.
        upload.FileName = finalName.Length <= 260 ? finalName : finalName[..260];
        upload.SizeBytes = result.Content!.Length;
        if (upload.SharePointPath is { } path)
        {
            // The folder part of the path is kept up to and including its last '/'; a path without
            // '/' becomes the bare name.
            var folderPath = path.Contains('/') ? path[..(path.LastIndexOf('/') + 1)] : "";
            var newPath = folderPath + upload.FileName;
            upload.SharePointPath = newPath.Length <= 600 ? newPath : newPath[..600];
        }
        // Records that carry the file name follow the new one.
        if (upload.FileName != oldFileName)
        {
            foreach (var recognition in await db.DocumentRecognitions.Where(r => r.UploadId == upload.Id).ToListAsync(ct))
                recognition.FileName = upload.FileName;
            foreach (var recognition in await db.WwftIdDocuments.Where(d => d.UploadId == upload.Id).ToListAsync(ct))
                recognition.FileName = upload.FileName;
            foreach (var link in await db.DocumentRequestUploads.Where(l => l.UploadId == upload.Id).ToListAsync(ct))
                link.FileName = upload.FileName;
        }
        upload.BsnCheckedAt = clock.GetUtcNow();
        upload.BsnState = Redacted;
        audit.Add("wwft.id_bsn_redacted", upload.CustomerId, "Upload", upload.Id.ToString(),
            new { file = upload.FileName, boxes = result.Boxes, reasons = result.Reasons, original, stored = "stored" },
            actorName: actorName ?? "system");
        // Apart from the file id and state saved after the delete, nothing is written until here:
        // the name, path, renamed records, the checked
        // time and the audit entry are saved together. An exception earlier leaves BsnCheckedAt
        // null, so the periodic job picks the upload up again.
        await db.SaveChangesAsync(ct);
        return Redacted;
    }

    private async Task<string?> MarkAsync(Upload upload, string state, string? actorName, CancellationToken ct)
    {
        upload.BsnCheckedAt = clock.GetUtcNow();
        upload.BsnState = state;
        audit.Add("wwft.id_bsn_checked", upload.CustomerId, "Upload", upload.Id.ToString(),
            new { file = upload.FileName, state }, actorName: actorName ?? "system");
        await db.SaveChangesAsync(ct);
        return state;
    }

    /// <summary>
    /// Clears the check on an upload whose picture or word positions were
    /// corrected, so that the periodic job looks at the document again.
    /// Returns false when there is nothing to do it on.
    /// </summary>
    public async Task<bool> RecheckAfterEditAsync(Guid uploadId, CancellationToken ct = default)
    {
        if (!CanRedact)
            return false;
        var upload = await db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId, ct);
        if (upload is null || upload.BsnCheckedAt is null)
            return false;
        // Not an identity document: nothing to check again.
        if (upload.IdSide is null
            && !await db.DocumentRecognitions.AnyAsync(r => r.UploadId == uploadId && r.DocumentType == "id-document", ct)
            && !await db.WwftIdDocuments.AnyAsync(d => d.UploadId == uploadId, ct))
            return false;
        // Only the check time is cleared; BsnState is kept, so CheckStoredAsync still knows a file
        // was redacted before. The change is not saved here; the caller must save it.
        upload.BsnCheckedAt = null;
        return true;
    }

    /// <summary>
    /// Identity documents whose check has not been run yet, oldest first.
    /// </summary>
    public Task<List<Guid>> PendingAsync(int max, CancellationToken ct = default) =>
        db.Uploads.AsNoTracking()
            .Where(u => u.BsnCheckedAt == null && u.SharePointItemId != ""
                && (u.IdSide != null || db.DocumentRecognitions.Any(r => r.UploadId == u.Id && r.DocumentType == "id-document")
                    || db.WwftIdDocuments.Any(d => d.UploadId == (Guid?)u.Id)))
            .OrderBy(u => u.CompletedAt).Select(u => u.Id).Take(max).ToListAsync(ct);

    /// <summary>
    /// Runs the check on documents not yet looked at. One document at a
    /// time so that a failure on one does not stand in the way of the rest.
    /// </summary>
    public async Task<int> RunPendingAsync(int max = 20, CancellationToken ct = default)
    {
        if (!CanRedact)
            return 0;
        var done = 0;
        foreach (var id in await PendingAsync(max, ct))
        {
            try
            {
                // A null result means the document was not decided (not connected, OCR
                // unavailable, no parent folder), so it is not counted as done.
                if (await CheckStoredAsync(id, null, "system", ct) is not null)
                    done++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Left without a record, so the document is tried again.
                logger.LogWarning("Blacking out the BSN on upload {Id} failed; it is tried again later: {Type}",
                    id, exception.GetType().Name);
            }
            // Each document starts from an empty change tracker, so changes left unsaved by a
            // document that threw are not saved along with the next one.
            db.ChangeTracker.Clear();
        }
        return done;
    }

    /// <summary>
    /// Deletes the stored original so that the number does not linger in SharePoint's recycle bin: permanently where
    /// SharePoint allows it, otherwise an ordinary delete. Says which of the two happened, for the audit entry.
    /// </summary>
    private static async Task<string> DeleteForGoodAsync(GraphClient graph, string itemPath, CancellationToken ct)
    {
        try
        {
            await graph.PostAsync($"{itemPath}/permanentDelete", new { }, ct);
            return "deleted";
        }
        catch (GraphException)
        {
            await graph.DeleteAsync(itemPath, ct);
            return "recycle bin";
        }
    }
}

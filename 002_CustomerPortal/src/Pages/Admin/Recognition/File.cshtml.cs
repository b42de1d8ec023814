using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Tax;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>One recognition job: the file, how it was read and what the portal learned
/// from it, with the tools to correct the picture, read it again and teach fields.</summary>
public class FileModel(AppDbContext db, DocumentRequestService requests,
    DocumentDuplicates duplicates, CustomerPortal.Services.M365.GraphConnector connector, TextExtractor extractor,
    RecognitionAnalyzer analyzer, LearnedLayoutService layouts,
    Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L,
    IOcrEngine ocr, AuditLog audit, TimeProvider clock, StoredReadings readings) : PageModel
{
    /// <summary>The machine-readable zones found in the file and how their checks came
    /// out (only after an admin asked for it).</summary>
    public IReadOnlyList<MrzReadingCheck>? MrzChecks { get; private set; }
    public string? MrzError { get; private set; }

    /// <summary>Reads the machine-readable zone of the file in every way the portal can and
    /// shows which reading passes its checks (only admins; nothing of it is stored).</summary>
    public async Task<IActionResult> OnPostMrzAsync(Guid id, CancellationToken ct)
    {
        // Only Owner or Admin may run this; everyone else gets Forbid before the job is even
        // looked up.
        if (!IsAdmin) return Forbid();
        var job = await db.DocumentRecognitions.AsNoTracking().SingleOrDefaultAsync(r => r.Id == id, ct);
        var customer = job is null ? null : await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == job.CustomerId, ct);
        // Missing job, missing customer and a customer the viewer may not manage all give
        // NotFound, so staff cannot tell which of them applies.
        if (job is null || customer is null || !(await requests.ViewerAsync(User)).MayManage(customer.AccountManagerId)) return NotFound();

        var extension = Path.GetExtension(job.FileName).ToLowerInvariant();
        var zones = new List<MrzZoneReading>();
        try
        {
            var content = await RecognitionWorker.EditedAsync(ocr, job,
                await RecognitionWorker.DownloadAsync(db, connector, job, ct), ct);
            // Zone-by-zone reading only runs for PDFs and pictures; every file also gets the
            // whole-page reading below, so zones is never empty after a successful read.
            if (extension == ".pdf" || TextExtractor.PictureExtensions.Contains(extension))
                zones.AddRange(await ocr.ReadMrzZoneAsync(content, extension == ".pdf", ct));
            var whole = await extractor.ExtractAsync(job.FileName, content, ct);
            // The whole text is added last with 0 as its last value, so the diagnosis also
            // compares the reading that recognition actually used.
            zones.Add(new MrzZoneReading(whole.Text, "Whole page (as read for recognition)", 0));
            // The current UTC year is passed so the checks can judge dates relative to now.
            MrzChecks = MrzSelection.Diagnose(zones, clock.GetUtcNow().Year);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Only the OCR-unavailable message is shown as it is; any other failure gets one
            // localized text, so exception details never reach the page.
            MrzError = e is OcrUnavailableException ? e.Message : L["The file could not be fetched from SharePoint or read."].Value;
        }
        // Only counts are logged, never the zone text, because the zones may come from a sensitive
        // ID document.
        audit.Add("recognition.mrz_diagnosis", job.CustomerId, nameof(DocumentRecognition), job.Id.ToString(),
            new { Readings = zones.Count, Valid = MrzChecks?.Count(c => c.ChecksValid) ?? 0 });
        await db.SaveChangesAsync(ct);
        // The diagnosis runs through OnGetAsync so the page is rebuilt with MrzChecks or MrzError
        // already set; the audit entry above is saved even when reading failed.
        return await OnGetAsync(id);
    }

    public RecognitionTemplate? Template { get; private set; }
    public IReadOnlyList<TeachField> TeachFields { get; private set; } = [];
    public bool IdTeach { get; private set; }
    public RecognitionInfo Info { get; private set; } = null!;
    public string CustomerName { get; private set; } = "";
    public DateTimeOffset? UploadedAt { get; private set; }
    public string? Text { get; private set; }
    public string? ErrorDetail { get; private set; }
    public DuplicateOf? DuplicateOf { get; private set; }
    public bool IsAdmin => User.IsInRole("Owner") || User.IsInRole("Admin");
    public IReadOnlyList<string> RereadChanges { get; private set; } = [];
    public DateTimeOffset? RereadChangedAt { get; private set; }

    public async Task<IActionResult> OnGetAsync(Guid id)
    {
        var info = await RecognitionView.FindAsync(db, id);
        var customer = info is null ? null : await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == info.CustomerId);
        var viewer = await requests.ViewerAsync(User);
        if (info is null || customer is null || !viewer.MayManage(customer.AccountManagerId)) return NotFound();

        Info = info;
        CustomerName = customer.DisplayName;
        UploadedAt = await db.Uploads.AsNoTracking().Where(u => u.Id == info.UploadId).Select(u => u.CompletedAt).SingleOrDefaultAsync();
        var row = await db.DocumentRecognitions.AsNoTracking().Where(r => r.Id == id)
            .Select(r => new { r.Text, r.ErrorDetail, r.Sensitive, r.RereadChangedAt, r.RereadChangesJson, r.PictureEditJson, r.ReadEngine, r.UploadId }).SingleAsync();
        Edit = PictureEdit.Parse(row.PictureEditJson);
        ReadEngine = row.ReadEngine;
        RereadChangedAt = row.RereadChangedAt;
        RereadChanges = RecognitionWorker.ReadChanges(row.RereadChangesJson);
        // The text of a sensitive file is never put on the page, even when the row still holds it.
        Text = row.Sensitive ? null : row.Text;
        ErrorDetail = row.ErrorDetail;
        DuplicateOf = (await duplicates.ForCustomerAsync(info.CustomerId)).GetValueOrDefault(id);

        var t = await db.DocumentRecognitions.AsNoTracking().Where(r => r.Id == id).Select(r => r.TemplateId).SingleAsync();
        Template = t is null ? null : await db.RecognitionTemplates.AsNoTracking().SingleOrDefaultAsync(x => x.Id == t);
        var kind = info.DocumentType;
        // Teaching by picture region is only for sensitive ID documents; any other kind uses the
        // learned fields for its document type.
        IdTeach = row.Sensitive && kind == "id-document";
        TeachFields = IdTeach ? IdLayouts.Fields : LearnedLayouts.FieldsFor(kind);
        // The teaching guide is built only for non-sensitive files; fields marked "absent" in the
        // template do not count as taught.
        if (!IdTeach && !row.Sensitive)
        {
            var taken = LearnedLayouts.ParseJson<TemplateField>(Template?.FieldsJson)
                .Where(f => f.Where != "absent").Select(f => f.Key);
            GuideSteps = TeachGuide.Steps(kind, info.Facts, info.DetectedYear, taken,
                null, TeachGuide.AbsentKeys(Template), L);
        }
        if (kind == "id-document")
        {
            // The front and back of the same identity document: linked with one click.
            var idUpload = row.UploadId;
            var upload = await db.Uploads.AsNoTracking()
                .SingleOrDefaultAsync(u => u.Id == idUpload && u.CustomerId == info.CustomerId);
            // The upload must belong to the same customer as the job; otherwise side, check and
            // person information stay empty.
            if (upload is not null)
            {
                Sides = await HttpContext.RequestServices.GetRequiredService<IdDocumentSides>().InfoAsync(upload);
                // Dismissed checks are skipped, so IdCheck is the newest check that stands.
                IdCheck = await db.WwftIdDocuments.AsNoTracking()
                    .Where(d => d.UploadId == idUpload && d.Status != WwftIdDocumentStatus.Dismissed)
                    .OrderByDescending(d => d.CreatedAt).FirstOrDefaultAsync();
                // A confirmed person comes before a proposed one.
                var person = IdCheck?.PersonId ?? IdCheck?.ProposedPersonId;
                if (person is not null)
                    PersonName = await db.Persons.AsNoTracking()
                        .Where(p => p.Id == person).Select(p => p.DisplayName).SingleOrDefaultAsync();
            }
        }
        if (IdTeach)
        {
            // The kind and issuing country the latest check of this ID document gave.
            var uploadId = row.UploadId;
            // Unlike IdCheck, failed checks count here: the newest check decides the kind and
            // country.
            var checkedAs = await db.WwftIdDocuments.AsNoTracking()
                .Where(d => d.UploadId == uploadId)
                .OrderByDescending(d => d.CreatedAt)
                .Select(d => new { d.DocumentKind, d.IssuingCountry }).FirstOrDefaultAsync();
            // "other" is not a usable kind for learning a layout, so it is treated the same as
            // having no kind.
            IdKind = checkedAs is not null && !string.IsNullOrEmpty(checkedAs.DocumentKind) && checkedAs.DocumentKind != "other"
                ? checkedAs.DocumentKind : null;
            IdCountry = checkedAs is not null && !string.IsNullOrEmpty(checkedAs.IssuingCountry) ? checkedAs.IssuingCountry : null;
        }
        return Page();
    }

    public IdSideInfo? Sides { get; private set; }

    /// <summary>The latest WWFT check of this ID document that did not fail, when it has
    /// one.</summary>
    public WwftIdDocument? IdCheck { get; private set; }
    public string? PersonName { get; private set; }
    public string SideLabel(IdSidePart part)
        => string.Join(" ", new[] { L[WwftIdDocumentText.Kind(part.Kind)].Value, part.PersonName }
            .Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>Marks a picture of an ID document as its front or back (staff override).</summary>
    public async Task<IActionResult> OnPostSideAsync(Guid id, string side, [FromServices] IdDocumentSides sides, CancellationToken ct)
    {
        var upload = await IdUploadAsync(id, ct);
        // Only a recognised side value is accepted; anything else gives NotFound, like a missing
        // upload.
        if (upload is null || !IdDocumentSides.IsSide(side)) return NotFound();
        await sides.SetSideAsync(upload, side, "staff", null, ct);
        TempData["Message"] = side == "front" ? L["Saved: this is the front."].Value : L["Saved: this is the back."].Value;
        return RedirectToPage(new { id });
    }

    /// <summary>Links this picture of an ID document to its front (empty = no link). The
    /// back then counts as its half, and the pair as one ID document.</summary>
    public async Task<IActionResult> OnPostPairAsync(Guid id, string? front, [FromServices] IdDocumentSides sides, CancellationToken ct)
    {
        var upload = await IdUploadAsync(id, ct);
        // An empty link is only accepted as the literal "none"; any other value that is not a Guid
        // gives NotFound, so a bad value can never clear a link.
        var frontId = Guid.TryParse(front, out var f) ? f : (Guid?)null;
        if (upload is null || (frontId is null && front is not "none")) return NotFound();
        // LinkAsync returning false, for example for an unknown front, also gives NotFound.
        if (!await sides.LinkAsync(upload, frontId, "staff", null, ct))
            return NotFound();
        TempData["Message"] = frontId is null
            ? L["Saved: this back is not linked to a front."].Value
            : L["Saved: the back is linked to its front. Together they count as one ID document."].Value;
        return RedirectToPage(new { id });
    }

    private async Task<Upload?> IdUploadAsync(Guid id, CancellationToken ct)
    {
        var job = await JobAsync(id, ct, allowId: true);
        // Only ID-document jobs give an upload; the query is tracked so the side and link services
        // can change it.
        return job is null || job.DocumentType != "id-document" ? null
            : await db.Uploads.SingleOrDefaultAsync(u => u.Id == job.UploadId && u.CustomerId == job.CustomerId, ct);
    }

    public bool IsPicture => TextExtractor.PictureExtensions.Contains(
        Path.GetExtension(Info.FileName ?? "").ToLowerInvariant());
    public bool CanEditPicture => RecognitionWorker.CanEditPicture(Info.FileName);
    public PictureEdit? Edit { get; private set; }
    public string? ReadEngine { get; private set; }
    public bool NeedsKind => IdTeach; public bool NeedsCountry => IdTeach;
    public string? IdKind { get; private set; }
    public string? IdCountry { get; private set; }

    /// <summary>A picture of one page of the file (1-based), downloaded again from
    /// SharePoint (the file is not kept here), turned as asked. With "original" the page
    /// is shown as uploaded, without the saved cut.</summary>
    public async Task<IActionResult> OnGetPictureAsync(Guid id, int pageNumber, int turn, bool original, CancellationToken ct)
    {
        var job = await JobAsync(id, ct, allowId: true);
        if (job is null) return NotFound();
        var ext = Path.GetExtension(job.FileName).ToLowerInvariant();
        // Office files count as paged like a PDF, because they are rendered page by page.
        var pdf = ext == ".pdf" || OfficeReading.IsOffice(job.FileName);
        if (!OfficeReading.ShowsPages(job.FileName)) return NotFound();
        byte[] content;
        try { content = await extractor.ForPagesAsync(job.FileName,
            await RecognitionWorker.DownloadAsync(db, connector, job, ct), ct); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return NotFound(); }
        // The page may show an ID document, so browsers must not cache it.
        Response.Headers.CacheControl = "no-store";
        // The saved cut is shown on the first page: what is read after a save.
        // The "original" control shows the page as uploaded, without edit.
        var savedCut = original || (pdf && pageNumber > 1) ? null : PictureEdit.Parse(job.PictureEditJson);
        // The viewer's turn is added after the saved cut. For example, a saved 90° turn plus a 90°
        // view turn shows the page at 180°.
        var shown = savedCut?.ThenTurn(turn) ?? PictureEdit.Turned(turn);
        // Page numbers are 1-based in the request and 0-based for the renderer; 0 or less gives
        // the first page.
        var rendered = await ocr.RenderAsync(content, pdf, Math.Max(0, pageNumber - 1), shown.IsNone ? null : shown, ct: ct);
        if (rendered is not null) return File(rendered.Bytes, rendered.ContentType);
        // Without rendering, a picture file can still be shown as it is when it is not
        // turned or cut.
        if (!pdf && shown.IsNone)
        {
            var image = content;
            // Unknown picture extensions are sent as JPEG.
            var type = ext switch { ".png" => "image/png", ".gif" => "image/gif", ".bmp" => "image/bmp",
                ".tif" or ".tiff" => "image/tiff", _ => "image/jpeg" };
            return File(image, type);
        }
        return NotFound();
    }

    /// <summary>Saves how the picture is turned and cut (the staff's work): every reading of
    /// the file uses the corrected picture until this is changed again — the file in
    /// SharePoint is not changed. The file is then read again.</summary>
    public async Task<IActionResult> OnPostEditAsync(Guid id, int turn, string? angle, string? x, string? y, string? w, string? h, bool reset,
        [FromServices] RecognitionQueue queue, [FromServices] RecognitionSignal signal, [FromServices] RecognitionWorker worker,
        [FromServices] CustomerPortal.Services.Wwft.IdRedaction redaction, CancellationToken ct)
    {
        // The job is tracked so setting PictureEditJson in SaveEditAsync is saved.
        var job = await JobAsync(id, ct, allowId: true, track: true);
        if (job is null || !RecognitionWorker.CanEditPicture(job.FileName)) return NotFound();
        // The edit is saved before the reread starts, so the new reading uses the edited picture.
        await SaveEditAsync(job, PictureEdit.Posted(turn, angle, x, y, w, h, reset), redaction, audit, db, ct);
        var read = await ReadNowAsync(id, queue, signal, worker, ct);
        // The message says whether the picture is now read as uploaded or as edited.
        var message = $"{(PictureEdit.Parse(job.PictureEditJson) is null ? L["The picture is read as uploaded again."] : L["Saved: the picture is turned and cut this way each time it is read; the file in SharePoint stays as it is."])} {ReadNowText(read)}";
        if (WantsJson) return new JsonResult(new { read, message });
        TempData["Message"] = message;
        return RedirectToPage(new { id });
    }

    /// <summary>Stores how the picture is turned and cut, has the redaction of an ID
    /// document checked again after the edit and notes it in the audit log.</summary>
    public static async Task SaveEditAsync(DocumentRecognition job, PictureEdit? edit,
        CustomerPortal.Services.Wwft.IdRedaction redaction, AuditLog audit, AppDbContext db,
        CancellationToken ct, string? from = null)
    {
        // A null edit clears the saved edit, so the picture is read as uploaded.
        job.PictureEditJson = edit?.ToJson();
        // The redaction check runs after the edit because turning or cutting changes where the
        // zone sits.
        var mrz = await redaction.RecheckAfterEditAsync(job.UploadId, ct);
        audit.Add("recognition.picture_edited", job.CustomerId, nameof(DocumentRecognition), job.Id.ToString(),
            from != null ? new { job.FileName, Edit = edit?.ToString() ?? "none", Mrz = mrz, From = from }
                         : (object)new { job.FileName, Edit = edit?.ToString() ?? "none", Mrz = mrz });
        // The edit, the recheck result and the audit entry are all committed in one save.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// This is how long a staff request waits for a reread before the background queue takes over.
    /// </summary>
    public static readonly TimeSpan ReadNowLimit = TimeSpan.FromSeconds(90);

    /// <summary>Reads the file again now, while the user waits up to the limit; when that
    /// takes longer, the background queue finishes it.</summary>
    public async Task<IActionResult> OnPostReadNowAsync(Guid id,
        [FromServices] RecognitionQueue queue, [FromServices] RecognitionSignal signal,
        [FromServices] RecognitionWorker worker, CancellationToken ct)
    {
        if (await JobAsync(id, ct, allowId: true) is null) return NotFound();
        var read = await ReadNowAsync(id, queue, signal, worker, ct);
        if (WantsJson) return new JsonResult(new { read, message = ReadNowText(read) });
        TempData["Message"] = ReadNowText(read);
        return RedirectToPage(new { id });
    }

    private bool WantsJson => Request.Headers.Accept.Any(a => a?.Contains("application/json", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>True when the reading was read now; false when it will be done in the
    /// background; null when the file is busy in another process.</summary>
    public static async Task<bool?> ReadNowAsync(Guid id, RecognitionQueue queue,
        RecognitionSignal signal, RecognitionWorker worker, CancellationToken ct)
    {
        // RetryAsync returning false means another process holds the job, so no reading is started
        // here.
        if (!await queue.RetryAsync(id, ct)) return null;
        var done = await worker.ProcessNowAsync(id, ReadNowLimit, ct);
        // When the reread does not finish in time, the worker is woken so the queue picks it up at
        // once.
        if (!done) signal.Wake();
        return done;
    }

    private string ReadNowText(bool? read) => read switch
    {
        true => L["Read again: what is shown below is the new reading."].Value,
        false => L["Reading takes longer; the portal finishes it in the background. Refresh this page in a moment."].Value,
        _ => L["The file is being read right now; refresh this page in a moment."].Value,
    };

    /// <summary>Reads the words in one rectangle of a page (the reading is not stored) —
    /// point at a field when the portal did not learn it, so it can be taught. The
    /// rectangle and the file are turned the way staff sees them.</summary>
    public async Task<IActionResult> OnPostRegionAsync(Guid id, int page, int turn,
        string x, string y, string w, string h, string field, CancellationToken ct)
    {
        var job = await JobAsync(id, ct, allowId: true);
        var area = job is null ? null : TeachBox.Area(x, y, w, h);
        if (job is null || area is null) return NotFound();
        var ext = Path.GetExtension(job.FileName).ToLowerInvariant();
        var pdf = ext == ".pdf";
        Response.Headers.CacheControl = "no-store";
        IReadOnlyList<RegionReading> readings;
        try
        {
            // The file as it is read everywhere else — cut as it is, and turned onto
            // the way of reading.
            var content = await RecognitionWorker.EditedAsync(ocr, job,
                await RecognitionWorker.DownloadAsync(db, connector, job, ct), ct);
            // The rectangle is widened by 0.01 on every side, so words touching its edge are still
            // read. For example, x 0.20 with w 0.10 becomes x 0.19 with w 0.12.
            var cutTurn = PictureEdit.Turned(turn)
                .Inner(area.X - 0.01, area.Y - 0.01, area.W + 0.02, area.H + 0.02);
            // Sensitive files are read only through OCR of the cut region; the other files use
            // TeachBox, with the extracted word boxes for Office files.
            readings = !TeachBox.CanRead(job.FileName) ? []
                : job.Sensitive
                ? await ocr.ReadRegionAsync(content, pdf, Math.Max(0, page - 1), cutTurn, ct)
                : await TeachBox.ReadFileAsync(ocr, job.FileName, content, page, turn, area,
                    OfficeReading.IsOffice(job.FileName)
                        ? (await extractor.ExtractAsync(job.FileName, content, ct)).Boxes
                        : null, ct);
        }
        catch (OcrUnavailableException e)
        {
            return new JsonResult(new { error = e.Message, readings = Array.Empty<object>() });
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new JsonResult(new { error = L["The file could not be fetched from SharePoint or read."].Value, readings = Array.Empty<object>() });
        }
        audit.Add("recognition.region_read", job.CustomerId, nameof(DocumentRecognition), job.Id.ToString(),
            job.Sensitive ? new { field, readings.Count } : (object)new { field, readings.Count, Version = 3d });
        await db.SaveChangesAsync(ct);
        if (!job.Sensitive) return new JsonResult(new { readings = TeachBox.Readings(readings, TeachBox.Field(field)) });
        // ID document: nothing is kept; each reading shows the value it would give for
        // the field.
        var teach = IdLayouts.Field(field) ?? LearnedLayouts.Field(field);
        return new JsonResult(new
        {
            readings = readings.Select(r => new { r.Engine, r.Text,
                value = teach is null ? null : LearnedLayouts.ValueOf(teach, [r.Text]) }),
        });
    }

    /// <summary>Teaches a field of an ID document from one rectangle of its picture; the
    /// layout is learned per kind and issuing country.</summary>
    public async Task<IActionResult> OnPostTeachRegionAsync(Guid id, string field, int page, int turn,
        string x, string y, string w, string h, string? value, string? kind, string? country, CancellationToken ct)
    {
        var job = await JobAsync(id, ct, allowId: true, track: true);
        // Region teaching is only for sensitive ID documents; any other file gives NotFound.
        if (job is null || !job.Sensitive || job.DocumentType != "id-document") return NotFound();
        var (taught, template, error) = await layouts.TeachIdRegionAsync(job, field ?? "",
            Math.Max(1, page), TeachBox.Number(x), TeachBox.Number(y), TeachBox.Number(w), TeachBox.Number(h),
            value, User.Identity?.Name ?? "", ct, kind, country);
        TempData["Message"] = taught is not null
            ? L["Saved: {0}. ID documents of this kind and country ({1}) are also read at this place from now on (learned from {2} example(s)); only the place and the printed label are kept.",
                RecognitionView.FactLabel(taught, L), template.Name, template.Examples].Value
            : TeachError(error);
        return RedirectToPage(new { id });
    }

    private string TeachError(string error) => error switch
    {
        "country" => L["Check the ID document first (kind and issuing country): its layout is learned per kind and country."],
        "date" => L["The words selected are not a date."],
        "height" => L["The words selected are not a height."],
        "nothing" => L["Select the words of the figure first, then choose what it is."],
        _ => L["The words selected do not fit this field."],
    };

    /// <summary>Only a job of one of the user's customers; a sensitive scan only when it is
    /// an ID document and that is allowed.</summary>
    private async Task<DocumentRecognition?> JobAsync(Guid id, CancellationToken ct, bool allowId = false, bool track = false)
    {
        var job = await (track ? db.DocumentRecognitions : db.DocumentRecognitions.AsNoTracking()).SingleOrDefaultAsync(r => r.Id == id, ct);
        var customer = job is null ? null : await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == job.CustomerId, ct);
        var viewer = job is null || customer is null ? null : await requests.ViewerAsync(User);
        // A sensitive job is returned only when the caller allows ID documents and the job is one;
        // any other sensitive job is hidden as missing.
        return job is null || customer is null || !viewer!.MayManage(customer.AccountManagerId)
                        || (job.Sensitive && (!allowId || job.DocumentType != "id-document")) ? null : job;
    }

    /// <summary>The words of the file, for the teaching view: the kept copy when there is
    /// one. Without it the page says why and links to reading them now; with "now" the
    /// file is read at once, and the words of a file that is not sensitive are kept.</summary>
    public async Task<IActionResult> OnGetWordsAsync(Guid id, CancellationToken ct, bool now = false)
    {
        var (job, extracted) = await LoadAsync(id, ct, allowId: true, readNow: now);
        Response.Headers.CacheControl = "no-store";
        // A job with no words, when "now" was not asked, returns JSON with an explanation instead
        // of NotFound.
        if (job is not null && extracted is null && !now)
        {
            // Still being read by the queue, or the words are not kept: say so, with a
            // link to read them now.
            var readUrl = Url.Page("/Admin/Recognition/File", "Words", new { id, now = true });
            // While the queue is still reading, no read-now link is offered, so the file is not
            // read twice at once.
            return new JsonResult(RecognitionView.IsActive(job.Status)
                ? new { words = Array.Empty<object>(), error = L["Still being read in the background. Reload the page in a moment."].Value,
                        readUrl = (string?)null, readLabel = (string?)null }
                : new { words = Array.Empty<object>(),
                        error = job.Sensitive ? L["The words of an identity document are not kept. Read them now to point at them (nothing is stored)."].Value
                                              : L["The words of this file are not kept (it was read before words were kept, or the text was removed after the set number of days)."].Value,
                        readUrl, readLabel = L["Read the words now"].Value });
        }
        if (job is null || extracted is null) return NotFound();
        // Words read now are kept, so the next view does not read the file again.
        // Words of sensitive files are never kept.
        if (now && !job.Sensitive)
        {
            await readings.KeepAsync(job, extracted, ct);
            await db.SaveChangesAsync(ct);
        }
        // Picture links are only added for file kinds that OnGetPictureAsync can render.
        var picture = OfficeReading.ShowsPages(job.FileName);
        return new JsonResult(new
        {
            pages = (extracted.Boxes ?? []).Select(p => new {
                p.Number, ratio = p.Ratio, scanned = p.Source, turn = p.Turn, engine = p.Engine,
                image = picture
                    ? Url.Page("/Admin/Recognition/File", "Picture", new { id, pageNumber = p.Number, turn = p.Turn })
                    : null,
                words = p.Words.Select(w => new object[] { w.Text, w.X, w.Y, w.W, w.H })
            }),
        });
    }

    /// <summary>What is still to learn for this file's kind, in the order it sits in the
    /// document.</summary>
    public IReadOnlyList<GuideStep> GuideSteps { get; private set; } = [];

    /// <summary>The value the words under the cursor give for a field, read by the same
    /// rules the next reading uses.</summary>
    public IActionResult OnPostValue(string field, List<string>? text)
    {
        Response.Headers.CacheControl = "no-store";
        return new JsonResult(new { value = TeachGuide.Preview(field, text) });
    }

    /// <summary>Teaches every field of a saved teaching list at once, from this file's
    /// words.</summary>
    public async Task<IActionResult> OnPostGuideAsync(Guid id, string guide, CancellationToken ct)
    {
        var (job, extracted) = await LoadAsync(id, ct, track: true, readNow: true);
        if (job is null) return NotFound();
        if (extracted is null)
        {
            TempData["Message"] = L["The file could not be fetched from SharePoint to learn from."].Value;
            return RedirectToPage(new { id });
        }
        var (taught, skipped, notOnFile, _, typedOnly) =
            await layouts.TeachManyAsync(job, extracted, job.CustomerId, TeachGuide.Parse(guide),
                User.Identity?.Name ?? "", ct);
        // Words that do not fit their field take priority in the message over the learned and
        // skipped counts.
        TempData["Message"] = notOnFile.Count > 0
            ? L["These words do not fit their field: {0}. Point at them again.", string.Join(", ",
                notOnFile.Select(k => RecognitionView.TeachLabel(k, job.DocumentType, L)))].Value
            : L["Saved: {0} field(s) learned, {1} not on these documents. Documents from the same sender are read again.", taught, skipped].Value
              + (typedOnly > 0 ? " " + L["{0} value(s) typed in for this document only: not learned.", typedOnly].Value : "");
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostTeachAsync(Guid id, string field, int page, string words, string label, CancellationToken ct,
        string? kind = null, string? country = null)
    {
        var (job, extracted) = await LoadAsync(id, ct, track: true, allowId: true, readNow: true);
        if (job is null) return NotFound();
        if (extracted is null)
        {
            TempData["Message"] = L["The file could not be fetched from SharePoint to learn from."].Value;
            return RedirectToPage(new { id });
        }
        // Sensitive ID documents learn only the place and label per kind and country; other files
        // learn per sender through TeachAsync.
        if (job.Sensitive)
        {
            var (taughtId, template, error) = await layouts.TeachIdAsync(job, extracted, field ?? "", page,
                Indexes(words), Indexes(label), User.Identity?.Name ?? "", ct, kind, country);
            TempData["Message"] = taughtId is not null
                ? L["Saved: {0}. ID documents of this kind and country ({1}) are also read at this place from now on (learned from {2} example(s)); only the place and the printed label are kept.",
                    RecognitionView.FactLabel(taughtId, L), template.Name, template.Examples].Value
                : TeachError(error);
            return RedirectToPage(new { id });
        }
        var (taught, error2) = await layouts.TeachAsync(job, extracted, job.CustomerId, field ?? "", page,
            Indexes(words), Indexes(label), User.Identity?.Name ?? "", ct);
        TempData["Message"] = taught is not null
            ? L["Saved: {0} = {1}. Documents from {2} are read this way from now on (learned from {3} example(s)).",
                RecognitionView.FactLabel(taught.Field, L), taught.Value, taught.Template.Name, taught.Template.Examples].Value
            : error2 switch
            {
                "amount" => L["The words selected are not an amount."].Value,
                "year" => L["The words selected are not a year."].Value,
                "iban" => L["The words selected are not a valid IBAN."].Value,
                "date" => L["The words selected are not a date."].Value,
                "period" => L["The words selected are not a period (for example: 1e kwartaal 2015 or januari 2015)."].Value,
                _ => L["Select the words of the figure first, then choose what it is."].Value,
            };
        return RedirectToPage(new { id });
    }

    /// <summary>Teaches that a block of fields repeats in documents like this one (every
    /// account, location or person), starting from the fields taught for the first one.</summary>
    public async Task<IActionResult> OnPostRepeatAsync(Guid id, string? kind, bool more, CancellationToken ct)
    {
        var (job, extracted) = await LoadAsync(id, ct, track: true, readNow: true);
        if (job is null) return NotFound();
        if (extracted is null)
        {
            TempData["Message"] = L["The file could not be fetched from SharePoint to learn from."].Value;
            return RedirectToPage(new { id });
        }
        var (found, block, error) = await layouts.RepeatAsync(job, extracted, kind ?? "", more, User.Identity?.Name ?? "", ct);
        TempData["Message"] = error is null
            ? block is null
                ? L["No repeating block: only the first one is read."].Value
                : block.Anchor == "@iban"
                    ? L["Learned: every account (IBAN) is read. On this document: {0} found.", found].Value
                    : L["Learned: every block that starts with \"{0}\" is read. On this document: {1} found.", block.Anchor, found].Value
            : kind == "accounts"
                ? L["Point at the first account's IBAN first, then tick this."].Value
                : error == "anchor"
                    ? L["No heading or label was found to start a block with. Point at the label of the first field too (\"its label\"), then try again."].Value
                    : kind == "locations"
                        ? L["Point at the fields of the first location first (vestigingsnummer, trade name, address), then tick this."].Value
                        : L["Point at the fields of the first person first (name, date of birth, function, authority), then tick this."].Value;
        return RedirectToPage(new { id });
    }

    /// <summary>The repeating blocks learned for this file's template.</summary>
    public IReadOnlyList<TemplateBlock> Blocks => LearnedLayouts.ParseJson<TemplateBlock>(Template?.BlocksJson);

    /// <summary>Sets the kind of a file and teaches it from this file; "other" only marks it
    /// as another document, which is not asked about again. Sensitive kinds cannot be set
    /// here.</summary>
    public async Task<IActionResult> OnPostTypeAsync(Guid id, string type, CancellationToken ct)
    {
        // A null, unknown or sensitive type is rejected before any loading, so ID kinds cannot be
        // set here.
        if (type is null || !DocumentTypes.All.Contains(type) || DocumentTypes.IsSensitive(type)) return BadRequest();
        if (type == "other")
        {
            // "other" only needs the job, not its words, so the file is not downloaded for it.
            var confirm = await LoadOtherAsync(id, ct);
            if (confirm is null) return NotFound();
            await layouts.ConfirmOtherAsync(confirm, ct);
            TempData["Message"] = L["Saved as other document. It is filed under Overig and not asked about again."].Value;
            return RedirectToPage(new { id });
        }
        var (job, extracted) = await LoadAsync(id, ct, track: true, readNow: true);
        if (job is null) return NotFound();
        if (extracted is null)
        {
            TempData["Message"] = L["The file could not be fetched from SharePoint to learn from."].Value;
            return RedirectToPage(new { id });
        }
        var saved = await layouts.SetTypeAsync(job, extracted, job.CustomerId, type,
            await analyzer.ContextAsync(job.CustomerId, ct), User.Identity?.Name ?? "", ct);
        TempData["Message"] = L["Saved: {0}. Documents from {1} are recognised as this kind from now on (learned from {2} example(s)).",
            RecognitionView.TypeName(type, L), saved.Name, saved.Examples].Value;
        return RedirectToPage(new { id });
    }

    /// <summary>A readable job of one of the user's customers with its words: the kept copy
    /// when there is one; otherwise, when asked and the job is not being read, the file is
    /// read now.</summary>
    private async Task<(DocumentRecognition? job, ExtractedText? text)> LoadAsync(Guid id, CancellationToken ct, bool track = false, bool allowId = false, bool readNow = true)
    {
        ExtractedText? kept = null;
        var job = await (track ? db.DocumentRecognitions : db.DocumentRecognitions.AsNoTracking()).SingleOrDefaultAsync(r => r.Id == id, ct);
        var customer = job is null ? null : await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == job.CustomerId, ct);
        var viewer = await requests.ViewerAsync(User);
        if (job is null || customer is null || !viewer.MayManage(customer.AccountManagerId)
            || (job.Sensitive && (!allowId || job.DocumentType != "id-document"))
            || !TextExtractor.CanRead(job.FileName)) return (null, null);
        // The kept copy is never used for sensitive files; they are always read again.
        if (!job.Sensitive && (kept = await readings.LoadAsync(job.Id, ct)) is not null) return (job, kept);
        // A job that is still being read is not read a second time here; the caller gets the job
        // without words.
        if (!readNow || RecognitionView.IsActive(job.Status)) return (job, null);
        try
        {
            // The file as it is read — edited (cut, turned) when the admin set that way,
            // so the numbers of the words point into the picture everyone sees.
            var content = await RecognitionWorker.EditedAsync(ocr, job,
                await RecognitionWorker.DownloadAsync(db, connector, job, ct), ct);
            return (job, await extractor.ExtractAsync(job.FileName, content, ct));
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return (job, null); }
    }

    /// <summary>A job of one of the user's customers that is not sensitive, for marking it
    /// as another document.</summary>
    private async Task<DocumentRecognition?> LoadOtherAsync(Guid id, CancellationToken ct)
    {
        // The job is tracked because ConfirmOtherAsync may change it.
        var job = await db.DocumentRecognitions.SingleOrDefaultAsync(r => r.Id == id, ct);
        var customer = job is null ? null : await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == job.CustomerId, ct);
        var viewer = await requests.ViewerAsync(User);
        return job is null || customer is null || !viewer.MayManage(customer.AccountManagerId) || job.Sensitive ? null : job;
    }

    /// <summary>The word numbers posted as a comma-separated list (at most 40; anything that
    /// is not a number is skipped).</summary>
    private static List<int> Indexes(string? list)
        => (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(v => int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1)
            .Where(i => i >= 0).Take(40).ToList();

    /// <summary>Marks the changes found when the file was read again as reviewed: they are
    /// noted in the audit log and no longer shown.</summary>
    public async Task<IActionResult> OnPostRereadReviewedAsync(Guid id,
        [FromServices] AuditLog audit, CancellationToken ct)
    {
        var job = await db.DocumentRecognitions.SingleOrDefaultAsync(r => r.Id == id, ct);
        var customer = job is null ? null : await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == job.CustomerId, ct);
        var viewer = job is null || customer is null ? null : await requests.ViewerAsync(User);
        if (job is null || customer is null || !viewer!.MayManage(customer.AccountManagerId)) return NotFound();
        // Reviewing when there are no changes does nothing and writes no audit entry.
        if (job.RereadChangedAt is not null)
        {
            audit.Add("recognition.reread_reviewed", job.CustomerId, nameof(DocumentRecognition), job.Id.ToString(),
                new { job.FileName, Changes = RecognitionWorker.ReadChanges(job.RereadChangesJson) });
            job.RereadChangedAt = null;
            job.RereadChangesJson = null;
            await db.SaveChangesAsync(ct);
        }
        return RedirectToPage(new { id });
    }

    /// <summary>Marks this file relevant or not: not relevant adds a rule for the next ZIP
    /// intake, on the chosen basis. Nothing else about the file is changed; the files
    /// already in Not needed stay where they are.</summary>
    public async Task<IActionResult> OnPostRelevanceAsync(Guid id, string relevant, string? reason,
        string? basis, string? keywords,
        [FromServices] CustomerPortal.Services.Recognition.Training.TrainingService training,
        CancellationToken ct)
    {
        // Sensitive jobs are excluded, so relevance cannot be marked on an ID document.
        var job = await JobAsync(id, ct);
        if (job is null || relevant is not ("yes" or "no")) return NotFound();
        // An unknown or missing basis falls back to the default enum value.
        var chosen = Enum.TryParse<CustomerPortal.Services.Recognition.Training.RelevanceBasis>(basis, true, out var chosenBasis)
            ? chosenBasis : default;
        var (rule, still, problem) = await training.MarkDocumentAsync(job, relevant == "yes", chosen, keywords, reason, User.Identity?.Name, ct);
        // A problem takes priority; a rule is only reported when there is no problem.
        if (problem is not null)
        {
            TempData["Error"] = L["A rule can't be made on that: choose another basis (no variant, sender or kind known, or no words given)."].Value;
        }
        else if (rule is not null)
        {
            TempData["Message"] = L["Not relevant: from now on the ZIP intake puts such documents in Not needed ({0}).", rule.Label].Value;
        }
        else TempData["Message"] = still.Count == 0
            ? L["Relevant: noted. No saved rule drops documents like this one."].Value
            : L["Relevant: noted. These saved rules still put documents like this one in Not needed: {0}. Change them on \"What the portal learned\".",
                string.Join(", ", still.Select(r => r.Label))].Value;
        return RedirectToPage(new { id });
    }
}

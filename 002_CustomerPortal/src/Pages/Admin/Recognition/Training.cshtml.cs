/*
 * Runs the staff training screen in two modes: a doubt queue of documents the recognition is
 * unsure about, and a training queue where documents are read and taught one at a time.
 * OnPageHandlerExecutionAsync checks every named handler before it runs. OnGetAsync then chooses
 * the view, tries the doubt queue first and otherwise loads the current training document with its
 * reading, variants and guide steps. Post handlers change state through the injected services, put
 * a localized outcome in TempData "Message" or "Error" and redirect, so the next GET rebuilds the
 * page. JSON handlers give the browser word boxes, page pictures and region readings.
 */
using System.Globalization;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Recognition.Training;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>
/// Staff trains the portal: documents are read one by one from one queue, and the doubts the
/// portal has about uploads are handled from the same page.
/// </summary>
/// <remarks>
/// Handlers that act on one training document are refused unless that document is the staff
/// member's own (<see cref="OnPageHandlerExecutionAsync"/>); an owner/admin may touch any.
/// </remarks>
[Authorize(Policy = "Staff")]
[RequestSizeLimit(MaxUpload)]
[RequestFormLimits(MultipartBodyLengthLimit = MaxUpload)]
public class TrainingModel(TrainingService training, LearnedOverviewService learned, IOcrEngine ocr,
    IStringLocalizer<SharedResource> L, DoubtQueueService doubts, DocumentRequestService requests,
    AppDbContext db, TextExtractor extractor) : PageModel
{
    /// <summary>Enough for one large multi-page scan.</summary>
    public const long MaxUpload = 512L * 1024 * 1024;

    /// <summary>
    /// Matched case-insensitively against the handler name, which is the method name without On,
    /// the verb and Async. A handler missing from this set is refused to anyone who is not an owner
    /// or admin. Examples are Clear, Check, DeleteExample, DeleteFiles, RenameVariant and
    /// DeleteVariant.
    /// </summary>
    private static readonly HashSet<string> StaffHandlers = new(StringComparer.OrdinalIgnoreCase)
    {
        "DoubtWords", "DoubtPicture", "DoubtType", "DoubtTeach", "DoubtGuide", "DoubtMark", "Value", "DoubtRegion", "DoubtTurn", "DoubtEdit",
        "Upload", "Uploaded", "Words", "Picture", "Classify", "Teach", "Repeat", "Found", "Handle", "Skip", "Remove", "Guide", "Region", "Turn", "Edit", "HandOver"
    };

    /// <summary>The handlers that act on one document rather than on the queue as a whole.</summary>
    private static readonly HashSet<string> OwnDocumentHandlers = new(StringComparer.OrdinalIgnoreCase)
    { "Words", "Picture", "Classify", "Teach", "Repeat", "Found", "Handle", "Skip", "Remove", "Guide", "Region", "Turn", "Edit", "HandOver" };

    /// <summary>How long the screen waits for a reading on its own.</summary>
    public static readonly TimeSpan ReadNowLimit = TimeSpan.FromSeconds(90);

    /// <summary>The views the page can show.</summary>
    public static readonly string[] Views = ["queue", "variants", "examples"];

    /// <summary>
    /// True for either role. It lifts the handler checks, widens OnlyBy to everyone and unlocks the
    /// variants and examples views.
    /// </summary>
    public bool IsAdmin => User.IsInRole("Owner") || User.IsInRole("Admin");

    /// <summary>The staff member the queue is limited to; null for an owner/admin, who sees everyone's.</summary>
    private string? OnlyBy => IsAdmin ? null : ByName ?? "";

    /// <summary>
    /// Only staff handlers may be called by staff, and a handler that names one document only on
    /// the staff member's own document (an owner/admin may act on anyone's).
    /// </summary>
    public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // Null or empty for the unnamed OnGetAsync handler, which skips both checks below.
        var handler = context.HandlerMethod?.Name;
        // The default handler has no name: only a named handler has to carry the permission.
        if (!IsAdmin && !string.IsNullOrEmpty(handler))
        {
            // The allow-list is checked before any document lookup, so a handler outside it is
            // refused with 403 without touching the database.
            if (!StaffHandlers.Contains(handler)) { context.Result = Forbid(); return; }
            // Needs a bound "id" argument of type Guid that training.IsByAsync confirms for
            // ByName. A missing id, an id of the wrong type and another staff member's document
            // all get the same 404. The Doubt* handlers are not in this set; they look up their
            // document with the viewer from requests.ViewerAsync instead.
            if (OwnDocumentHandlers.Contains(handler)
                && !(context.HandlerArguments.TryGetValue("id", out var arg) && arg is Guid id && await training.IsByAsync(id, ByName, context.HttpContext.RequestAborted)))
            { context.Result = NotFound(); return; }
        }
        // Runs the handler only when neither check set context.Result.
        await next();
    }

    // ---- doubt mode: everything to handle comes to one queue -------------------------------------

    /// <summary>The document a doubt is about, when doubts are being handled one by one.</summary>
    [BindProperty(SupportsGet = true)] public Guid? Doubt { get; set; }

    /// <summary>Where <see cref="Doubt"/> lives.</summary>
    [BindProperty(SupportsGet = true)] public string? Source { get; set; }

    /// <summary>
    /// Starts empty so the page can read Items and Remaining even when LoadDoubtAsync did not run,
    /// for example when Id is given.
    /// </summary>
    public DoubtQueue Doubts { get; private set; } = new([], 0);
    /// <summary>
    /// Set only in OnGetAsync. When true, the page shows the doubt queue instead of a training
    /// document.
    /// </summary>
    public bool DoubtMode { get; private set; }
    /// <summary>
    /// The document that LoadDoubtAsync found. It stays null when no doubt is named and the queue
    /// is empty, or when FindAsync finds nothing.
    /// </summary>
    public DoubtDocument? DoubtDoc { get; private set; }
    public DoubtItem? DoubtItem { get; private set; }
    /// <summary>
    /// One-based place of DoubtDoc in Doubts.Items. It is 0 when the named document is not in the
    /// listed queue.
    /// </summary>
    public int DoubtPosition { get; private set; }

    /// <summary>The kind the document is teachable as; <c>other</c> is not teachable.</summary>
    public string? DoubtKind
    {
        // Both a missing job type and "other" give null, which TeachGuide.Steps and
        // LearnedLayouts.FieldsFor then receive as the kind.
        get { var kind = DoubtDoc?.Job.DocumentType; return kind is null or "other" ? null : kind; }
    }

    /// <summary>The guide for the document in the doubt queue: its fields to teach, step by step.</summary>
    public IReadOnlyList<GuideStep> GuideSteps { get; private set; } = [];

    /// <summary>What to say about a doubt in the strip at the top of the page.</summary>
    public string DoubtReason(DoubtItem item) => item.Reason switch
    {
        "unknown" => L["The portal does not know what kind of document this is."].Value,
        "low" => L["The portal thinks this is {0}, but is only {1}% sure.", RecognitionView.TypeName(item.Type, L), item.Confidence ?? 0].Value,
        _ => L["The portal misses: {0}.", string.Join(", ", item.Missing.Select(k => RecognitionView.TeachLabel(k, item.Type, L)))].Value
    };

    /// <summary>
    /// Fills the doubt-mode properties. It lists the queue, picks the named doubt or the first
    /// listed one, finds that document, places it in the list, and builds its guide steps and
    /// fields from the job's matched template and stored facts.
    /// </summary>
    private async Task LoadDoubtAsync(CancellationToken ct)
    {
        // The viewer is passed to both ListAsync and FindAsync, so both calls see the queue with
        // the same visibility.
        var viewer = await requests.ViewerAsync(User, ct);
        // ByName may be null for a user without an identity name; it is passed through unchanged.
        Doubts = await doubts.ListAsync(viewer, ByName, ct);

        // The first one, when nothing is named.
        var first = Doubt.HasValue ? (Source, Doubt.Value)
            : Doubts.Items.FirstOrDefault() is { } item ? (item.Source, item.Id) : ((string?)null, Guid.Empty);
        // Guid.Empty marks the case with no named doubt and an empty queue; FindAsync is then not
        // called. A named Doubt with no Source still reaches FindAsync, with a null source.
        DoubtDoc = first.Item2 == Guid.Empty ? null
            : await doubts.FindAsync(viewer, first.Item1, first.Item2, ct);
        if (DoubtDoc is null) return;

        // FindIndex gives -1 when the named document has dropped out of the listed queue.
        // DoubtPosition is then 0 and DoubtItem falls back to the document's own item.
        var position = Doubts.Items.ToList().FindIndex(i => i.Id == DoubtDoc.Item.Id);
        DoubtPosition = position + 1;
        DoubtItem = position >= 0 ? Doubts.Items[position] : DoubtDoc.Item;

        var job = DoubtDoc.Job;
        // Loaded read-only and only when the job has a TemplateId. A missing template gives null,
        // and the ParseJson and AbsentKeys calls below receive null.
        var template = job.TemplateId is { } id ? await db.RecognitionTemplates.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct) : null;
        // Fields the template records as "absent" do not count as known, so the guide still offers
        // them.
        var known = LearnedLayouts.ParseJson<TemplateField>(template?.FieldsJson).Where(f => f.Where != "absent").Select(f => f.Key);
        // The doubt guide passes null where OnGetAsync passes the reading's expected keys.
        GuideSteps = TeachGuide.Steps(DoubtKind, LearnedLayouts.ParseJson<DocumentFact>(job.FactsJson), job.DetectedYear, known,
            null, TeachGuide.AbsentKeys(template), L);
        // Uses DoubtKind, so an "other" or untyped document gets LearnedLayouts.FieldsFor(null).
        TeachFields = LearnedLayouts.FieldsFor(DoubtKind);
    }

    /// <summary>Previews the value one guided step would learn from the words sent along.</summary>
    public IActionResult OnPostValue(string field, List<string>? text)
    {
        Response.Headers.CacheControl = "no-store"; // a reading is a person's data
        // Nothing is loaded here: the preview comes only from the posted field name and words. The
        // handler is in StaffHandlers but takes no id, so the per-document check does not apply to
        // it.
        return new JsonResult(new { text = TeachGuide.Preview(field, text) });
    }

    /// <summary>The document's text with where each word sits: what the picture is drawn from.</summary>
    public async Task<IActionResult> OnGetDoubtWordsAsync(Guid id, string? source, CancellationToken ct)
    {
        // The lookup uses this request's viewer. The document is only extracted when it was found.
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        var read = doc is null ? null : await doubts.ExtractAsync(doc, ct);
        // A missing document and a failed extraction both give 404.
        if (doc is null || read is null) return NotFound();
        Response.Headers.CacheControl = "no-store"; // a reading is a person's data
        // Page picture URLs are sent only for file types whose pages are shown; otherwise each
        // page carries a null picture.
        var picture = OfficeReading.ShowsPages(doc.Job.FileName);
        // Words are sent as compact arrays of text, x, y, width and height. Null Boxes become an
        // empty page list rather than an error.
        return new JsonResult(new
        {
            pages = (read.Boxes ?? []).Select(p => new
            {
                p.Number, p.Ratio, p.Source, p.Turn, p.Engine,
                picture = picture ? Url.Page("/Admin/Recognition/Training", "DoubtPicture", new { id, source, pageNumber = p.Number, turn = p.Turn }) : null,
                words = p.Words.Select(w => new object[] { w.Text, w.X, w.Y, w.W, w.H })
            }),
        });
    }

    /// <summary>One page of a doubt's document as a picture, turned the way it was read.</summary>
    public async Task<IActionResult> OnGetDoubtPictureAsync(Guid id, string? source, int pageNumber, int turn, CancellationToken ct)
    {
        // Content is fetched only for a document the viewer can find; either one missing gives
        // 404.
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        var content = doc is null ? null : await doubts.ContentAsync(doc, ct);
        if (doc is null || content is null) return NotFound();
        // Office files count as pdf for RenderAsync as well as .pdf files. The extension is
        // compared without regard to case.
        var pdf = Path.GetExtension(doc.Job.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || OfficeReading.IsOffice(doc.Job.FileName);
        // Checked after the lookups, so an unshowable file type still costs a FindAsync and a
        // ContentAsync before it gets its 404.
        if (!OfficeReading.ShowsPages(doc.Job.FileName)) return NotFound();
        // ForPagesAsync replaces the raw bytes with what RenderAsync draws from. A file it cannot
        // read gives 404 instead of an error page.
        try { content = await extractor.ForPagesAsync(doc.Job.FileName, content, ct); }
        catch (UnreadableFileException) { return NotFound(); }
        Response.Headers.CacheControl = "no-store";

        // Only the posted turn is applied, not a saved edit. That matches the turn each page
        // reports in the words JSON.
        var shown = PictureEdit.Turned(turn);
        // The page number is 1-based and the render index 0-based, clamped at 0: page 3 renders
        // index 2, and page 0 or a negative page renders index 0. A turn of none is passed as
        // null.
        var picture = await ocr.RenderAsync(content, pdf, Math.Max(0, pageNumber - 1), shown.IsNone ? null : shown, false, 2000, ct);
        // RenderAsync may give null, for example when the page does not exist; that becomes 404.
        if (picture is null) return NotFound();
        return File(picture.Bytes, picture.ContentType);
    }

    /// <summary>
    /// Mark part of a page and read the document's values from what it says: the browser sends
    /// the box's corners as proportions of the page.
    /// </summary>
    public async Task<IActionResult> OnPostDoubtRegionAsync(Guid id, string? source, int page, int turn,
        string? x, string? y, string? w, string? h, string? field, [FromServices] AuditLog audit, CancellationToken ct)
    {
        // Both the document lookup and the box are resolved before any check, so a missing
        // document and an unparseable box get the same 404.
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        // TeachBox.Area gives null when the four posted strings do not form a usable area.
        var box = TeachBox.Area(x, y, w, h);
        if (doc is null || box is null) return NotFound();

        // Content may be null. In that case RegionAsync answers with the fetch error instead of
        // 404.
        var content = await doubts.ContentAsync(doc, ct);
        // Only when the document has no FilePath is the content first passed through
        // RecognitionWorker.EditedAsync with its job, before the region is read.
        if (content is not null && doc.FilePath is null) content = await RecognitionWorker.EditedAsync(ocr, doc.Job, content, ct);

        // The log records that a region was read, not what it holds.
        audit.Add("recognition.region_read", doc.Item.CustomerId,
            doc.Item.Source == "intake" ? "BulkIntakeItem" : "DocumentRecognition", id.ToString(),
            new { doc.Item.Source, Field = field, Ratio = 3.0 });

        // An office file is read off its pages.
        IReadOnlyList<PageBoxes>? pages = OfficeReading.IsOffice(doc.Job.FileName) ? (await doubts.ExtractAsync(doc, ct))?.Boxes : null;
        // Office files also pass their extracted page boxes, because their region is read from
        // those boxes, not from a rendered picture.
        return await RegionAsync(content, doc.Job.FileName, page, turn, box, field, pages, ct);
    }

    /// <summary>Mark part of a page and read the example's values from what it says.</summary>
    public async Task<IActionResult> OnPostRegionAsync(Guid id, int page, int turn, string? x, string? y, string? w, string? h, string? field,
        [FromServices] AuditLog audit, CancellationToken ct)
    {
        // training.FindAsync takes no viewer; which document may be touched is decided by
        // OnPageHandlerExecutionAsync, since Region is in OwnDocumentHandlers.
        var doc = await training.FindAsync(id, ct);
        // An unparseable box gives 404, as a missing document does.
        var box = TeachBox.Area(x, y, w, h);
        if (doc is null || box is null) return NotFound();
        // The entry is written before the content is fetched, so it is logged even if the fetch
        // fails.
        audit.Add("recognition.region_read", null, "TrainingDocument", id.ToString(), new { Field = field, Ratio = 3.0 });
        // The content as the document is read, which may differ from the stored upload.
        var content = await training.ContentAsReadAsync(doc, ct);
        // Office pages come from the stored reading. If there is none, null is passed and TeachBox
        // reads the content alone.
        return await RegionAsync(content, doc.FileName, page, turn, box, field, OfficeReading.IsOffice(doc.FileName) ? training.Read(id)?.Pages : null, ct);
    }

    /// <summary>
    /// Shared by both region handlers. It reads the marked box from the file, turns failures into a
    /// localized error string in the JSON, and always answers 200 JSON, even on failure, so the
    /// browser can show the message.
    /// </summary>
    private async Task<IActionResult> RegionAsync(byte[]? content, string fileName, int page, int turn, TeachBoxArea box, string? field,
        IReadOnlyList<PageBoxes>? pages, CancellationToken ct)
    {
        // Region readings are page content, so they are not cached, as with the other JSON
        // handlers.
        Response.Headers.CacheControl = "no-store";
        string? error = null;
        IReadOnlyList<RegionReading> readings = [];
        // A missing file and a file type TeachBox cannot read share one message, and no reading is
        // tried.
        if (content is null || !TeachBox.CanRead(fileName)) error = L["The file could not be fetched to learn from."].Value;
        else
        {
            // An unavailable OCR engine reports its own message. Any other failure becomes a
            // generic one. The filter lets an OperationCanceledException through only when this
            // request's token was cancelled, so an abandoned request still ends as cancelled.
            try { readings = await TeachBox.ReadFileAsync(ocr, fileName, content, page, turn, box, pages, ct); }
            catch (OcrUnavailableException e) { error = e.Message; }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { error = L["The box could not be read."].Value; }
        }

        // Pending changes on the shared context are saved on every path, including failed
        // readings.
        await db.SaveChangesAsync(ct);
        // The readings are shaped for the requested field; an unknown or empty field name goes
        // through TeachBox.Field as it is.
        return new JsonResult(new { error, readings = TeachBox.Readings(readings, TeachBox.Field(field)) });
    }

    /// <summary>
    /// A doubt's proposal was wrong: staff picks what the document actually is, and the portal
    /// learns to recognise documents like it as that kind.
    /// </summary>
    public async Task<IActionResult> OnPostDoubtTypeAsync(Guid id, string? source, string? type, CancellationToken ct)
    {
        // "id-document" is routed away before the list check below, which refuses unknown and
        // sensitive kinds.
        if (type == "id-document") return await DoubtIdAsync(id, source, ct);

        // Refused choices go back to the same doubt with an error, and the document is not looked
        // up.
        if (type is null || !DocumentTypes.All.Contains(type) || DocumentTypes.IsSensitive(type))
        {
            TempData["Error"] = L["Choose the kind of document."].Value;
            // Keeps the same doubt and source open, so staff can choose again.
            return RedirectToPage(new { doubt = id, source });
        }
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        if (doc is null) return NotFound();

        // "Other" is not one of the portal's kinds: there is nothing to teach it.
        if (type == "other")
        {
            // Confirming "other" teaches nothing, and the redirect carries no doubt, so the page
            // moves on to the first remaining doubt.
            await doubts.ConfirmOtherAsync(doc, ByName ?? "", ct);
            TempData["Message"] = L["Saved as other document. It is filed under Overig and not asked about again."].Value;
            return RedirectToPage();
        }

        // A null result means the file could not be fetched; the message then uses the fetch
        // error.
        var matched = await doubts.SetTypeAsync(doc, type, ByName ?? "", ct);
        // The success text joins two localized sentences: what was learned from how many examples,
        // then the pointer to step 2.
        TempData[matched is null ? "Error" : "Message"] = matched is null
            ? L["The file could not be fetched to learn from."].Value
            : L["Saved: {0}. Documents from {1} are recognised as this kind from now on (learned from {2} example(s)).",
                RecognitionView.TypeName(type, L), matched.Name, matched.Examples].Value + " " +
              L["Now point at its fields (step 2)."].Value;
        // Stays on the same doubt so its fields can be taught next.
        return RedirectToPage(new { doubt = id, source });
    }

    /// <summary>
    /// The document is an identity document: it is not used for training, and the ID check is
    /// confirmed for the upload (<see cref="IdHandover.ConfirmUploadAsync"/>).
    /// </summary>
    private async Task<IActionResult> DoubtIdAsync(Guid id, string? source, CancellationToken ct)
    {
        // Looked up with the viewer, like every doubt handler.
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        if (doc is null) return NotFound();
        // Only a single upload can be marked here; any other source is sent back with an error on
        // the same doubt.
        if (doc.Item.Source != "upload")
        {
            TempData["Error"] = L["A file of a company ZIP can't be marked as an identity document here: accept the ZIP first."].Value;
            return RedirectToPage(new { doubt = id, source });
        }

        // Loaded tracked, with SingleAsync, so ConfirmUploadAsync can change the job on this
        // context; a missing row throws.
        var job = await db.DocumentRecognitions.SingleAsync(r => r.Id == doc.Job.Id, ct);
        // IdHandover is resolved per request here instead of through the constructor. The returned
        // flag tells whether the reading finished now.
        var read = await HttpContext.RequestServices.GetRequiredService<IdHandover>().ConfirmUploadAsync(job, ByName, ct);
        // The doubt is marked handled only after the ID confirmation has returned.
        await doubts.MarkAsync(doc, DoubtMarkState.Handled, ByName, ct);

        // When reading was not finished, a note about background reading is added to the message.
        TempData["Message"] = L["Saved as an identity document: not used for training. The ID check is proposed for the person in the WWFT file and the BSN is blacked out."].Value +
            (read ? "" : " " + L["Reading takes longer; the portal finishes it in the background."].Value);
        // No route values, so the page opens the next doubt.
        return RedirectToPage();
    }

    /// <summary>Turning or straightening the picture of a document in the doubt queue.</summary>
    public async Task<IActionResult> OnPostDoubtTurnAsync(Guid id, string? source, int by, string? angle,
        [FromServices] AuditLog audit, [FromServices] RecognitionQueue queue, [FromServices] RecognitionWorker worker,
        [FromServices] RecognitionSignal signal, [FromServices] IdRedaction redaction, CancellationToken ct) =>
        await DoubtEditAsync(id, source, before => angle is not null ? before.WithAngle(TeachBox.Number(angle)) : before.ThenTurn(by),
            audit, queue, worker, signal, redaction, ct);

    /// <summary>Turning a picture onto its right side, and cutting it out from the rest of its page.</summary>
    public async Task<IActionResult> OnPostDoubtEditAsync(Guid id, string? source, int turn, string? angle, string? x, string? y, string? w, string? h, bool reset,
        [FromServices] AuditLog audit, [FromServices] RecognitionQueue queue, [FromServices] RecognitionWorker worker,
        [FromServices] RecognitionSignal signal, [FromServices] IdRedaction redaction, CancellationToken ct) =>
        await DoubtEditAsync(id, source, _ => PictureEdit.Posted(turn, angle, x, y, w, h, reset) ?? PictureEdit.None,
            audit, queue, worker, signal, redaction, ct);

    /// <summary>
    /// Shared by DoubtTurn and DoubtEdit. DoubtTurn either applies a posted angle or adds the turn
    /// "by" to the saved edit. DoubtEdit replaces the saved edit with the posted one, or with none
    /// when Posted gives null. The result is saved with the "doubt-queue" label, then the document
    /// is read again.
    /// </summary>
    private async Task<IActionResult> DoubtEditAsync(Guid id, string? source, Func<PictureEdit, PictureEdit> change,
        AuditLog audit, RecognitionQueue queue, RecognitionWorker worker,
        RecognitionSignal signal, IdRedaction redaction, CancellationToken ct)
    {
        // Only an upload whose extension, lower-cased, is in TextExtractor.PictureExtensions can
        // be changed; PDFs, office files and intake items get 404.
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        // Only the picture of an upload can be turned.
        if (doc is null || doc.Item.Source != "upload"
            || !TextExtractor.PictureExtensions.Contains(Path.GetExtension(doc.Job.FileName).ToLowerInvariant()))
            return NotFound();

        // Tracked, because SaveEditAsync changes this row on the same context.
        var job = await db.DocumentRecognitions.SingleAsync(r => r.Id == doc.Job.Id, ct);
        // A missing or unparseable saved edit starts from PictureEdit.None, so a first turn works
        // on an untouched picture.
        var edited = change(PictureEdit.Parse(job.PictureEditJson) ?? PictureEdit.None);
        // The change is rebuilt from its parts through PictureEdit.From before saving, instead of
        // saving the changed object as it is.
        await FileModel.SaveEditAsync(job, PictureEdit.From(edited.Turn, edited.X, edited.Y, edited.W, edited.H, edited.Angle),
            redaction, audit, db, ct, "doubt-queue");
        // The edited picture is read again straight away, so the guide shows values from the new
        // orientation.
        await FileModel.ReadNowAsync(job.Id, queue, signal, worker, ct);

        // Back in place, at the document's steps.
        return RedirectToPage(null, null, new { doubt = id, source }, fragment: "teach-pages");
    }

    /// <summary>
    /// Turning the picture onto its right side: a single turn, or straightening a tilted picture
    /// by an angle.
    /// </summary>
    public async Task<IActionResult> OnPostTurnAsync(Guid id, int by, string? angle, CancellationToken ct)
    {
        // Without an angle, the document is turned by "by". With one, the angle is parsed by
        // TeachBox.Number and the picture is straightened instead of turned.
        var done = angle is null
            ? await training.TurnAsync(id, by, ByName, ct)
            : await training.StraightenAsync(id, TeachBox.Number(angle), ByName, ct);
        // False from either call shows the photo-or-scan message. A true result sets no message.
        if (!done) TempData["Error"] = L["Only a photo or scan can be turned."].Value;
        // The fragment scrolls back to the current document.
        return RedirectToPage(null, null, new { id }, fragment: "training-current");
    }

    /// <summary>Saves how the document's picture is turned and cut each time it is read.</summary>
    public async Task<IActionResult> OnPostEditAsync(Guid id, int turn, string? angle, string? x, string? y, string? w, string? h, bool reset, CancellationToken ct)
    {
        // PictureEdit.Posted may give null (for example on reset), and EditAsync receives that
        // null as it is. Any false result shows the photo-or-scan message.
        if (await training.EditAsync(id, PictureEdit.Posted(turn, angle, x, y, w, h, reset), ByName, ct))
            TempData["Message"] = L["Saved: the picture is turned and cut this way each time it is read."].Value;
        else TempData["Error"] = L["Only a photo or scan can be turned."].Value;
        // Returns to the same document whether or not the edit was saved.
        return RedirectToPage(null, null, new { id }, fragment: "training-current");
    }

    /// <summary>
    /// Hands an identity document held in the training queue over to ID recognition for the
    /// person chosen, and removes the training file.
    /// </summary>
    public async Task<IActionResult> OnPostHandOverAsync(Guid id, string? choice, string? side,
        [FromServices] IdHandover handover, [FromServices] IdDocumentSides sides, CancellationToken ct)
    {
        // Only a document still in IdDocument status qualifies. Ownership was already checked by
        // OnPageHandlerExecutionAsync, because HandOver is in OwnDocumentHandlers.
        var doc = await db.TrainingDocuments.SingleOrDefaultAsync(d => d.Id == id && d.Status == TrainingStatus.IdDocument, ct);
        // The choice arrives as two GUIDs joined by a colon, person then customer. "a:b:c", a bare
        // GUID or an empty choice all fail the length check below.
        var parts = (choice ?? "").Split(':');
        // Checked after the split, which also works on a null choice.
        if (doc is null) return NotFound();
        // The signed-in user's NameIdentifier claim must also parse as a Guid. Otherwise the same
        // "choose the person" error is shown, although the choice was fine.
        if (parts.Length != 2 || !Guid.TryParse(parts[0], out var personId) || !Guid.TryParse(parts[1], out var customerId)
            || !Guid.TryParse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value, out var staffUserId))
        {
            TempData["Error"] = L["Choose the person this document belongs to."].Value;
            return RedirectToPage(null, null, new { id }, fragment: "training-id");
        }
        // Read as the document is read, so any saved turn or cut goes along.
        var content = await training.ContentAsReadAsync(doc, ct);
        if (content is null)
        {
            TempData["Error"] = L["The file could not be fetched to learn from."].Value;
            // This redirect has no fragment, unlike the choice error.
            return RedirectToPage(new { id });
        }
        // The handover gets the content, both chosen ids, the viewer, the staff user id and the
        // name.
        var (uploadId, error) = await handover.HandOverAsync(doc, content, personId, customerId,
            await requests.ViewerAsync(User, ct), staffUserId, ByName, ct);
        // A null upload id means failure. The returned error is used as a localizer key, falling
        // back to a fixed key when it is null.
        if (uploadId is null)
        {
            TempData["Error"] = L[error ?? "The file could not be stored."].Value;
            return RedirectToPage(null, null, new { id }, fragment: "training-id");
        }
        // The training file is released only after the upload exists, so a failed handover keeps
        // the training document for another try.
        await training.HandedOverAsync(doc, ByName, ct);

        var message = L["Handed to ID recognition: stored with the BSN blacked out and proposed for the person in the WWFT file. The training file is deleted."].Value;

        // A side is set only when the posted side is valid and the new upload is found. Otherwise
        // the message says nothing about sides.
        if (IdDocumentSides.IsSide(side) && await db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId, ct) is { } upload)
        {
            // Recorded with "staff" as who decided the side.
            await sides.SetSideAsync(upload, side!, "staff", ByName, ct);
            if (side == "back")
            {
                // Only the front's file name is needed, so it is read untracked and projected.
                // Without IdFrontUploadId, front stays null.
                var front = upload.IdFrontUploadId is { } frontId
                    ? await db.Uploads.AsNoTracking().Where(u => u.Id == frontId).Select(u => u.FileName).SingleOrDefaultAsync(ct) : null;
                // Names the front when one is linked; otherwise the message says the back waits
                // for a front.
                message += " " + (front is not null
                    ? L["Saved as the back of {0}.", front].Value
                    : L["Saved as the back; no front of this person yet: it is linked as soon as the front comes in."].Value);
            }
            else
            {
                message += " " + L["Saved as the front."].Value;
            }
        }

        // Written once at the end, so the side sentence joins the handover sentence.
        TempData["Message"] = message;
        return RedirectToPage();
    }

    /// <summary>The people to choose from for the "which person is this for?" picker.</summary>
    public List<IdPersonChoice> IdChoices { get; private set; } = [];

    /// <summary>The side the portal recognised, preselected wherever the picker shows.</summary>
    public string? ProposedSide { get; private set; }

    /// <summary>The "which person is this for?" picker's search, given as a query value (<c>?Who=…</c>).</summary>
    [BindProperty(SupportsGet = true)] public string? Who { get; set; }

    /// <summary>
    /// Teaches one field of a doubt's document from selected word positions. Indexes turns each
    /// comma list into positions: "3, 4,x,-1,5" gives 3, 4 and 5, because NumberStyles.None rejects
    /// signs and anything else fails parsing. At most 40 positions are kept.
    /// </summary>
    public async Task<IActionResult> OnPostDoubtTeachAsync(Guid id, string? source, string? field, int page, string? words, string? label, CancellationToken ct)
    {
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        if (doc is null) return NotFound();
        // The field name becomes "" when missing, and so does the name, so the service always gets
        // strings.
        var (result, error) = await doubts.TeachAsync(doc, field ?? "", page, Indexes(words), Indexes(label), ByName ?? "", ct);
        // A failure code goes through TeachError. An unknown or null code ends in the "select the
        // words first" message.
        TempData[result is null ? "Error" : "Message"] = result is not null ? L["Saved: {0} = {1}. Documents from {2} are read this way from now on (learned from {3} example(s)).",
                RecognitionView.FactLabel(result.Field, L), result.Value!, result.Template.Name, result.Template.Examples].Value
            : TeachError(error);
        return RedirectToPage(new { doubt = id, source });
    }

    /// <summary>
    /// Teaches many fields of a doubt's document at once from the posted guide. It reports learned,
    /// absent, rejected and typed-only counts.
    /// </summary>
    public async Task<IActionResult> OnPostDoubtGuideAsync(Guid id, string? source, string? guide, CancellationToken ct)
    {
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        if (doc is null) return NotFound();
        // The guide string goes through TeachGuide.Parse before the service sees it.
        var outcome = await doubts.GuideAsync(doc, TeachGuide.Parse(guide), ByName ?? "", ct);
        // No outcome: the document could not be fetched, so nothing was learned.
        if (outcome is not var (learned, unlearned, rejected, idle))
        {
            TempData["Error"] = L["The file could not be fetched to learn from."].Value;
            return RedirectToPage(new { doubt = id, source });
        }
        // Any rejected field stops with an error on the same doubt, even if other fields were
        // learned. The labels use the job's document type.
        if (rejected.Count > 0)
        {
            TempData["Error"] = L["These words do not fit their field: {0}. Point at them again.", string.Join(", ", rejected.Select(k => RecognitionView.TeachLabel(k, doc.Job.DocumentType, L)))].Value;
            return RedirectToPage(new { doubt = id, source });
        }
        // Values typed in without pointing at words are counted separately as not learned.
        TempData["Message"] = L["Saved: {0} field(s) learned, {1} not on these documents. Documents from the same sender are read again.", learned, unlearned].Value +
                              (idle > 0 ? " " + L["{0} value(s) typed in for this document only: not learned.", idle].Value : "");
        // A successful guide moves on to the next doubt.
        return RedirectToPage();
    }

    /// <summary>The document was handled, skipped, or is not relevant.</summary>
    public async Task<IActionResult> OnPostDoubtMarkAsync(Guid id, string? source, string? state, CancellationToken ct)
    {
        var doc = await doubts.FindAsync(await requests.ViewerAsync(User, ct), source, id, ct);
        if (doc is null) return NotFound();
        // Any state other than "skip" or "not-relevant", including null, counts as handled.
        var mark = state switch { "skip" => DoubtMarkState.Skipped, "not-relevant" => DoubtMarkState.NotRelevant, _ => DoubtMarkState.Handled };
        await doubts.MarkAsync(doc, mark, ByName, ct);
        // Only not-relevant shows a message; handled and skipped return silently.
        if (mark == DoubtMarkState.NotRelevant) TempData["Message"] = L["Noted: the portal does not ask about this document again."].Value;
        return RedirectToPage();
    }

    /// <summary>Teaching the document in the training queue a number of fields at once.</summary>
    public async Task<IActionResult> OnPostGuideAsync(Guid id, string? guide, CancellationToken ct)
    {
        // A non-null error code takes precedence over rejected fields; the success branch runs
        // only when both are clear.
        var (learned, confirmed, unlearned, rejected, error) = await training.TeachManyAsync(id, TeachGuide.Parse(guide), ByName, ct);
        // Any code other than "variant" is shown as the document no longer being changeable.
        if (error is not null) TempData["Error"] = error switch
        {
            "variant" => L["Choose the kind and variant first (step 1)."].Value,
            _ => L["This document can't be changed any more."].Value
        };
        else if (rejected.Count > 0)
            TempData["Error"] = L["These words do not fit their field: {0}. Point at them again.", string.Join(", ", rejected.Select(k => RecognitionView.FactLabel(k, L)))].Value;
        else
        {
            // Only success jumps to the handle step; errors stay on the document without a
            // fragment.
            TempData["Message"] = L["Saved: {0} field(s) learned, {1} confirmed, {2} not on these documents.",
                learned, confirmed, unlearned].Value;
            return RedirectToPage(null, null, new { id }, fragment: "training-handle");
        }
        return RedirectToPage(new { id });
    }

    /// <summary>Why the teaching was refused, in the portal's words.</summary>
    private string TeachError(string? error) => error switch
    {
        "file" => L["The file could not be fetched to learn from."].Value,
        "amount" => L["The words selected are not an amount."].Value,
        "year" => L["The words selected are not a year."].Value,
        "iban" => L["The words selected are not a valid IBAN."].Value,
        "date" => L["The words selected are not a date."].Value,
        "period" => L["The words selected are not a period (for example: 1e kwartaal 2015 or januari 2015)."].Value,
        "branch" => L["The words selected are not a vestigingsnummer (12 digits)."].Value,
        _ => L["Select the words of the figure first, then choose what it is."].Value
    };

    /// <summary>The documents still being added, with their progress.</summary>
    public List<(TrainingUpload Upload, string Progress)> Adding { get; private set; } = [];

    /// <summary>
    /// Naming a document also keeps OnGetAsync out of doubt mode.
    /// </summary>
    [BindProperty(SupportsGet = true)] public Guid? Id { get; set; }

    /// <summary>
    /// Forced to "queue" by OnGetAsync for non-admins and for unknown values.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? View { get; set; }

    /// <summary>
    /// Current and the values below are filled only by the non-doubt path of OnGetAsync.
    /// </summary>
    public TrainingDocument? Current { get; private set; }
    /// <summary>
    /// Set only when the current document is Ready; any other status leaves it null.
    /// </summary>
    public TrainingRead? Reading { get; private set; }
    public TrainingProgress? Progress { get; private set; }
    public List<TrainingDocument> Queue { get; private set; } = [];
    public List<RecognitionTemplate> Variants { get; private set; } = [];
    /// <summary>
    /// The template the current document was matched to, looked up among the loaded Variants.
    /// </summary>
    public RecognitionTemplate? Matched { get; private set; }
    public IReadOnlyList<TeachField> TeachFields { get; private set; } = [];
    public List<KindOverview> Overview { get; private set; } = [];
    public List<TrainingDocument> Examples { get; private set; } = [];

    /// <summary>
    /// "files" here, for an admin, shows the second step of deleting all training files.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? Delete { get; set; }

    /// <summary>The second step of deleting every training file.</summary>
    public bool ConfirmDeleteFiles => Delete == "files" && IsAdmin;

    /// <summary>
    /// Loaded only for the examples view.
    /// </summary>
    public TrainingStored? Stored { get; private set; }

    /// <summary>The kind of the current document: confirmed, else detected, else other.</summary>
    public string Kind => Current?.ConfirmedType ?? Current?.DocumentType ?? "other";

    /// <summary>The variant chosen for the current document, or the matched one when it is of the same kind.</summary>
    public Guid? ChosenVariant => Current?.VariantId
        ?? (Matched is { } matched && (matched.DocumentType ?? "other") == Kind ? (Guid?)matched.Id : null);

    /// <summary>A name for a new variant: the issuer the portal read, else "Standard".</summary>
    public string SuggestedVariant
    {
        // Returns the "issuer" fact, or the localized "Standard" when there is no reading or the
        // issuer is empty.
        get
        {
            var issuer = Reading?.Facts.FirstOrDefault(f => f.Key == "issuer")?.Value;
            if (string.IsNullOrEmpty(issuer)) return L["Standard"].Value;
            // Cut to its first 60 characters: a 75-character issuer keeps only characters 0 to 59.
            return issuer.Length > 60 ? issuer[..60] : issuer;
        }
    }

    /// <summary>
    /// Also decides in OnGetWordsAsync whether page pictures are offered.
    /// </summary>
    public bool ExampleHasFile(Guid id) => training.ExampleHasFile(id);

    /// <summary>The people and locations an example was checked for that differ from what is found now.</summary>
    public IReadOnlyList<EntityDifference> CheckDifferences(TrainingDocument example)
    {
        // The stored reading is consulted only when the example's check list holds an entry
        // starting with "person-" or "location-"; otherwise the result is an empty list.
        if (!LearnedLayouts.ParseJson<string>(example.CheckJson)
                .Any(w => w.StartsWith("person-", StringComparison.Ordinal) || w.StartsWith("location-", StringComparison.Ordinal)))
            return new List<EntityDifference>();
        // A missing reading or a null difference list both give an empty list.
        return training.Read(example.Id)?.CheckDifferences ?? new List<EntityDifference>();
    }

    /// <summary>Whether the people and locations found are shown for correction.</summary>
    public bool ShowFound => Reading is { } reading
        && (Kind == "kvk-extract" || reading.Persons.Count > 1 || reading.Locations.Count > 1
            || reading.ExpectedPersons != null || reading.ExpectedLocations != null);

    /// <summary>The repeating blocks of the current document's variant.</summary>
    public IReadOnlyList<TemplateBlock> Blocks
    {
        // Uses Variants, which is empty in doubt mode and before OnGetAsync loads it, so Blocks is
        // then empty too.
        get
        {
            if (Current?.VariantId is { } variantId && Variants.FirstOrDefault(t => t.Id == variantId) is { } variant)
                return LearnedLayouts.ParseJson<TemplateBlock>(variant.BlocksJson);
            return new List<TemplateBlock>();
        }
    }

    /// <summary>
    /// Null when the identity has no name. Several calls pass it on as "" instead.
    /// </summary>
    private string? ByName => User.Identity?.Name;

    /// <summary>
    /// Chooses the view, tries doubt mode, then loads the training document, its reading and
    /// progress, ID-document choices, variants and guide steps. The variants and examples views add
    /// their own data.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // A view is used only when it is known and the user is an admin; anyone else always gets
        // the queue.
        View = Views.Contains(View) && IsAdmin ? View : "queue";
        // Doubts load only on the queue view without a named training document.
        if (View == "queue" && Id is null)
        {
            await LoadDoubtAsync(ct);
            // Doubt mode holds when a doubt is named (even one not found) or when doubts remain.
            DoubtMode = Doubt.HasValue || Doubts.Remaining > 0;
        }
        // Doubt mode returns early with only the queue list, so cleanup, uploads in progress and
        // Current are not loaded.
        if (DoubtMode)
        {
            Queue = await training.QueueAsync(ct, OnlyBy);
            return Page();
        }

        // Cleanup runs on every non-doubt GET before anything is read.
        await training.CleanUpAsync(ct);
        if (View == "queue")
        {
            // Shows this user's uploads still being added. Guid.Parse throws when the
            // NameIdentifier claim is missing or is not a GUID.
            var uploads = HttpContext.RequestServices.GetRequiredService<TrainingUploads>();
            var working = await uploads.WorkingAsync(Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), ct);
            Adding = working.Select(u => (u, uploads.ProgressText(u))).ToList();
        }

        // With no Id, the service chooses the current document, limited to OnlyBy for staff.
        Current = await training.CurrentAsync(Id, ct, OnlyBy);
        // A document not read yet: wake the reader.
        if (Current is { Status: TrainingStatus.Waiting })
            HttpContext.RequestServices.GetRequiredService<TrainingSignal>().Wake();
        // Progress is loaded for any current document; the reading is loaded only once it is
        // Ready.
        if (Current is not null)
        {
            Reading = Current.Status == TrainingStatus.Ready ? training.Read(Current.Id) : null;
            Progress = await training.ProgressAsync(Current, ct, OnlyBy);
        }

        // For an ID document, the machine-readable zone is read from the content, when there is
        // any, to narrow the person choices and to propose a side; the Who search is used too.
        if (Current is { Status: TrainingStatus.IdDocument } idDocument)
        {
            var handover = HttpContext.RequestServices.GetRequiredService<IdHandover>();
            var content = await training.ContentAsReadAsync(idDocument, ct);
            var mrz = content is null ? null : await handover.ReadZoneAsync(content, idDocument.FileName, ct);
            IdChoices = await handover.ChoicesAsync(await requests.ViewerAsync(User, ct), Who, mrz, ct);
            ProposedSide = IdDocumentSides.Detect(mrz, null, idDocument.FileName);
        }

        // The queue is loaded after Current, with the same OnlyBy limit.
        Queue = await training.QueueAsync(ct, OnlyBy);
        Variants = await training.VariantsAsync(ct);
        // Resolved against the full variant list; a template not in that list leaves Matched null.
        Matched = Current?.TemplateId is { } matched ? Variants.FirstOrDefault(v => v.Id == matched) : null;
        // Kind falls back to "other" when there is no current document.
        TeachFields = LearnedLayouts.FieldsFor(Kind);
        // Guide steps need both a chosen variant and a reading, and they pass the variant's absent
        // keys. A missing variant gives AbsentKeys null.
        if (Current?.VariantId is { } variantId && Reading is { } reading)
        {
            var variant = Variants.FirstOrDefault(v => v.Id == variantId);
            GuideSteps = TeachGuide.Steps(Kind, reading.Facts, reading.Year, reading.LearnedKeys, reading.Expected.Keys,
                TeachGuide.AbsentKeys(variant), L);
        }

        // The overview and the examples with their storage summary are loaded only for their own
        // view.
        if (View == "variants") Overview = await training.OverviewAsync(ct);
        if (View == "examples")
        {
            Examples = await training.ExamplesAsync(ct);
            Stored = await training.StoredAsync(ct);
        }
        return Page();
    }

    /// <summary>
    /// Adds dropped files to the training queue in this request.
    /// </summary>
    public async Task<IActionResult> OnPostUploadAsync(List<IFormFile> files, CancellationToken ct)
    {
        // An empty post returns an error without calling the service.
        if (files.Count == 0)
        {
            TempData["Error"] = L["Choose or drop one or more documents first."].Value;
            return RedirectToPage();
        }
        // All streams are opened before the call, so the service gets the whole batch at once.
        var streams = files.Select(f => (FileName: f.FileName, Content: f.OpenReadStream())).ToList();
        TrainingAdded added;
        try
        {
            // Only names and streams are passed; file sizes and content types stay behind.
            added = await training.AddAsync(streams.Select(s => (s.FileName, s.Content)).ToList(), ByName, ct);
        }
        finally
        {
            // The finally block disposes every opened stream, even when AddAsync throws.
            foreach (var (_, stream) in streams) await stream.DisposeAsync();
        }
        // The message checks the posted file names for old office formats.
        TempData["Message"] = AddedMessage(added, files.Select(f => f.FileName));
        return RedirectToPage();
    }

    /// <summary>The results of files uploaded in the background, collected once they are read.</summary>
    public async Task<IActionResult> OnPostUploadedAsync(List<Guid> ids, int skipped, CancellationToken ct)
    {
        // Collects what the background uploads produced for this user.
        var uploads = HttpContext.RequestServices.GetRequiredService<TrainingUploads>();
        // As in OnGetAsync, a missing or non-GUID NameIdentifier claim throws here.
        var staffUserId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // At most 1000 ids are passed on; any more in the post are ignored.
        var (added, failed, fileNames) = await uploads.TakeResultsAsync(staffUserId, ids.Take(1000).ToList(), ct);
        // The browser's own skip count is clamped to 0..100000 before it is added: -5 adds 0, and
        // 250000 adds 100000.
        added = added with { Skipped = added.Skipped + Math.Clamp(skipped, 0, 100000) };
        var message = AddedMessage(added, fileNames);
        // Failures go to the error slot while the counts still show as a message, so both appear.
        if (failed > 0) TempData["Error"] = L["{0} file(s) could not be added. Try again.", failed].Value;
        TempData["Message"] = message;
        return RedirectToPage();
    }

    /// <summary>
    /// Builds one message from the add result. Each part, such as skipped, old formats, duplicates,
    /// a full queue or a ZIP problem, is added only when it applies.
    /// </summary>
    private string AddedMessage(TrainingAdded added, IEnumerable<string> fileNames)
    {
        // The added count is always stated, even when it is 0.
        var message = L["{0} document(s) added to the training queue.", added.Added].Value;
        if (added.Skipped > 0)
            message += " " + L["{0} file(s) skipped: not a document the portal reads, or larger than {1} MB.", added.Skipped, 30L].Value;
        // Old formats are found from the file names, not from the service result.
        if (fileNames.Any(OfficeReading.IsOldFormat))
            message += " " + L["Old Word/Excel format (.doc/.xls): open it in Word or Excel and save it as .docx/.xlsx"].Value + ".";
        if (added.Duplicates > 0)
            message += " " + L["{0} file(s) were in the queue or among the examples already.", added.Duplicates].Value;
        if (added.Full)
            message += " " + L["The queue is full ({0} documents): handle some first.", 2000].Value;
        // The known ZIP error codes get their own sentences; any other non-null code gets the
        // generic ZIP sentence.
        if (added.ZipError == "virus_found")
            message += " " + L["This file was refused."].Value + " " + L["Microsoft Defender found a virus; the file is in quarantine on the server."].Value;
        else if (added.ZipError == "scanner_down")
            message += " " + L["Files can't be checked for viruses right now, so they are not accepted. Please try again later."].Value;
        else if (added.ZipError != null)
            message += " " + L["A ZIP could not be unpacked safely and was skipped."].Value;
        // Parts are joined with single spaces after the first sentence.
        return message;
    }

    /// <summary>The training document's text with where each word sits.</summary>
    public async Task<IActionResult> OnGetWordsAsync(Guid id, CancellationToken ct)
    {
        // Words come from the stored reading; no reading means 404, like a missing document.
        var doc = await training.FindAsync(id, ct);
        var read = doc is null ? null : training.Read(id);
        if (doc is null || read is null) return NotFound();
        // Not cached, like the doubt word list.
        Response.Headers.CacheControl = "no-store";
        // Pictures are offered only when the file type shows pages and the example still has its
        // file.
        var picture = OfficeReading.ShowsPages(doc.FileName) && training.ExampleHasFile(id);
        return new JsonResult(new
        {
            pages = read.Pages.Select(p => new
            {
                p.Number, p.Ratio, p.Source, p.Turn, p.Engine,
                picture = picture ? Url.Page("/Admin/Recognition/Training", "Picture", new { id, pageNumber = p.Number, turn = p.Turn }) : null,
                words = p.Words.Select(w => new object[] { w.Text, w.X, w.Y, w.W, w.H })
            }),
        });
    }

    /// <summary>One page of a training document as a picture: as saved, turned, or the original.</summary>
    public async Task<IActionResult> OnGetPictureAsync(Guid id, int pageNumber, int turn, bool original, CancellationToken ct)
    {
        // Unlike the Region handler, this uses training.Content, the stored bytes, not the content
        // as read.
        var doc = await training.FindAsync(id, ct);
        var content = doc is null ? null : training.Content(id);
        if (doc is null || content is null) return NotFound();
        // The lower-cased extension also picks the fallback content type below.
        var extension = Path.GetExtension(doc.FileName).ToLowerInvariant();
        // Office files are rendered as pdf, as in the doubt picture handler.
        var pdf = extension == ".pdf" || OfficeReading.IsOffice(doc.FileName);
        // Checked before the content is prepared for pages.
        if (!OfficeReading.ShowsPages(doc.FileName)) return NotFound();
        // A file ForPagesAsync cannot read gives 404.
        try { content = await extractor.ForPagesAsync(doc.FileName, content, ct); }
        catch (UnreadableFileException) { return NotFound(); }
        Response.Headers.CacheControl = "no-store";

        // The original shows no edit. Pages after the first of a pdf or office file get only the
        // posted turn. Any other page gets the saved edit with the turn added, so the saved cut is
        // applied to page 1 or to a single picture.
        var shown = original ? PictureEdit.None
            : pdf && pageNumber > 1 ? PictureEdit.Turned(turn)
            : TrainingService.EditOf(doc).ThenTurn(turn);
        // Same page clamping as the doubt picture: page 1 renders index 0, and 0 or below renders
        // index 0.
        var picture = await ocr.RenderAsync(content, pdf, Math.Max(0, pageNumber - 1), shown.IsNone ? null : shown, false, 2000, ct);
        // A rendered picture is returned with the content type the renderer gave.
        if (picture is not null) return File(picture.Bytes, picture.ContentType);
        // When rendering gives nothing for an unedited picture, the raw bytes are returned. The
        // content type is guessed from the extension, with JPEG for anything else.
        if (!pdf && shown.IsNone)
        {
            var contentType = extension switch
            {
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".tif" or ".tiff" => "image/tiff",
                _ => "image/jpeg"
            };
            return File(content, contentType);
        }
        // An edited picture that cannot be rendered gives 404, not the unedited bytes.
        return NotFound();
    }

    /// <summary>Step 1: the kind of document and its variant (an existing one or a new one).</summary>
    public async Task<IActionResult> OnPostClassifyAsync(Guid id, string? kind, string? variant, string? newVariant, CancellationToken ct)
    {
        // A variant that is not a GUID, such as "new", gives null here. The new name is passed
        // only when the variant is "new", as "" when no name was posted.
        Guid? chosen = Guid.TryParse(variant, out var variantId) ? variantId : null;
        // Besides the template, the service reports whether the variant is recognisable and an
        // error code.
        var (template, recognisable, error) = await training.ClassifyAsync(id, kind, chosen, variant == "new" ? newVariant ?? "" : null, ByName, ct);
        // A successful ID-document choice jumps straight to the person picker.
        if (error is null && kind == "id-document")
        {
            TempData["Message"] = L["An identity document is not used for training. Choose below whose it is: it then goes to ID recognition with the BSN blacked out."].Value;
            return RedirectToPage(null, null, new { id }, fragment: "training-id");
        }
        // Unknown error codes are shown as the document no longer being changeable.
        if (error is not null)
        {
            TempData["Error"] = error switch
            {
                "variant" => L["This variant belongs to another kind of document. Choose a variant of this kind, or a new one."].Value,
                "name" => L["Give the new variant a name, for example \"old model (2000-2012)\"."].Value,
                "kind" => L["Choose the kind of document."].Value,
                _ => L["This document can't be changed any more."].Value
            };
        }
        else
        {
            // Without a template, the kind was saved without a variant. Otherwise the variant's
            // name falls back to the template name, and a warning is added when the variant is not
            // yet recognisable.
            TempData["Message"] = template is null
                ? L["Saved: {0}, without a variant.", RecognitionView.TypeName(kind, L)].Value
                : L["Saved: {0}, variant \"{1}\" (learned from {2} example(s)).", RecognitionView.TypeName(kind, L), template.Variant ?? template.Name, template.Examples].Value +
                  (recognisable ? "" : " " + L["This variant has too little of its own yet (letterhead words or printed labels) to be recognised; add another example."].Value);
        }
        return RedirectToPage(new { id });
    }

    /// <summary>Step 2: one field of the document, from the words selected.</summary>
    public async Task<IActionResult> OnPostTeachAsync(Guid id, string? field, int page, string? words, string? label, CancellationToken ct)
    {
        // Word and label positions are parsed by Indexes, as for doubts. A missing field becomes
        // "".
        var (key, value, template, error) = await training.TeachAsync(id, field ?? "", page, Indexes(words), Indexes(label), ByName, ct);
        // Success is judged by a non-null key; value and template are then taken as non-null.
        if (key is not null)
        {
            TempData["Message"] = L["Saved: {0} = {1}. Documents of variant \"{2}\" are read this way from now on.",
                RecognitionView.FactLabel(key, L), value!, template!.Variant ?? template.Name].Value;
        }
        else
        {
            // The same codes as TeachError, plus "variant" for a document without kind and
            // variant.
            TempData["Error"] = error switch
            {
                "variant" => L["Choose the kind and variant first (step 1)."].Value,
                "amount" => L["The words selected are not an amount."].Value,
                "year" => L["The words selected are not a year."].Value,
                "iban" => L["The words selected are not a valid IBAN."].Value,
                "date" => L["The words selected are not a date."].Value,
                "period" => L["The words selected are not a period (for example: 1e kwartaal 2015 or januari 2015)."].Value,
                "branch" => L["The words selected are not a vestigingsnummer (12 digits)."].Value,
                _ => L["Select the words of the figure first, then choose what it is."].Value
            };
        }
        // Both outcomes return to the same document without a fragment.
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Repeats the marked fields as a whole block: every block that opens the same way is read
    /// from now on.
    /// </summary>
    public async Task<IActionResult> OnPostRepeatAsync(Guid id, string? kind, bool more, CancellationToken ct)
    {
        // "more" is passed on as it stands. A missing kind becomes "".
        var (matches, block, error) = await training.RepeatAsync(id, kind ?? "", more, ByName, ct);
        if (error is not null)
        {
            // Switch arms are checked in order. For accounts, both "anchor" and "nothing" ask for
            // the first IBAN. For other kinds, "anchor" asks for a label, and everything else asks
            // for the first location's or person's fields.
            TempData["Error"] = error switch
            {
                "variant" => L["Choose the kind and variant first (step 1)."].Value,
                "anchor" or "nothing" when kind == "accounts" => L["Point at the first account's IBAN first, then tick this."].Value,
                "anchor" => L["No heading or label was found to start a block with. Point at the label of the first field too (\"its label\"), then try again."].Value,
                _ => kind == "locations"
                    ? L["Point at the fields of the first location first (vestigingsnummer, trade name, address), then tick this."].Value
                    : L["Point at the fields of the first person first (name, date of birth, function, authority), then tick this."].Value
            };
            return RedirectToPage(new { id });
        }
        // A null block with no error means nothing repeats, and only the first block is read.
        if (block is null) TempData["Message"] = L["No repeating block: only the first one is read."].Value;
        else TempData["Message"] = block.Anchor == "@iban"
            ? L["Learned: every account (IBAN) is read. On this document: {0} found.", matches].Value
            : L["Learned: every block that starts with \"{0}\" is read. On this document: {1} found.", block.Anchor, matches].Value;
        // Every outcome returns to the same document.
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Corrects the people and locations the portal finds on the document; "Test all examples
    /// again" then checks that exactly these are found.
    /// </summary>
    public async Task<IActionResult> OnPostFoundAsync(Guid id, List<FoundRow>? persons, List<FoundRow>? locations,
        FoundRow? newPerson, FoundRow? newLocation, CancellationToken ct)
    {
        // Null lists are sent on as empty, so a post without rows saves no people or locations
        // rather than failing.
        var (persons1, locations1, error) = await training.SaveFoundAsync(id, persons ?? [], locations ?? [], newPerson, newLocation, ByName, ct);
        // The switch decides both the TempData slot and the text; a null error is the success
        // message with the saved counts.
        TempData[error is null ? "Message" : "Error"] = error switch
        {
            "name" => L["Fill in the name of the person to add."].Value,
            "date" => L["The date of birth is not a date (for example 01-02-1970)."].Value,
            null => L["Saved: {0} person(s) and {1} location(s). \"Test all examples again\" checks that exactly these are found.", persons1, locations1].Value,
            _ => L["This document can't be changed any more."].Value
        };
        return RedirectToPage(new { id });
    }

    // ---- check: is this document relevant? -------------------------------------------------------

    /// <summary>
    /// Notes whether documents like this one are relevant. "No" can make a rule on the chosen
    /// basis, after which the ZIP intake puts such documents in Not needed.
    /// </summary>
    public async Task<IActionResult> OnPostHandleAsync(Guid id, string? relevant, string? reason, string? basis, string? keywords, bool keep, CancellationToken ct)
    {
        // Anything but "yes" or "no" is refused before the service is called.
        if (relevant is not ("yes" or "no"))
        {
            TempData["Error"] = L["Say whether documents like this one matter (relevant or not)."].Value;
            return RedirectToPage(new { id });
        }
        // A missing or unknown basis leaves the enum's default value; the service decides whether
        // a rule can be made on it.
        _ = Enum.TryParse<RelevanceBasis>(basis, ignoreCase: true, out var with);
        // Besides relevance, the reason, basis, keywords and keep flag are passed through for the
        // rule and for keeping the document.
        var (rule, error) = await training.HandleAsync(id, relevant == "yes", reason, with, keywords, keep, ByName, ct);
        if (error is not null)
        {
            // "basis" means no rule can be made on the chosen basis; any other code shows the
            // unchangeable-document message.
            TempData["Error"] = error == "basis"
                ? L["A rule can't be made on that: choose another basis (no variant, sender or kind known, or no words given)."].Value
                : L["This document can't be changed any more."].Value;
            return RedirectToPage(new { id });
        }
        // Three outcomes (a rule made, relevant, or not relevant without a rule), each followed by
        // whether the document was kept or deleted.
        TempData["Message"] = (rule is not null ? L["Not relevant: from now on the ZIP intake puts such documents in Not needed ({0}).", rule.Label].Value
                : relevant == "yes" ? L["Relevant: noted."].Value
                : L["Not relevant: noted, without a rule."].Value)
            + " " + (keep ? L["Kept as an example."].Value : L["The document is deleted."].Value);
        // No id, so the page moves to the next document.
        return RedirectToPage();
    }

    /// <summary>Not now: the document goes back to the queue.</summary>
    public async Task<IActionResult> OnPostSkipAsync(Guid id, CancellationToken ct)
    {
        // No message; the service decides where the document goes back in the queue.
        await training.SkipAsync(id, ct);
        return RedirectToPage();
    }

    /// <summary>Delete a document from the queue.</summary>
    public async Task<IActionResult> OnPostRemoveAsync(Guid id, CancellationToken ct)
    {
        // A false result gives no message at all.
        if (await training.RemoveAsync(id, ByName, ct)) TempData["Message"] = L["The document is removed from the queue and deleted."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Clear is not in StaffHandlers, so only an owner or admin reaches it; the removed count is
    /// always reported.
    /// </summary>
    public async Task<IActionResult> OnPostClearAsync(CancellationToken ct)
    {
        // The name passed on may be null.
        var removed = await training.ClearQueueAsync(ByName, ct);
        TempData["Message"] = L["{0} document(s) removed from the queue and deleted.", removed].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Re-tests every example. Check is admin-only for the same reason as Clear.
    /// </summary>
    public async Task<IActionResult> OnPostCheckAsync(CancellationToken ct)
    {
        // The counts come from the returned list: total, Ok, not Ok, and how many are marked as a
        // regression.
        var results = await training.CheckExamplesAsync(ByName, ct);
        TempData["Message"] = L["{0} example(s) tested: {1} right, {2} wrong, {3} regression(s).",
            results.Count, results.Count(r => r.Ok), results.Count(r => !r.Ok), results.Count(r => r.Regression)].Value;
        // Lands on the examples view to show the results.
        return RedirectToPage(new { view = "examples" });
    }

    /// <summary>
    /// The message appears only when the service reports that it deleted the example.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteExampleAsync(Guid id, CancellationToken ct)
    {
        if (await training.DeleteExampleAsync(id, ByName, ct)) TempData["Message"] = L["The example is deleted."].Value;
        return RedirectToPage(new { view = "examples" });
    }

    /// <summary>
    /// Deletes every training file while keeping what the portal learned from them. "yes" has to
    /// be sent; without it the request only lands on <see cref="ConfirmDeleteFiles"/>.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteFilesAsync(string? confirmed, CancellationToken ct)
    {
        // Any value other than "yes" only redirects with delete=files, which the page reads as
        // ConfirmDeleteFiles.
        if (confirmed != "yes") return RedirectToPage(new { view = "examples", delete = "files" });
        // The outcome counts queue documents, examples, files on disk, and files that could not be
        // deleted.
        var outcome = await training.DeleteAllFilesAsync(ByName, ct);
        TempData["Message"] = L["Training files deleted: {0} document(s) in the queue, {1} example(s), {2} file(s) on disk. What the portal learned stays.",
            outcome.Queue, outcome.Examples, outcome.Files].Value;
        // Files that could not be deleted are reported as an error next to the success message.
        if (outcome.Failed > 0)
            TempData["Error"] = L["{0} file(s) were in use and could not be deleted. Try again in a moment.", outcome.Failed].Value;
        return RedirectToPage(new { view = "examples" });
    }

    /// <summary>
    /// Admin-only through the handler allow-list; the service decides whether the name is accepted.
    /// </summary>
    public async Task<IActionResult> OnPostRenameVariantAsync(Guid variantId, string? name, CancellationToken ct)
    {
        if (await training.RenameVariantAsync(variantId, name, ByName, ct)) TempData["Message"] = L["Saved."].Value;
        else TempData["Error"] = L["This could not be saved."].Value;
        return RedirectToPage(new { view = "variants" });
    }

    /// <summary>
    /// The variant is deleted through LearnedOverviewService, not TrainingService; a false result
    /// shows no message.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteVariantAsync(Guid variantId, CancellationToken ct)
    {
        if (await learned.DeleteTemplateAsync(variantId, ct)) TempData["Message"] = L["The variant is forgotten."].Value;
        return RedirectToPage(new { view = "variants" });
    }

    /// <summary>A list of word positions: comma separated, positions only.</summary>
    private static List<int> Indexes(string? list) =>
        (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(v => int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var i) ? i : -1)
            .Where(i => i >= 0).Take(40).ToList();
}

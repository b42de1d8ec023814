using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// The picture of an upload the customer sent in: show it, and let the customer turn, cut or
/// straighten it so it is read again, or say which side of an ID it is.
/// <para>It only works on uploads this customer may see, and on the recognition job that belongs
/// to that upload.</para>
/// </summary>
public class UploadPictureModel(
    AppDbContext db,
    CurrentCustomer current,
    GraphConnector connector,
    IOcrEngine ocr,
    AuditLog audit,
    RecognitionQueue queue,
    RecognitionSignal signal,
    IdDocumentSides sides,
    IdRedaction redaction,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>Going straight to the address gets back into the portal.</summary>
    public IActionResult OnGet() => RedirectToPage("/Portal/Index");

    /// <summary>
    /// The picture itself. For a PDF, <paramref name="page"/> picks its first or second page. An
    /// upload without a job, or one that is neither a picture nor a PDF, has nothing to show and is a 404.
    /// </summary>
    public async Task<IActionResult> OnGetImageAsync(Guid uploadId, int page, CancellationToken ct)
    {
        // FindAsync returns nothing unless the upload is one this customer may see, so a guessed
        // id is a 404 like a missing one.
        var (upload, job) = await FindAsync(uploadId, ct);
        // A PDF is shown as well, but only pictures can be edited.
        var pdf = job is not null
            && Path.GetExtension(job.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        // Any other file type, or an upload with no job, is a 404 even when the customer may see
        // the upload.
        if (upload is null || job is null || (!IsPicture(job.FileName) && !pdf))
            return NotFound();

        // An ID upload is only shown once its state says the picture may be shown.
        if (await ClientDocumentPhotosViewComponent.IsIdUploadAsync(db, upload, job, ct)
            && IdPictureState.Of(upload.BsnState, upload.BsnCheckedAt, redaction.CanRedact) != "shown")
        {
            // no-store keeps a refused ID picture from being served later from a cache once its
            // state changes.
            Response.Headers.CacheControl = new StringValues("no-store");
            return NotFound();
        }

        // The bytes are read back from where the upload is stored; if that fails, there is nothing to show.
        byte[] content;
        try
        {
            // Any failure to read the bytes is a 404, unless the request itself was cancelled;
            // then the cancellation goes on up.
            content = await RecognitionWorker.DownloadAsync(db, connector, job, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return NotFound();
        }

        Response.Headers.CacheControl = new StringValues("no-store");
        // Only a PDF uses the page number: page 1 or less is index 0, page 2 or more is index 1,
        // so page 5 shows the second page.
        var picture = await ocr.RenderAsync(content, pdf,
            pdf ? Math.Clamp(page - 1, 0, 1) : 0,
            null, false, 2000, ct);
        // When the picture cannot be rendered, a PDF has no fallback, but a picture file is sent
        // as it was stored.
        if (picture is not null) return File(picture.Bytes, picture.ContentType);
        if (pdf) return NotFound();

        // Any extension not listed here is served as image/jpeg.
        return File(content, Path.GetExtension(job.FileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            _ => "image/jpeg",
        });
    }

    /// <summary>Turn the picture a quarter, half, or three-quarter turn, and read it again.</summary>
    public Task<IActionResult> OnPostTurnAsync(Guid uploadId, int direction, string? returnUrl,
        CancellationToken ct)
        => EditAsync(uploadId, returnUrl,
            e => e.ThenTurn(direction < 0 ? 270 : direction == 2 ? 180 : 90), ct);

    /// <summary>Keep the part of the picture that was marked, then turn that. The posted values are only a hint:
    /// they are checked by <see cref="PictureEdit.Posted"/>, and if they do not hold, no edit is kept.</summary>
    public Task<IActionResult> OnPostCutAsync(Guid uploadId, int turn, string? angle, string x,
        string y, string w, string h, string? returnUrl, CancellationToken ct)
        => EditAsync(uploadId, returnUrl,
            _ => PictureEdit.Posted(turn, angle, x, y, w, h) ?? PictureEdit.None, ct);

    /// <summary>Take the mark off and read the picture whole again.</summary>
    public Task<IActionResult> OnPostWholeAsync(Guid uploadId, string? returnUrl, CancellationToken ct)
        => EditAsync(uploadId, returnUrl, e => PictureEdit.Turned(e.Turn, e.Angle), ct);

    /// <summary>Turn the picture a little, so its lines come out straight before it is read again.</summary>
    public Task<IActionResult> OnPostStraightenAsync(Guid uploadId, string? angle, string? returnUrl,
        CancellationToken ct)
        => EditAsync(uploadId, returnUrl, e => e.WithAngle(TeachBox.Number(angle)), ct);

    /// <summary>Say whether this upload is the front or the back of the ID.</summary>
    public async Task<IActionResult> OnPostSideAsync(Guid uploadId, string side, string? returnUrl,
        CancellationToken ct)
    {
        // The side is only accepted as one that IdDocumentSides knows; any other value is a 404,
        // the same as an upload the customer may not see.
        var upload = await ClientDocumentAccess.FindAsync(db, current, User, uploadId, ct);
        if (upload is null || !IdDocumentSides.IsSide(side)) return NotFound();

        await sides.SetSideAsync(upload, side, recognitionId: null, by: "client", ct: ct);
        // Every known side other than "front" is reported as the back.
        TempData["Message"] = L[side == "front"
            ? "Saved: this is the front."
            : "Saved: this is the back."].Value;
        return Back(returnUrl);
    }

    private async Task<IActionResult> EditAsync(Guid uploadId, string? returnUrl,
        Func<PictureEdit, PictureEdit> change, CancellationToken ct)
    {
        // The job is tracked here because its PictureEditJson is changed and saved below.
        var (upload, job) = await FindAsync(uploadId, ct, track: true);
        if (upload is null || job is null || !IsPicture(job.FileName)) return NotFound();

        // A job with no stored edit, or one that cannot be parsed, starts from no edit.
        var edit = change(PictureEdit.Parse(job.PictureEditJson) ?? PictureEdit.None);
        // The edit is rebuilt from its parts before it is stored.
        var kept = PictureEdit.From(edit.Turn, edit.X, edit.Y, edit.W, edit.H, edit.Angle);
        // When the rebuilt edit does not hold, null is stored, so the picture is read whole and
        // unturned.
        job.PictureEditJson = kept?.ToJson();

        // The redaction is checked again against the edited picture.
        var confirmed = await redaction.RecheckAfterEditAsync(upload.Id, ct);

        // The audit entry is added before SaveChangesAsync, so it is saved together with the edit
        // or not at all.
        audit.Add("upload.picture_edited_by_client", customerId: job.CustomerId,
            targetType: "DocumentRecognition", targetId: job.Id.ToString(),
            new { job.FileName, upload = upload.Id, edit = kept?.ToString() ?? "none",
                numberConfirmed = confirmed });
        await db.SaveChangesAsync(ct);

        // The worker is only woken when the job was really put back in the queue.
        if (await queue.RetryAsync(job.Id, ct)) signal.Wake();
        TempData["Message"] = L["Saved. We read the document again this way."].Value;
        return Back(returnUrl);
    }

    /// <summary>
    /// Unlike the switch page, any local address is accepted here; an empty or outside one goes to
    /// the portal start.
    /// </summary>
    private IActionResult Back(string? returnUrl)
        => returnUrl is { Length: > 0 } && Url.IsLocalUrl(returnUrl)
            ? LocalRedirect(returnUrl) : RedirectToPage("/Portal/Index");

    private static bool IsPicture(string fileName)
        => TextExtractor.PictureExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    /// <summary>The upload, if it is one this customer may see, and the recognition job on it, if
    /// there is one. The job is only tracked when it will be changed.</summary>
    private async Task<(Upload? Upload, DocumentRecognition? Job)> FindAsync(Guid uploadId,
        CancellationToken ct, bool track = false)
    {
        // The job must belong to both this upload and its customer; SingleOrDefault fails if more
        // than one job matches.
        if (await ClientDocumentAccess.FindAsync(db, current, User, uploadId, ct) is not { } upload)
            return (null, null);

        var jobs = track ? db.DocumentRecognitions : db.DocumentRecognitions.AsNoTracking();
        var job = await jobs.SingleOrDefaultAsync(
            r => r.UploadId == upload.Id && r.CustomerId == upload.CustomerId, ct);
        return (upload, job);
    }
}

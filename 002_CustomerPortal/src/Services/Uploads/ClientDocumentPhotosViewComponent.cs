using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// Thumbnails of the customer's uploaded document scans. These are either the uploads given
/// by id, the uploads linked to one document request, or the newest 8 uploads from the last
/// 60 days. The recent uploads can be narrowed to one person and to ID documents.
///
/// Each thumbnail carries:
/// <list type="bullet">
/// <item>the document type, taken from the WWFT document kind or from the recognition;</item>
/// <item>whether the recognition is active;</item>
/// <item>the redaction state of a sensitive scan;</item>
/// <item>for a PDF, its page count, capped at <see cref="MaxPdfPages"/>.</item>
/// </list>
/// </summary>
public class ClientDocumentPhotosViewComponent : ViewComponent
{
    public const int RecentDays = 60;
    public const int MaxShown = 8;
    public const int MaxPdfPages = 2;

    private readonly AppDbContext db;
    private readonly CurrentCustomer current;
    private readonly TimeProvider clock;
    private readonly IdRedaction redaction;
    private readonly IStringLocalizer<SharedResource> L;

    public ClientDocumentPhotosViewComponent(AppDbContext db, CurrentCustomer current, TimeProvider clock, IdRedaction redaction, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.current = current;
        this.clock = clock;
        this.redaction = redaction;
        this.L = L;
    }

    /// <summary>
    /// Whether an upload is an ID document. This holds when one of these is true:
    /// <list type="bullet">
    /// <item>its recognition reads it as an ID document or marks it sensitive;</item>
    /// <item>it has an ID side or a BSN state;</item>
    /// <item>a WWFT ID document refers to it;</item>
    /// <item>it fills an identity request item.</item>
    /// </list>
    /// </summary>
    public static async Task<bool> IsIdUploadAsync(AppDbContext db, Upload upload, DocumentRecognition? job, CancellationToken ct = default)
    {
        // The cheap checks on the loaded rows run first; the two database queries run only when
        // none of them holds.
        bool read = job?.DocumentType == "id-document" || job?.Sensitive == true || upload.IdSide is not null || upload.BsnState is not null;
        return read || await db.WwftIdDocuments.AnyAsync(d => d.UploadId == upload.Id, ct)
            || await db.DocumentRequestUploads.AnyAsync(l => l.UploadId == upload.Id && l.Request!.ItemKey != null && l.Request.ItemKey.StartsWith("identity."), ct);
    }

    public async Task<IViewComponentResult> InvokeAsync(IReadOnlyCollection<Guid>? uploadIds = null, Guid? requestId = null, Guid? personId = null, bool idDocumentsOnly = true, string? returnUrl = null, string? title = null)
    {
        List<ClientDocumentPhoto> photos = await PhotosAsync(uploadIds, requestId, personId, idDocumentsOnly);
        // With no scans the component renders nothing at all, not an empty frame.
        if (photos.Count == 0)
        {
            return Content("");
        }
        // A return URL is used only when non-empty and local; otherwise the current path and query
        // are used, so redirects never leave the site.
        string redirect = returnUrl is { Length: > 0 } && Url.IsLocalUrl(returnUrl) ? returnUrl : HttpContext.Request.Path + HttpContext.Request.QueryString;
        // The key is the first 8 hex digits of the request or person id, or of a fresh random id
        // when neither is given, so it changes on every render in that case.
        string key = (requestId ?? personId ?? Guid.NewGuid()).ToString("N")[..8];
        return View(new Model(photos, redirect, title, key));
    }

    /// <summary>The scan thumbnails themselves, newest first, up to 8.</summary>
    private async Task<List<ClientDocumentPhoto>> PhotosAsync(IReadOnlyCollection<Guid>? uploadIds, Guid? requestId, Guid? personId, bool idDocumentsOnly)
    {
        // Start from the uploads the current customer may see; every filter below only narrows
        // this set.
        IQueryable<Upload> scans = (await ClientDocumentAccess.VisibleAsync(db, current, UserClaimsPrincipal)).AsNoTracking();
        IQueryable<Guid> idRequestUploads = db.DocumentRequestUploads
            .Where(l => l.UploadId != null && l.Request!.ItemKey != null && l.Request.ItemKey.StartsWith("identity."))
            .Select(l => l.UploadId!.Value);
        IQueryable<Guid> idRecognised = db.DocumentRecognitions.Where(r => r.DocumentType == "id-document").Select(r => r.UploadId);

        // The requested documents themselves, by id.
        if (uploadIds is not null)
        {
            // The ids are copied into a list so the query can translate Contains into a SQL IN
            // clause.
            List<Guid> ids = uploadIds.ToList();
            scans = scans.Where(u => ids.Contains(u.Id));
        }
        else if (requestId is not null)
        {
            // A whole document request: its linked uploads.
            Guid request = requestId.Value;
            IQueryable<Guid> linked = db.DocumentRequestUploads.Where(l => l.RequestId == request && l.UploadId != null).Select(l => l.UploadId!.Value);
            scans = scans.Where(u => linked.Contains(u.Id));
        }
        else
        {
            // Recently uploaded documents, optionally narrowed to ones of the person and to ID documents.
            DateTimeOffset since = clock.GetUtcNow().AddDays(-60);
            scans = scans.Where(u => u.CompletedAt >= since);
            if (personId is { } person)
            {
                // A person's scans are those linked through their document requests plus those on
                // WWFT ID documents where they are the person or the proposed person; duplicates
                // from the Concat do not matter inside Contains.
                IQueryable<Guid> forPerson = db.DocumentRequestUploads.Where(l => l.UploadId != null && l.Request!.PersonId == person).Select(l => l.UploadId!.Value)
                    .Concat(db.WwftIdDocuments.Where(d => d.UploadId != null && (d.PersonId == person || d.ProposedPersonId == person)).Select(d => d.UploadId!.Value));
                scans = scans.Where(u => forPerson.Contains(u.Id));
            }
            if (idDocumentsOnly)
            {
                // Unlike IsIdUploadAsync, this filter ignores the sensitive flag, the BSN state
                // and WWFT references, so a scan marked ID only by those does not pass here.
                scans = scans.Where(u => u.IdSide != null || idRecognised.Contains(u.Id) || idRequestUploads.Contains(u.Id));
            }
        }

        // MaxShown newest by completion time; the later lookups run only for these ids.
        List<Upload> uploads = await scans.OrderByDescending(u => u.CompletedAt).Take(8).ToListAsync();
        if (uploads.Count == 0)
        {
            return [];
        }

        List<Guid> ids2 = uploads.Select(u => u.Id).ToList();
        // WwftIdDocuments.UploadId is nullable, so the id list is lifted to Guid? for its
        // Contains.
        List<Guid?> nullable = ids2.Select(i => (Guid?)i).ToList();
        Dictionary<Guid, RecognitionInfo> infos = await RecognitionView.LoadAsync(db, ids2);
        // The stored picture edits of the scans' recognitions.
        var edits = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => ids2.Contains(r.UploadId))
            .Select(r => new { r.UploadId, r.PictureEditJson }).ToListAsync();
        // The latest non-rejected WWFT document kind each scan is filed under.
        var positions = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => nullable.Contains(d.UploadId) && d.Status != WwftIdDocumentStatus.Dismissed)
            .Select(d => new { d.UploadId, d.DocumentKind, d.CreatedAt }).ToListAsync();
        // A scan can be filed under several WWFT documents; the newest non-rejected one decides
        // its kind, and any such filing alone makes the scan sensitive below.
        Dictionary<Guid, string> kinds = positions.GroupBy(d => d.UploadId!.Value).ToDictionary(g => g.Key, g => g.OrderByDescending(d => d.CreatedAt).First().DocumentKind);
        HashSet<Guid> forIdItem = (await idRequestUploads.Where(u => ids2.Contains(u)).ToListAsync()).ToHashSet();
        return uploads.Select(u =>
        {
            RecognitionInfo? info = infos.GetValueOrDefault(u.Id);
            bool sensitive = info?.DocumentType == "id-document" || kinds.ContainsKey(u.Id) || forIdItem.Contains(u.Id) || u.IdSide is not null;
            bool recognised = info is not null && RecognitionView.IsActive(info.Status);
            string? docType = null;
            // An active recognition suppresses the type label, so the WWFT kind or recognition
            // summary is only shown once recognition has stopped.
            if (!recognised && kinds.TryGetValue(u.Id, out string? kindCode))
            {
                docType = L[WwftIdDocumentText.Kind(kindCode)].Value;
            }
            else if (!recognised && info is not null)
            {
                docType = info.DocumentType == "id-document" ? L["Identity document"].Value : RecognitionView.Summary(info, L, forCustomer: true);
            }
            // Missing or unparsable edit JSON falls back to no edit.
            PictureEdit edit = PictureEdit.Parse(edits.FirstOrDefault(e => e.UploadId == u.Id)?.PictureEditJson) ?? PictureEdit.None;
            bool picture = TextExtractor.PictureExtensions.Contains(Path.GetExtension(u.FileName).ToLowerInvariant());
            bool pdf = Path.GetExtension(u.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            // A scan the recognition marks sensitive, or one with a BSN state, is sensitive too.
            sensitive = sensitive || info?.Sensitive == true || u.BsnState is not null;
            // Only sensitive scans get a redaction state; every other scan counts as shown, which
            // the preview flag below requires together with a picture file and a recognition.
            string? bsn = sensitive ? IdPictureState.Of(u.BsnState, u.BsnCheckedAt, redaction.CanRedact) : "shown";
            int epc;
            if (!pdf)
            {
                epc = 0;
            }
            else
            {
                epc = info?.Pages ?? 1;
                epc = Math.Clamp(epc, 1, MaxPdfPages);
            }

            // The last flag is true only when the latest WWFT kind code is "passport".
            return new ClientDocumentPhoto(u.Id, u.FileName, u.CompletedAt, picture, docType, recognised, sensitive, u.IdSide, edit, picture && info is not null && bsn == "shown", bsn, epc, kinds.TryGetValue(u.Id, out string? licenceKind) && licenceKind == "passport");
        }).ToList();
    }

    public sealed record Model(IReadOnlyList<ClientDocumentPhoto> Photos, string ReturnUrl, string? Title, string Key);
}

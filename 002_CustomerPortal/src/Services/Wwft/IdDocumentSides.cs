using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The front and back of an ID document, uploaded as two pictures: which side each picture is, who said so, and
/// which back belongs to which front. A paired back's document is shown as part of its front's.
/// </summary>
public class IdDocumentSides(AppDbContext db, AuditLog audit, TimeProvider clock)
{
    public const string Front = "front";
    public const string Back = "back";

    /// <summary>How long after a front a back is taken as its other side without anyone saying so.</summary>
    public static readonly TimeSpan AutoPairWithin = TimeSpan.FromHours(1);

    public static bool IsSide(string? side) => side is Front or Back;

    /// <summary>
    /// The side a picture shows: an ID card carries its machine-readable zone (three lines) on the back, a passport
    /// (two long lines) on its only page; without a zone the file name may say.
    /// </summary>
    public static string? Detect(MrzData? mrz, string? text, string? fileName)
    {
        if (mrz is not null) return mrz.Format == "Td1" ? Back : Front;
        var name = (fileName ?? "").ToLowerInvariant();
        if (name.Contains("achter") || name.Contains("back")) return Back;
        if (name.Contains("voor") || name.Contains("front")) return Front;
        return null;
    }

    public static Task<IdPairsView> PairsAsync(AppDbContext db, Guid customerId, CancellationToken ct = default)
        => PairsAsync(db, [customerId], ct);

    /// <summary>The documents hidden because their picture is the back of a front that has its own, and each paired upload's partner file.</summary>
    public static async Task<IdPairsView> PairsAsync(AppDbContext db, IReadOnlyCollection<Guid> customerIds, CancellationToken ct = default)
    {
        var backs = await db.Uploads.AsNoTracking()
            .Where(u => customerIds.Contains(u.CustomerId) && u.IdFrontUploadId != null)
            .Join(db.Uploads, b => b.IdFrontUploadId, f => f.Id, (b, f) => new { Back = b.Id, BackFile = b.FileName, Front = f.Id, FrontFile = f.FileName })
            .ToListAsync(ct);
        if (backs.Count == 0) return IdPairsView.Empty;

        var uploads = backs.SelectMany(p => new[] { p.Back, p.Front }).ToList();
        var documents = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.UploadId != null && uploads.Contains(d.UploadId.Value) && d.Status != WwftIdDocumentStatus.Dismissed)
            .Select(d => new { d.Id, UploadId = d.UploadId!.Value })
            .ToListAsync(ct);
        var hidden = backs.Where(p => documents.Any(d => d.UploadId == p.Front))
            .SelectMany(p => documents.Where(d => d.UploadId == p.Back).Select(d => d.Id))
            .ToHashSet();
        var partner = new Dictionary<Guid, string>();
        foreach (var p in backs)
        {
            partner[p.Back] = p.FrontFile;
            partner[p.Front] = p.BackFile;
        }
        return new IdPairsView(hidden, partner);
    }

    /// <summary>Records which side a picture is; a front is no one's back.</summary>
    public async Task SetSideAsync(Upload upload, string side, string by, string? byName = null, CancellationToken ct = default,
        Guid? recognitionId = null)
    {
        upload.IdSide = side;
        upload.IdSideBy = by;
        if (side == Front && upload.IdFrontUploadId is not null)
        {
            upload.IdFrontUploadId = null;
            upload.IdPairBy = null;
        }
        audit.Add("id.side_set", upload.CustomerId, nameof(Upload), upload.Id.ToString(),
            new { Side = side, By = by, RecognitionId = recognitionId }, actorName: byName);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Links a back to its front (null: no link). False when the front is not another upload of the same client.</summary>
    public async Task<bool> LinkAsync(Upload upload, Guid? frontId, string by, string? byName, CancellationToken ct = default)
    {
        if (frontId is { } id && (id == upload.Id
            || !await db.Uploads.AnyAsync(u => u.Id == id && u.CustomerId == upload.CustomerId, ct)))
            return false;

        upload.IdFrontUploadId = frontId;
        upload.IdPairBy = frontId is null ? null : by;
        if (frontId is not null)
        {
            upload.IdSide = Back;
            upload.IdSideBy ??= by;
        }
        audit.Add("id.sides_linked", upload.CustomerId, nameof(Upload), upload.Id.ToString(),
            new { Front = frontId, By = by }, actorName: byName);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>After a picture was read: its side from the zone unless someone chose it, and a back paired with the front uploaded just before it.</summary>
    public async Task AfterReadAsync(Upload upload, MrzData? zone, CancellationToken ct = default)
    {
        if (upload.IdSideBy is null or "mrz" && Detect(zone, null, upload.FileName) is { } side)
        {
            upload.IdSide = side;
            upload.IdSideBy = "mrz";
        }

        if (upload.IdSide == Back && upload.IdFrontUploadId is null)
        {
            var from = upload.CompletedAt - AutoPairWithin;
            var front = await db.Uploads
                .Where(u => u.CustomerId == upload.CustomerId && u.Id != upload.Id && u.IdSide == Front
                    && u.CompletedAt >= from && u.CompletedAt <= upload.CompletedAt
                    && !db.Uploads.Any(b => b.IdFrontUploadId == u.Id))
                .OrderByDescending(u => u.CompletedAt).Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);
            if (front is not null)
            {
                upload.IdFrontUploadId = front;
                upload.IdPairBy = "auto";
            }
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The sides of the picture, its pair and the pictures it could be paired with.</summary>
    public async Task<IdSideInfo> InfoAsync(Upload upload, CancellationToken ct = default)
    {
        var from = upload.CompletedAt.AddDays(-30);
        var to = upload.CompletedAt.AddDays(30);
        var parts = await db.Uploads.AsNoTracking()
            .Where(u => u.CustomerId == upload.CustomerId && u.CompletedAt >= from && u.CompletedAt <= to
                && (u.IdSide != null || db.WwftIdDocuments.Any(d => d.UploadId == u.Id) || u.Id == upload.IdFrontUploadId || u.Id == upload.Id))
            .Select(u => new
            {
                u.Id, u.FileName, u.IdSide, u.CompletedAt,
                RecognitionId = db.DocumentRecognitions.Where(r => r.UploadId == u.Id).Select(r => (Guid?)r.Id).FirstOrDefault(),
                Person = db.WwftIdDocuments.Where(d => d.UploadId == u.Id && d.PersonId != null)
                    .Join(db.Persons, d => d.PersonId, p => p.Id, (d, p) => p.DisplayName).FirstOrDefault(),
            })
            .ToListAsync(ct);
        IdSidePart Part(Guid id) => parts.Where(p => p.Id == id)
            .Select(p => new IdSidePart(p.Id, p.RecognitionId, p.FileName, p.IdSide ?? "", p.Person, p.CompletedAt)).First();

        var back = upload.IdSide == Back ? upload.Id
            : await db.Uploads.AsNoTracking().Where(u => u.IdFrontUploadId == upload.Id).Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);
        var front = upload.IdSide == Back ? upload.IdFrontUploadId : upload.Id;
        var pairBy = upload.IdSide == Back ? upload.IdPairBy
            : back is { } b ? await db.Uploads.AsNoTracking().Where(u => u.Id == b).Select(u => u.IdPairBy).FirstOrDefaultAsync(ct) : null;
        return new IdSideInfo(upload.IdSide, upload.IdSideBy,
            front is { } f && parts.Any(p => p.Id == f) ? Part(f) : null,
            back is { } k && parts.Any(p => p.Id == k) ? Part(k) : null,
            pairBy,
            parts.Where(p => p.Id != upload.Id).OrderByDescending(p => p.CompletedAt)
                .Select(p => new IdSidePart(p.Id, p.RecognitionId, p.FileName, p.IdSide ?? "", p.Person, p.CompletedAt)).ToList());
    }
}

using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// Lezen en herleggen van een klantdossier: per document vaststellen in welke
/// soort het dossier het voert (handmatig geplaatst gaat boven wat het systeem leest),
/// inclusief de gelegde brug naar het verzoek waar het voor diende, zodat de weergave
/// geen eigen koppeling hoeft te leggen. De hele afweging zit hier; een ander dossier
/// gebruikt hetzelfde.
/// </summary>
public partial class CompanyDocuments(AppDbContext db, DocumentFiling filing,
    RecognitionSettingsStore settings, LearnedLayoutService layouts)
{
    private readonly AppDbContext _db = db;
    private readonly DocumentFiling _filing = filing;
    private readonly RecognitionSettingsStore _settings = settings;
    private readonly LearnedLayoutService _layouts = layouts;

    /// <summary>
    /// Alle documenten van deze klant uit het klantportaal — ook uit verzoeken die al
    /// zijn afgerond — met wat er over elk is vastgesteld, van nieuw naar oud.
    /// </summary>
    public async Task<List<CompanyDocumentRow>> RowsAsync(Guid customerId, CancellationToken ct = default)
    {
        // Only the columns the row needs are loaded, and untracked, since this list is read and
        // never saved.
        var files = await _db.Uploads.AsNoTracking()
            .Where(u => u.CustomerId == customerId)
            .Select(u => new { u.Id, u.FileName, u.SizeBytes, u.CompletedAt, u.Category, u.CategoryManual, u.SharePointPath })
            .ToListAsync(ct);

        // Every later query is limited to these ids, so an empty list yields no recognitions,
        // requests or ID links and each row keeps null in those fields.
        var ids = files.Select(u => u.Id).ToList();

        var recognitions = await _db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customerId && ids.Contains(r.UploadId))
            .Select(r => new { r.Id, r.UploadId, r.DocumentType, r.DetectedYear, r.Sensitive })
            .ToListAsync(ct);

        // Uploads without a linked request are excluded; a file linked to several requests shows
        // the title of the first link found.
        var requests = await _db.DocumentRequestUploads.AsNoTracking()
            .Where(l => l.UploadId != null && ids.Contains(l.UploadId.Value))
            .Select(l => new { UploadId = l.UploadId!.Value, l.Request.Title })
            .ToListAsync(ct);
        // Maps upload id to the most recent linked ID document; uploads without one are simply
        // absent from the map.
        var idDocuments = await IdDocumentsAsync(_db, customerId, ids, ct);

        // Newest first by completion time.
        return files.OrderByDescending(u => u.CompletedAt).Select(u =>
        {
            // With several recognitions for one upload, the first one found is used for type,
            // year, sensitivity and recognition id.
            var recognition = recognitions.FirstOrDefault(r => r.UploadId == u.Id);

            // De gelezen soort telt alleen als ze strookt met de soort van het document.
            return new CompanyDocumentRow(u.Id, u.FileName, u.SizeBytes, u.CompletedAt,
                u.Category, u.CategoryManual, u.SharePointPath,
                DocumentCategories.Agrees(recognition?.DocumentType, u.Category, u.CategoryManual) ? recognition?.DocumentType : null,
                recognition?.DetectedYear, recognition?.Id, recognition?.Sensitive ?? false,
                requests.FirstOrDefault(x => x.UploadId == u.Id)?.Title,
                idDocuments.TryGetValue(u.Id, out var idDocument) ? idDocument : null);
        }).ToList();
    }
}

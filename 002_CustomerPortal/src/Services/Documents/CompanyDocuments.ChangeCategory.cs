using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

public partial class CompanyDocuments
{
    /// <summary>
    /// Soort van een document van het dossier vastleggen — ook buiten een verzoek —
    /// en het bestand zo nodig herplaatsen. Geeft null als alles is gelukt, anders
    /// een melding.
    /// </summary>
    public async Task<string?> ChangeCategoryAsync(Guid customerId, Guid uploadId, string category, string byName, CancellationToken ct = default)
    {
        // Rejected before any lookup, so an unknown kind never reaches storage or the filing step.
        if (!DocumentCategories.IsKnown(category))
        {
            return "Unknown kind of document.";
        }

        // Matching on the customer too keeps a document of another customer from being changed
        // through this customer.
        var upload = await _db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId && u.CustomerId == customerId, ct);

        if (upload is null)
        {
            return "File not found.";
        }

        string? result = null;

        var settings = await _settings.GetAsync(ct);

        if (settings.AutoFile)
        {
            // Het jaar komt uit de lezing, en anders uit de ronde van het verzoek.
            var year = await _db.DocumentRecognitions.AsNoTracking()
                .Where(r => r.UploadId == upload.Id).Select(r => r.DetectedYear)
                .FirstOrDefaultAsync(ct) ?? await (from l in _db.DocumentRequestUploads.AsNoTracking()
                    join b in _db.DocumentRequestBatches.AsNoTracking() on l.Request.BatchId equals b.Id
                    where l.UploadId == upload.Id
                    select b.Year).FirstOrDefaultAsync(ct);

            var filed = await _filing.FileAsync(upload, category, year, true, byName, ct);

            if (!filed.Ok)
            {
                result = filed.Error;
            }
        }

        // The kind is recorded without moving the file when filing failed or automatic filing is
        // off, so the choice is still saved.
        if (result is not null || !(await _settings.GetAsync(ct)).AutoFile)
        {
            _filing.Record(upload, category, true, byName);
        }

        // One save covers the kind set by filing or by Record.
        await _db.SaveChangesAsync(ct);

        // Ná het bewaren: de soort is dan vastgelegd.
        await _layouts.LearnCategoryAsync(upload.Id, category, byName, ct);

        // A filing failure still returns a message, though the kind itself was saved and learned.
        return result is null ? null : "The kind is saved, but the file was not moved in SharePoint.";
    }
}

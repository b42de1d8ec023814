using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// The identity documents on a person's card: those recorded for the person and those only
/// proposed for them, at the companies the viewer may see, newest first; dismissed ones and backs shown with their front left out.
/// </summary>
public static class PersonIdDocuments
{
    public static async Task<List<PersonIdDocumentRow>> ForPersonAsync(AppDbContext db, IQueryable<Customer> visible,
        Guid personId, DateOnly today, CancellationToken ct = default)
    {
        var customers = await visible.AsNoTracking().Select(c => new { c.Id, c.DisplayName }).ToDictionaryAsync(c => c.Id, c => c.DisplayName, ct);
        var ids = customers.Keys.ToList();
        var docs = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => ids.Contains(d.CustomerId) && d.Status != WwftIdDocumentStatus.Dismissed
                && (d.PersonId == personId || (d.Status == WwftIdDocumentStatus.Proposed && d.ProposedPersonId == personId)))
            .OrderByDescending(d => d.CreatedAt).ToListAsync(ct);
        var pairs = await IdDocumentSides.PairsAsync(db, ids, ct);
        docs = [.. docs.Where(d => !pairs.Hidden.Contains(d.Id))];
        var uploads = docs.Select(d => d.UploadId).OfType<Guid>().ToList();
        var recognitions = (await db.DocumentRecognitions.AsNoTracking().Where(r => uploads.Contains(r.UploadId))
                .Select(r => new { r.UploadId, r.Id }).ToListAsync(ct))
            .GroupBy(r => r.UploadId).ToDictionary(g => g.Key, g => g.First().Id);
        return [.. docs.Select(d => new PersonIdDocumentRow(d.Id, d.CustomerId, customers[d.CustomerId], d.FileName, d.DocumentKind,
            d.IssuingCountry, d.NumberMasked, d.ExpiryDate,
            d.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            d.Status, d.Status == WwftIdDocumentStatus.Proposed && d.PersonId != personId,
            d.UploadId is { } upload && recognitions.TryGetValue(upload, out var recognition) ? recognition : null,
            d.AutoAppliedAt, WwftIdDocuments.AutoAppliedOf(d),
            OtherSideFile: d.UploadId is { } own ? pairs.PartnerFile.GetValueOrDefault(own) : null))];
    }
}

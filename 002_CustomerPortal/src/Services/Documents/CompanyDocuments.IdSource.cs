/*
 * Maps each of a customer's uploads to the id of the Wwft ID document record attached to it, for
 * the document rows.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

public partial class CompanyDocuments
{
    /// <summary>
    /// Only records with an upload id in the given set count, so an upload without a record is
    /// missing from the result.
    /// </summary>
    public static async Task<Dictionary<Guid, Guid>> IdDocumentsAsync(AppDbContext db,
        Guid customerId, IReadOnlyCollection<Guid> uploadIds, CancellationToken ct)
    {
        // Hangt er meer dan één aan hetzelfde document, dan wint het meest recente.
        var ids = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.CustomerId == customerId && d.UploadId != null && uploadIds.Contains(d.UploadId.Value))
            .Select(d => new { d.Id, UploadId = d.UploadId!.Value, d.CreatedAt })
            .ToListAsync(ct);
        // Two records on one upload, created 09:00 and 10:00, yield the 10:00 id.
        return ids.GroupBy(r => r.UploadId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.CreatedAt).First().Id);
    }
}

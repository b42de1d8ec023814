using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

public partial class CompanyDocuments
{
    /// <summary>
    /// Returns one recognition id per upload for this customer; uploads never recognised have no
    /// key.
    /// </summary>
    public static async Task<Dictionary<Guid, Guid>> RecognitionsAsync(AppDbContext db,
        Guid customerId, IReadOnlyCollection<Guid> uploadIds, CancellationToken ct)
    {
        // Meer dan één lezing per document, als het ooit opnieuw is gelezen.
        var ids = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customerId && uploadIds.Contains(r.UploadId))
            .Select(r => new { r.Id, r.UploadId })
            .ToListAsync(ct);
        // Grouping avoids a duplicate-key error; with several readings the first in each group is
        // kept, with no ordering applied.
        return ids.GroupBy(r => r.UploadId)
            .ToDictionary(g => g.Key, g => g.First().Id);
    }

    /// <summary>De documenten ingedeeld op soort, in de volgorde van het kader.</summary>
    public async Task<List<CompanyDocumentGroup>> GroupedAsync(Guid customerId, CancellationToken ct = default)
        => Group(await RowsAsync(customerId, ct));

    /// <summary>
    /// De indeling in groepen, los, zodat ze ook uit een andere lijst op te bouwen is.
    /// Niet-ingedeelde documenten naar voren, de rest in de vaste volgorde, en een
    /// groep zonder documenten wordt weggelaten.
    /// </summary>
    public static List<CompanyDocumentGroup> Group(IEnumerable<CompanyDocumentRow> rows)
    {
        var all = rows.ToList();
        var result = new List<CompanyDocumentGroup>();
        // Rows with a missing or unknown code go into a single leading group with a null kind, so
        // no document is dropped from the view.
        var unfiled = all.Where(r => !DocumentCategories.IsKnown(r.Category)).ToList();

        if (unfiled.Count > 0)
        {
            result.Add(new CompanyDocumentGroup(null, unfiled));
        }

        // Groups follow the order of DocumentCategories.All, and a row lands in at most one group
        // because it matches one code.
        result.AddRange(DocumentCategories.All
            .Select(c => new CompanyDocumentGroup(c, all.Where(r => r.Category == c.Code).ToList()))
            .Where(g => g.Rows.Count > 0));
        return result;
    }
}

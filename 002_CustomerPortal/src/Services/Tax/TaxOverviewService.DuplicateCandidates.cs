/*
 * Loads completed annual-statement recognitions by id, each with its upload's completion time, as
 * duplicate candidates, and gathers a company customer's names. Both methods read through the
 * shared db context without change tracking.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

public partial class TaxOverviewService
{
    public record DuplicateCandidate(
        Guid DocumentId,
        Guid UploadId,
        string FileName,
        DateTimeOffset CompletedAt,
        string ContentSha256,
        string DocumentType,
        int? DetectedYear,
        string? DetectedPeriod,
        string? FactsJson);

    async Task<List<DuplicateCandidate>> FindDuplicateCandidatesAsync(
        IEnumerable<Guid> ids, int priority, CancellationToken ct)
    {
        // Duplicate ids are dropped, and an empty input returns at once without querying the
        // database.
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return new List<DuplicateCandidate>();
        // The inner join drops recognitions with no matching upload; only rows with status Done
        // and type "annual-statement" pass.
        var rows = await (from r in db.DocumentRecognitions.AsNoTracking()
                          join u in db.Uploads.AsNoTracking() on r.UploadId equals u.Id
                          where list.Contains(r.Id)
                             && r.Status == RecognitionStatus.Done
                             && r.DocumentType == "annual-statement"
                          select new
                          {
                              // The query selects only these columns, and the candidate records
                              // are built in memory after the rows arrive.
                              r.Id, r.UploadId, r.FileName, u.CompletedAt, r.ContentSha256,
                              r.DocumentType, r.DetectedYear, r.DetectedPeriod, r.FactsJson,
                          }).ToListAsync(ct);
        return rows.Select(x => new DuplicateCandidate(
            x.Id, x.UploadId, x.FileName, x.CompletedAt, x.ContentSha256, x.DocumentType,
            x.DetectedYear, x.DetectedPeriod, x.FactsJson)).ToList();
    }

    // For a company customer, the customer's display name and the company's legal
    // name; private individuals and profiles without a legal form yield none.
    async Task<List<string>> LoadCompanyNamesAsync(Guid customerId, CancellationToken ct)
    {
        var profile = await db.CompanyProfiles.AsNoTracking()
            .Where(p => p.CustomerId == customerId)
            .Select(p => new { p.LegalForm, p.LegalName })
            .SingleOrDefaultAsync(ct);
        // An unset legal form (the enum default) counts like a private individual, so both yield
        // an empty list.
        if (profile == null
            || profile.LegalForm == default(LegalForm)
            || profile.LegalForm == LegalForm.PrivateIndividual)
        {
            return new List<string>();
        }
        var displayName = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => c.DisplayName)
            .SingleOrDefaultAsync(ct);
        // The display name comes first, then the legal name.
        return new List<string> { displayName, profile.LegalName };
    }
}

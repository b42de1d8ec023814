using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

/// <summary>A year we hold tax data for but have no references yet.</summary>
public sealed record MissingTaxYear(int Year, int Documents, int Entries);

/// <summary>
/// The years we hold data for and the years we have links for, and the gap between
/// them. One definition, read from two places: the Kennisbank page (which nudges
/// the operator) and the law watch's batch (which fills the gap).
/// </summary>
public static class TaxYearCoverage
{
    /// <summary>
    /// Lists years that have qualifying documents or booking entries, fall between 2000 and
    /// thisYear inclusive, and have no tax rules recorded. The result is newest first, and each
    /// year carries both counts, zero where one source had none.
    /// </summary>
    public static async Task<IReadOnlyList<MissingTaxYear>> MissingYearsAsync(
        AppDbContext db, int thisYear, CancellationToken ct = default)
    {
        // Only these document types count; a year holding other types alone is not reported.
        string[] types =
        {
            TaxDocumentTypes.Aangifte, TaxDocumentTypes.Loonheffing,
            TaxDocumentTypes.Omzetbelasting, TaxDocumentTypes.Jaarrekening,
        };

        var documents = await db.DocumentRecognitions.AsNoTracking()
            .Where(d => types.Contains(d.DocumentType) && d.DetectedYear != null)
            .GroupBy(d => d.DetectedYear!.Value)
            .Select(g => new { Year = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        var entries = await db.TaxOverviewEntries.AsNoTracking()
            .GroupBy(e => e.Year)
            .Select(g => new { Year = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        var withRules = (await TaxRulesService.YearsAsync(db, ct)).ToHashSet();

        // A year found only in entries still appears, with Documents 0; Distinct keeps a year
        // found in both sources to a single row.
        return documents.Select(d => d.Year).Concat(entries.Select(e => e.Year)).Distinct()
            .Where(y => y is >= 2000 && y <= thisYear && !withRules.Contains(y))
            .OrderByDescending(y => y)
            .Select(y => new MissingTaxYear(y, documents.FirstOrDefault(d => d.Year == y)?.Count ?? 0,
                                                 entries.FirstOrDefault(e => e.Year == y)?.Count ?? 0))
            .ToList();
    }
}

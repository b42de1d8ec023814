using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

public partial class BulkIntakeWizard
{
    /// <summary>Candidate people for the rows' surnames, one query per distinct surname.</summary>
    private async Task<List<CustomerPortal.Data.Person>> CandidatesAsync(IEnumerable<BulkIntakePerson> rows, CancellationToken ct)
    {
        var candidates = new List<CustomerPortal.Data.Person>();
        // The surname is the last space-separated word of each row's key; empty words are dropped
        // so no query runs on an empty string, and repeats collapse so each surname is queried
        // once.
        foreach (var surname in rows.Select(r => r.Key.Split(' ').Last()).Where(s => s.Length > 0).Distinct())
            candidates.AddRange(await db.Persons.AsNoTracking()
                .Where(p => p.LastName.ToLower().Contains(surname) || p.DisplayName.ToLower().Contains(surname))
                .Take(50).ToListAsync(ct));
        // Each surname's query returns at most 50 people and one person can match several
        // surnames, so results are deduplicated by Id.
        return candidates.DistinctBy(p => p.Id).ToList();
    }

    /// <summary>Everyone already linked to this intake's customer. An intake without a customer gets none.</summary>
    private async Task<List<Guid>> LinkedHereAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct)
    {
        // Without a customer there is nothing to link to, so an empty list is returned and no
        // query runs.
        if (intake.CustomerId is not { } cid) return [];
        return await db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == cid)
            .Select(r => r.PersonId).Distinct().ToListAsync(ct);
    }

    /// <summary>
    /// Whitespace-only input becomes null; anything else comes back trimmed.
    /// </summary>
    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private async Task<CustomerPortal.Data.BulkIntake> ReviewableAsync(DocumentRequestViewer viewer, Guid userId, Guid id, CancellationToken ct)
    {
        var intake = await bulk.FindAsync(viewer, userId, id, ct)
            ?? throw new BulkIntakeException(L["This intake was not found."]);
        // Only intakes in ReadyForReview may change; any other status throws instead of returning.
        if (intake.Status != BulkIntakeStatus.ReadyForReview)
            throw new BulkIntakeException(L["This intake can't be changed now."]);
        return intake;
    }

    public static readonly string[] RoleCodes = ["partner", "dga", "director", "owner", "shareholder"];
    private static readonly string[] BirthKinds = ["kvk-extract", "id-document", "income-tax-return", "income-tax-assessment", "provisional-assessment"];

    /// <summary>
    /// A set, so membership checks are direct lookups rather than scans.
    /// </summary>
    public static readonly HashSet<string> PersonalKinds = ["id-document", "income-tax-return", "income-tax-assessment", "provisional-assessment", "woz",
        "healthcare", "allowance", "allowance-decision", "allowance-final", "allowance-recovery",
        "mortgage-statement", "pension-overview", "annual-statement", "annuity-statement", "gift"];

/// <summary>A file's name, its document type and the year it concerns.</summary>
    public sealed record BulkFileKind(string FileName, string Type, int? Year);
    private sealed record Owner(Guid PersonId, string Name, string? Key, IReadOnlySet<string> Hashes);
}

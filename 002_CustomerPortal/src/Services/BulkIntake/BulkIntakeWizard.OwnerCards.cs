/*
 * Builds the people views of a bulk intake: ticked chips for the people named across its files,
 * and owner cards for the people chosen. Both paths load the intake's person rows and fetch
 * candidate portal persons by surname. They also collect the people already linked to the intake's
 * customer, then hand all three to Matches for each row. Owner cards also read the customer's
 * legal form and the typed files, which feed the suggested role and the birth-date note.
 * ReviewableAsync admits only intakes in ReadyForReview status.
 */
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
        // The surname is the last space-separated word of each key, so "jan de vries" searches
        // "vries". A key ending in a space yields an empty word, which is dropped. Each surname
        // fetches at most 50 people.
        foreach (var surname in rows.Select(r => r.Key.Split(' ').Last()).Where(s => s.Length > 0).Distinct())
            candidates.AddRange(await db.Persons.AsNoTracking()
                .Where(p => p.LastName.ToLower().Contains(surname) || p.DisplayName.ToLower().Contains(surname))
                .Take(50).ToListAsync(ct));
        // One person can match several surnames, so duplicates are collapsed by Id, keeping the
        // first.
        return candidates.DistinctBy(p => p.Id).ToList();
    }

    /// <summary>Everyone already linked to this intake's customer. An intake without a customer gets none.</summary>
    private async Task<List<Guid>> LinkedHereAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct)
    {
        // Without a customer the list is empty, so no match can count as linked here.
        if (intake.CustomerId is not { } cid) return [];
        return await db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == cid)
            .Select(r => r.PersonId).Distinct().ToListAsync(ct);
    }

    /// <summary>
    /// The people of the intake as chips: how many files name each, the likely existing record, and
    /// whether the person is ticked (chosen, or already linked in the owners step). Rows folded into
    /// another are left out.
    /// </summary>
    private async Task<List<BulkPersonChip>> LoadPersonsAsync(CustomerPortal.Data.BulkIntake intake, bool track, CancellationToken ct)
    {
        var query = db.BulkIntakePersons.Where(p => p.BulkIntakeId == intake.Id && p.Decision != BulkPersonDecision.Merged);
        // When track is true the rows stay tracked by the context, so a caller can change and save
        // them.
        var rows = await (track ? query : query.AsNoTracking()).ToListAsync(ct);
        var candidates = await CandidatesAsync(rows, ct);
        var here = await LinkedHereAsync(intake, ct);
        // One set of name keys per item that has a subject or partner hint; a row's file count
        // checks its key against each set.
        var keys = (await db.BulkIntakeItems.AsNoTracking()
                .Where(i => i.BulkIntakeId == intake.Id && (i.Subject != null || i.PartnerHint != null))
                .Select(i => new { i.Subject, i.PartnerHint }).ToListAsync(ct))
            .Select(n => NamesOf(n.Subject, n.PartnerHint).Select(BulkIntakeRules.NameKey).ToHashSet()).ToList();
        return rows.Select(r =>
            {
                var matches = Matches(r, candidates, here);
                // The file count is the larger of the items naming the row and the row's recorded
                // sources: 3 naming items and 2 sources give 3. The suggested record is a certain
                // match, else one already linked here. A chip is ticked for Chosen, Existing or
                // New. Chips sort ticked first, then by file count, then by name.
                return new BulkPersonChip(r, Math.Max(keys.Count(k => k.Contains(r.Key)), SourcesOf(r.Sources).Count()),
                    matches.FirstOrDefault(m => m.Certain) ?? matches.FirstOrDefault(m => m.LinkedHere),
                    r.Decision is BulkPersonDecision.Chosen or BulkPersonDecision.Existing or BulkPersonDecision.New);
            })
            .OrderByDescending(c => c.Ticked).ThenByDescending(c => c.Files).ThenBy(c => c.Row.Name).ToList();
    }

    /// <summary>
    /// One card per chosen person: the likely existing records, the role the legal form suggests,
    /// what the files say, and the other chosen persons as partner choices.
    /// </summary>
    public async Task<List<BulkOwnerCard>> OwnerCardsAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct = default)
    {
        var chosen = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intake.Id && p.Decision == BulkPersonDecision.Chosen)
            .OrderBy(p => p.Name).ToListAsync(ct);
        // With nobody chosen, the card list is empty and the remaining queries are skipped.
        if (chosen.Count == 0) return [];
        var candidates = await CandidatesAsync(chosen, ct);
        var here = await LinkedHereAsync(intake, ct);
        // An intake without a customer uses LegalForm.Unknown for the role suggestion.
        var form = intake.CustomerId is { } cid
            ? await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == cid).Select(p => p.LegalForm).SingleOrDefaultAsync(ct)
            : LegalForm.Unknown;
        var kinds = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id && i.DocumentType != null)
            .Select(i => new BulkFileKind(i.FileName, i.DocumentType!, i.Year)).ToListAsync(ct);
        return chosen.Select(row =>
        {
            var matches = Matches(row, candidates, here);
            // A certain match wins. Otherwise the only match is taken, but only when the row has
            // no birth date of its own.
            var best = matches.FirstOrDefault(m => m.Certain) ?? (matches.Count == 1 && row.DateOfBirth is null ? matches[0] : null);
            var person = best is null ? null : candidates.FirstOrDefault(p => p.Id == best.PersonId);
            // The partner must be another chosen row whose key equals this row's PartnerKey; the
            // row itself never qualifies.
            var partner = row.PartnerKey is { } key ? chosen.FirstOrDefault(r => r.Key == key && r.Id != row.Id) : null;
            // The row's own birth date is explained from its source files. A date taken from the
            // matched record is credited to that record instead.
            var birth = row.DateOfBirth is not null ? BirthSource(row.Sources, kinds, L)
                : person?.DateOfBirth is not null ? L["known in the portal ({0})", person.DisplayName].Value : null;
            // Missing address parts become empty strings. Partner choices use "row:" plus the row
            // id, and the relation defaults to Spouse.
            return new BulkOwnerCard(row, matches, best, DefaultRole(row.Role, form), row.SharePercent,
                row.DateOfBirth ?? person?.DateOfBirth,
                new BulkAddress(person?.Postcode ?? "", person?.HouseNumber ?? "", person?.Street, person?.City),
                partner is null ? null : "row:" + partner.Id, row.PartnerKind ?? RelationKind.Spouse,
                chosen.Where(r => r.Id != row.Id).Select(r => (r.Name, "row:" + r.Id)).ToList(), birth);
        }).ToList();
    }

    /// <summary>
    /// Whitespace-only or null input gives null; anything else comes back trimmed.
    /// </summary>
    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private async Task<CustomerPortal.Data.BulkIntake> ReviewableAsync(DocumentRequestViewer viewer, Guid userId, Guid id, CancellationToken ct)
    {
        var intake = await bulk.FindAsync(viewer, userId, id, ct)
            ?? throw new BulkIntakeException(L["This intake was not found."]);
        // An intake that is found but not in ReadyForReview is refused with its own message.
        if (intake.Status != BulkIntakeStatus.ReadyForReview)
            throw new BulkIntakeException(L["This intake can't be changed now."]);
        return intake;
    }

    public static readonly string[] RoleCodes = ["partner", "dga", "director", "owner", "shareholder"];
    private static readonly string[] BirthKinds = ["kvk-extract", "id-document", "income-tax-return", "income-tax-assessment", "provisional-assessment"];

    public static readonly HashSet<string> PersonalKinds = ["id-document", "income-tax-return", "income-tax-assessment", "provisional-assessment", "woz",
        "healthcare", "allowance", "allowance-decision", "allowance-final", "allowance-recovery",
        "mortgage-statement", "pension-overview", "annual-statement", "annuity-statement", "gift"];

/// <summary>A file's name, its document type and the year it concerns.</summary>
    public sealed record BulkFileKind(string FileName, string Type, int? Year);
    private sealed record Owner(Guid PersonId, string Name, string? Key, IReadOnlySet<string> Hashes);
}

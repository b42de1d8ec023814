/*
 * Builds two read-only views of a bulk intake's extracted people: chips for the document step and
 * cards for the Natural Person step. Both methods load the intake and throw
 * InvalidOperationException if it is missing. They load every Person in the database, the person
 * ids linked to the intake's customer, and the intake's people rows, then score each row with
 * Matches against those candidates. Nothing is written back.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

// One chip for the person step: who was matched, how sure, and whether staff may have to decide.
public record BulkPersonChip(CustomerPortal.Data.BulkIntakePerson Person, int Docs, BulkPersonMatch? Best, bool NeedsLook);

// One person on the Natural Person step.
public record BulkOwnerCard(BulkIntakePerson Row, IReadOnlyList<BulkPersonMatch> Matches, BulkPersonMatch? Best, string Role, decimal? Share, DateOnly? Dob, BulkAddress? Address, string? LinkTo, RelationKind SpouseKind, IReadOnlyList<(string Label, string Value)> Also, string? BirthSource);

public partial class BulkIntakeWizard
{
    // The people still unclear at the document step, how sure each is, who they might be.
    public async Task<IReadOnlyList<BulkPersonChip>> DocChipsAsync(Guid intakeId, CancellationToken ct = default)
    {
        var intake = await db.BulkIntakes.FirstOrDefaultAsync(x => x.Id == intakeId, ct) ?? throw new InvalidOperationException();
        var candidates = await db.Persons.ToListAsync(ct);
        // With no customer on the intake, no person counts as linked here, so no match can have
        // LinkedHere set.
        var here = intake.CustomerId is not null ? await db.CustomerPersonLinks.Where(l => l.CustomerId == intake.CustomerId).Select(l => l.PersonId).ToListAsync(ct) : [];
        // Each document yields the set of name keys for its subject and partner hint. Row keys are
        // later tested against these sets to count documents per person.
        var keys = intake.Documents.Select(f => NamesOf(f.Subject, f.PartnerHint).Select(BulkIntakeRules.NameKey).ToHashSet()).ToList();
        // Docs is the larger of the documents naming the key and the non-empty source lines: 3
        // documents and 2 lines give 3. Best falls back to a linked-here match only when none is
        // certain. An undecided row needs a look if it has a role, a linked best match, or Docs of
        // at least 2. Chips with more documents sort first, then those with a role.
        return [.. (await db.BulkIntakePeople.Where(r => r.IntakeId == intakeId).ToListAsync(ct)).Select(r => { var matches = Matches(r, candidates, here); var best = matches.FirstOrDefault(m => m.Certain) ?? matches.FirstOrDefault(m => m.LinkedHere); var n = Math.Max(keys.Count(k => k.Contains(r.Key)), r.Sources.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length); return new BulkPersonChip(r, n, best, r.Decision is BulkPersonDecision.AskIdentity or BulkPersonDecision.AskUnique or BulkPersonDecision.Chosen || r.Decision == default(BulkPersonDecision) && (r.Role is not null || best?.LinkedHere == true || n >= 2)); }).OrderByDescending(c => c.Docs).ThenByDescending(c => c.Person.Role is not null)];
    }

    // The people staff are asked about at the next step, one card per person.
    public async Task<IReadOnlyList<BulkOwnerCard>> OwnerGroupsAsync(Guid intakeId, CancellationToken ct = default)
    {
        var intake = await db.BulkIntakes.FirstOrDefaultAsync(x => x.Id == intakeId, ct) ?? throw new InvalidOperationException();
        // A legal form stored on the customer wins. Otherwise the last document subject that
        // yields a known form is used.
        var form = intake.Customer?.LegalForm ?? intake.Documents.Select(f => BulkIntakeRules.LegalFormFromName(f.Subject)).LastOrDefault(f => f != LegalForm.Unknown);
        var rows = await db.BulkIntakePeople.Where(r => r.IntakeId == intakeId).ToListAsync(ct);
        // The newest shareholding document supplies the files and the addresses from them.
        var shareholdings = intake.Documents.Where(f => f.DocumentType == WizardAnswers.Shareholding).OrderByDescending(f => f.SourceCreatedAt).FirstOrDefault();
        // Without a shareholding document there are no files, so addresses and partner hints come
        // only from portal data.
        var files = shareholdings is null ? [] : (await Extract(shareholdings, ct)).ToList();
        var candidates = await db.Persons.ToListAsync(ct);
        var here = intake.CustomerId is { } cid ? await db.CustomerPersonLinks.Where(l => l.CustomerId == cid).Select(l => l.PersonId).ToListAsync(ct) : [];
        var companyPeople = intake.Documents.Select(f => new { f.Id, f.Subject }).DistinctBy(p => p.Id).Where(p => p.Id != intake.KvkExtractId).ToList();
        // A KvK extract other than the intake's chosen one is treated as Stray, as is any file
        // ClassifyFile returns null for.
        var kinds = intake.Documents.Select(f => ClassifyFile(f) is { } k && (k != BulkFileKind.KvkExtract || f.Id == intake.KvkExtractId) ? k : BulkFileKind.Stray).ToList();
        return [.. rows.Select(row =>
        {
            var matches = Matches(row, candidates, here);
            // Unlike the chips, a lone uncertain match is accepted here, but only when the row has
            // no date of birth of its own.
            var best = matches.FirstOrDefault(m => m.Certain) ?? (matches.Count == 1 && row.DateOfBirth is null ? matches[0] : null);
            var person = best is null ? null : candidates.FirstOrDefault(p => p.Id == best.PersonId);
            var mine = files.Where(f => NamesOf(f.Subject, f.PartnerHint).Any(n => BulkIntakeRules.NameKey(n) == row.Key)).ToList();
            // The most frequent postcode plus house number wins. Two files giving 1234AB 5 and one
            // giving 1234AB 7 give 5. On a tie, the first group met is kept.
            var addr = mine.SelectMany(f => BulkIntakeRules.ParseAddress(f.Subject) is { } a ? new[] { a } : Array.Empty<BulkAddress>()).GroupBy(a => a.Postcode + a.HouseNumber).OrderByDescending(g => g.Count()).Select(g => g.First()).FirstOrDefault();
            // Falls back to the portal person's address only when both postcode and house number
            // are present.
            if (addr is null && person?.Postcode is not null && person.HouseNumber is not null) addr = new(person.Postcode, person.HouseNumber, person.Street, person.City);
            // Lists the other rows' status and sources, plus company files not tied to the best
            // match or to any row.
            var also = rows.Where(r => r.Id != row.Id).Select<BulkIntakePerson, (string, string)>(r => (r.StatusKey ?? "", r.Sources)).Concat(companyPeople.Where(p => p.Id != best?.PersonId && rows.All(r => r.PersonId != p.Id)).Select(p => ("Related company file", p.Subject))).ToList();
            var pk = row.PartnerKey is {} pknew ? rows.FirstOrDefault(r => r.Key == pknew) : null;
            // Without a stored partner key, takes the first other name from this person's files
            // with a partner hint that matches a row.
            pk ??= mine.Where(f => f.PartnerHint is not null).SelectMany(f => NamesOf(f.Subject, f.PartnerHint)).Select(BulkIntakeRules.NameKey).Where(k => k != row.Key).Select(k2 => rows.FirstOrDefault(r => r.Key == k2)).FirstOrDefault(x => x is not null);
            // The row's own date of birth is sourced from its documents. Failing that, the matched
            // portal person's date is credited to that person.
            var birth = row.DateOfBirth is not null ? BirthSource(row.Sources, kinds, L) : person?.DateOfBirth is not null ? L["known in the portal ({0})", person.DisplayName].Value : null;
            // LinkTo points at the partner row as "row:" plus its id. The relation kind defaults
            // to Spouse.
            return new BulkOwnerCard(row, matches, best, DefaultRole(row.Role, form), row.SharePercent, row.DateOfBirth ?? person?.DateOfBirth, addr, pk is null ? null : "row:" + pk.Id.ToString(), row.PartnerKind ?? RelationKind.Spouse, also, birth);
        })];
    }
}

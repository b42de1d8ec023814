/*
 * Builds the side-panel pick list for a structure drawing. It queries non-archived companies
 * (excluding private individuals) and living, listed persons, optionally filtered by a search
 * term. It then splits a fixed number of slots between the two groups and merges them into one
 * name-sorted list, with each item flagged if its key is already a node in the given graph.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

public partial class StructureEditor
{
    /// <summary>Side-panel quick-pick: companies plus persons, A–Z together, archived companies removed already.</summary>
    public async Task<List<StructureSideItem>> SideListAsync(string? search, StructureGraph graph, CancellationToken ct = default)
    {
        // Companies without a profile are kept, since only a profile whose legal form is private
        // individual excludes a company.
        var companies = Db.Customers
            .AsNoTracking()
            .Where(c => c.Status != CustomerStatus.Archived
                && (c.Profile == null || c.Profile.LegalForm != LegalForm.PrivateIndividual));
        var persons = Db.Persons
            .AsNoTracking()
            .Where(p => p.DateOfDeath == null && !p.HiddenFromLists);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var like = ListSearch.Pattern(search);
            // The registration-number match applies only when the search holds at least four
            // digits, so "Acme 12" matches by name alone, while "1234" can also match a KVK
            // number.
            var digits = new string(search.Where(char.IsAsciiDigit).ToArray());
            companies = companies.Where(c => EF.Functions.Like(AppDbContext.Fold(c.DisplayName), like, "\\")
                || (digits.Length >= 4 && c.Profile != null && c.Profile.KvkNumber != null && c.Profile.KvkNumber.Contains(digits)));
            persons   = persons.Where(p => EF.Functions.Like(AppDbContext.Fold(p.DisplayName), like, "\\")
                || (p.City != null && EF.Functions.Like(AppDbContext.Fold(p.City), like, "\\")));
        }

        const int personFloor = 25;
        var companyRows = await companies.OrderBy(c => AppDbContext.Fold(c.DisplayName))
            .Take(SideListSize)
            .Select(c => new
            {
                c.Id, c.DisplayName,
                Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown,
                Kvk  = c.Profile != null ? c.Profile.KvkNumber : null
            })
            .ToListAsync(ct);

        var personRows = await persons.OrderBy(p => AppDbContext.Fold(p.DisplayName))
            .Take(SideListSize)
            .Select(p => new { p.Id, p.DisplayName, p.City, p.DateOfBirth })
            .ToListAsync(ct);
        // Companies get at least personFloor slots when they have that many rows. For example, if
        // SideListSize were 40 and 30 persons were found, companies get max(25, 10) = 25 slots and
        // persons get the remaining 15.
        var companyCount = Math.Min(companyRows.Count, Math.Max(personFloor, SideListSize - personRows.Count));
        var personCount  = Math.Min(personRows.Count, SideListSize - companyCount);

        var inDrawing = graph.Nodes.Select(n => n.Key).ToHashSet();
        return companyRows.Take(companyCount)
            .Select(c => new StructureSideItem(StructureKeys.Company(c.Id), false, c.DisplayName, c.Kvk ?? "",
                inDrawing.Contains(StructureKeys.Company(c.Id)), c.Form))
            .Concat(personRows.Take(personCount)
                .Select(p => new StructureSideItem(StructureKeys.Person(p.Id), true, p.DisplayName, p.City ?? "",
                    inDrawing.Contains(StructureKeys.Person(p.Id)))))
            .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}

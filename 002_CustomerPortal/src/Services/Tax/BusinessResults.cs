using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Einkommensteuer und Körperschaftsteuer im Überblick: welche Steuererklärung
/// ein Unternehmen hat, wie sein Ergebnis zustande kommt und was daraus folgt.
/// </summary>
public static class BusinessResults
{
    /// <summary>Einzelunternehmer und Personengesellschaften: Einkommensteuer.</summary>
    public static bool IsIncomeTax(LegalForm form) =>
        LegalForms.RuleForm(form) is LegalForm.SoleProprietorship or LegalForm.LimitedPartnership or LegalForm.GeneralPartnership or LegalForm.ProfessionalPartnership;

    /// <summary>Kapitalgesellschaft: Körperschaftsteuer.</summary>
    public static bool IsCorporate(LegalForm form) => LegalStructureRules.IsCapitalCompany(form);

    /// <summary>Der Privatperson-Fall hat kein Ergebnis und keine Steuer.</summary>
    public static bool HasResult(LegalForm form) => form != LegalForm.PrivateIndividual;

    /// <summary>
    /// Einkommen eines Unternehmers: vom <paramref name="profit"/> gehen bei erfülltem
    /// Stundenkriterium der Selbstständigenabzug und für Gründer der Starterabzug ab,
    /// vom Rest die MKB-Gewinnfreistellung.
    /// </summary>
    public static EntrepreneurIncome Entrepreneur(decimal profit, bool? hours, bool starter, TaxYearRates rates)
    {
        var self = 0m;
        var carried = 0m;
        if (hours == true && profit > 0)
        {
            self = System.Math.Min(rates.SelfEmployedDeduction!.Value, profit);
            // The starter deduction only applies on top of the self-employed one and is capped by
            // the profit left after it, so the income never goes below zero here.
            carried = starter ? System.Math.Min(rates.StarterDeduction!.Value, profit - self) : 0m;
        }
        var deductible = profit - self - carried;
        // The exemption is taken from what remains after both deductions; with a negative profit
        // no deductions apply and the exemption scales the loss itself.
        var exempt = TaxCalculator.Round(deductible * rates.MkbExemption!.Value);
        return new EntrepreneurIncome(profit, hours, starter, self, carried,
            rates.MkbExemption.Value, exempt, deductible - exempt);
    }

    /// <summary>
    /// Einkommen aus mehreren Anteilen: die Beträge werden zusammengezählt; das
    /// Stundenkriterium gilt, sobald ein Anteil es erfüllt.
    /// </summary>
    public static EntrepreneurIncome Entrepreneur(
        IReadOnlyList<ProfitShare> shares, TaxYearRates rates)
    {
        var profit = shares.Sum(s => s.Amount ?? 0);
        var any = shares.Any(s => s.Hours == true);
        // Null means no share answered the hours question either way, which differs from an
        // explicit false; one true anywhere makes the combined answer true.
        var noneSaid = !any && !shares.Any(s => s.Hours == false);
        return Entrepreneur(profit, noneSaid ? null : any, shares.Any(s => s.Starter), rates)
            with { Shares = shares };
    }

    /// <summary>Körperschaftsteuer: bis zur Stufe der niedrige Satz, darüber der hohe.</summary>
    public static VpbEstimate Vpb(decimal result, TaxYearRates rates)
    {
        // A loss is taxed as zero; the untouched result is still passed on for display.
        var taxable = System.Math.Max(0m, result);
        // The low rate covers the first bracket amount, the high rate the excess; each part is
        // rounded on its own before adding, so the total can differ from rounding the sum.
        var low = System.Math.Min(taxable, rates.VpbBracket!.Value);
        var high = taxable - low;
        return new VpbEstimate(result, taxable, low, rates.VpbLowRate!.Value, high, rates.VpbHighRate!.Value,
            TaxCalculator.Round(low * rates.VpbLowRate.Value) + TaxCalculator.Round(high * rates.VpbHighRate.Value));
    }

    /// <summary>
    /// Was die Gesellschafter haben: den Rest auf 100 % verteilen, wenn nicht
    /// alle einen Anteil eingetragen haben.
    /// </summary>
    public static IReadOnlyList<decimal> Percentages(IReadOnlyList<decimal?> recorded)
    {
        if (recorded.Count == 0) return System.Array.Empty<decimal>();
        var sum = recorded.Where(p => p.HasValue).Sum(p => p!.Value);
        var missing = recorded.Count(p => !p.HasValue);
        // Missing shares split whatever is left of 100 evenly, never below zero; e.g. recorded 40
        // and 20 with two blanks gives 20 each, while a recorded total of 120 gives the blanks 0.
        // The result need not sum to 100.
        var rest = missing == 0 ? 0m : System.Math.Max(0m, 100 - sum) / missing;
        return [.. recorded.Select(p => p ?? rest)];
    }

    /// <summary>Das neueste eingetragene Ergebnis.</summary>
    public static BusinessResult? Latest(IEnumerable<TaxOverviewEntry> yearEntries)
    {
        var latest = yearEntries.Where(e => e.Kind == TaxEntryKind.BusinessResult && e.Amount.HasValue)
            .OrderBy(e => e.CreatedAt).LastOrDefault();
        // Unrecognised source labels are shown as manual entries.
        return latest is null ? null
            : new BusinessResult(latest.Id, latest.Amount!.Value, ResultSources.IsKnown(latest.Label) ? latest.Label! : "manual", latest.Note, latest.CreatedAt, latest.CreatedByName);
    }

    /// <summary>Schlüssel der Gesellschafter-Angaben je Person.</summary>
    public static string PersonKey(System.Guid? personId) => personId?.ToString() ?? "";

    /// <summary>
    /// So hat die Person bislang geantwortet: Stundenkriterium und Gründer.
    /// Der jeweils neueste Eintrag zählt.
    /// </summary>
    public static (bool? Hours, bool Starter) Flags(IEnumerable<TaxOverviewEntry> yearEntries, System.Guid? personId)
    {
        var key = PersonKey(personId);
        // Entries are matched to the person by the label key, so a null person matches entries
        // with an empty label.
        var mine = yearEntries.Where(e => e.Kind == TaxEntryKind.Entrepreneur && (e.Label ?? "") == key)
            .OrderBy(e => e.CreatedAt).ToList();
        var hours = mine.LastOrDefault(e => e.FactKey == "hours")?.Amount;
        var starter = mine.LastOrDefault(e => e.FactKey == "starter")?.Amount;
        // Answers are stored as amounts: 1 means yes; a missing hours answer stays null, a missing
        // starter answer counts as no.
        return (hours.HasValue ? hours == 1 : null, starter == 1);
    }

    /// <summary>
    /// Die Anteile für das Gesellschafter-Formular: eine Zeile je Person.
    /// Was fehlt, wird verteilt; der Betrag liegt erst mit dem Ergebnis vor.
    /// </summary>
    public static async Task<List<ProfitShare>> SharesAsync(
        AppDbContext db, System.Guid companyId, int year, CancellationToken ct = default)
    {
        var start = new System.DateOnly(year, 1, 1);
        var end = new System.DateOnly(year, 12, 31);
        var entries = await db.TaxOverviewEntries.AsNoTracking()
            .Where(e => e.CustomerId == companyId && e.Year == year).ToListAsync(ct);
        var company = await db.Customers.AsNoTracking().Where(c => c.Id == companyId)
            .Select(c => new { Name = c.DisplayName }).SingleAsync(ct);
        var members = (await db.PersonCompanyRoles
            .AsNoTracking().AsSplitQuery().Include(r => r.Person)
            .Where(r => r.CustomerId == companyId).ToListAsync(ct))
            .Where(r => r.EndDate is not { } e || e >= start)
            .Where(r => r.StartDate is not { } s || s <= end)
            .GroupBy(r => r.PersonId)
            .Select(g => g.OrderByDescending(r => r.SharePercent.HasValue).First())
            .OrderBy(r => r.Role).ThenBy(r => r.Person!.LastName).ThenBy(r => r.Person!.FirstName)
            .ToList();
        var result = BusinessResults.Latest(entries);
        var percents = Percentages(members.Select(r => r.SharePercent).ToList());
        // Percentages were computed from the same ordered member list, so the index lines each
        // percentage up with its person.
        return members.Select((r, i) =>
        {
            var (hours, starter) = Flags(entries, r.PersonId);
            return new ProfitShare(companyId, company.Name, r.PersonId, Name(r.Person!),
                percents[i], result is null ? null : TaxCalculator.Round(result.Amount * percents[i] / 100), hours, starter);
        }).ToList();
    }

    /// <summary>
    /// Die Anteile der Person an allen Gesellschaften, an denen sie beteiligt ist.
    /// So weiß sie, was sie wo eintragen muss.
    /// </summary>
    public static async Task<List<ProfitShare>> SharesOfPersonAsync(
        AppDbContext db, System.Guid personId, int year, CancellationToken ct = default)
    {
        var companies = (await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.PersonId == personId && r.Customer.Status != CustomerStatus.Archived
                && EntrepreneurRoles.Contains(r.Role))
            .OrderByDescending(r => r.StartDate ?? System.DateOnly.MinValue)
            .Select(r => r.CustomerId).Distinct().ToListAsync(ct)).ToList();
        var all = new List<ProfitShare>();
        // Each company is loaded through the full member query and then narrowed to this person,
        // so their share reflects how the rest is distributed among all members.
        foreach (var companyId in companies)
            all.AddRange((await SharesAsync(db, companyId, year, ct)).Where(s => s.PersonId == personId));
        return all;
    }

    private static string Name(Person p) =>
        string.IsNullOrWhiteSpace(p.DisplayName) ? $"{p.FirstName} {p.LastName}".Trim() : p.DisplayName!;

    /// <summary>Rollen, deren Inhaber einen Gewinnanteil haben.</summary>
    private static readonly CompanyRole[] EntrepreneurRoles =
    {
        CompanyRole.Owner,
        CompanyRole.Partner,
        CompanyRole.LimitedPartner,
    };
}

/*
 * Gathers each active customer's tax-relevant facts, optionally only for one account manager,
 * using three queries: customers, their typed document recognitions, and their manual tax-overview
 * entries. The later two queries are keyed by the customer ids, and their rows are joined to each
 * customer in memory. Box3 picks the latest year seen in either source and totals that year's
 * opening balances and manual box-3 amounts. Balance and ParseEuro pull an amount out of stored
 * recognition JSON.
 */
using System.Globalization;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// Builds <see cref="ClientFacts"/> from the customer portal's own data; box 3 from the
/// most recent year's bank balances and manual entries.
/// </summary>
public class ClientFactsLoader(AppDbContext db)
{
    private const string WageType = "annual-statement";

    /// <summary>
    /// The facts of every active client, or of one advisor's clients: legal form and VAT number
    /// from the profile, the employer/landlord/zzp marks, a home or wage when such a document was
    /// recognised, and the box-3 estimate.
    /// </summary>
    public async Task<List<ClientFacts>> LoadAsync(Guid? advisorId = null, CancellationToken ct = default)
    {
        // A null advisorId disables the account-manager filter, so every active customer is
        // loaded.
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.Status == CustomerStatus.Active && (advisorId == null || c.AccountManagerId == advisorId))
            .Select(c => new
            {
                c.Id, c.DisplayName, c.AccountManagerId, c.IsEmployer, c.IsLandlord, c.IsZzp,
                LegalForm = c.Profile != null ? c.Profile.LegalForm : LegalForm.PrivateIndividual,
                Vat = c.Profile != null ? c.Profile.VatNumber : null,
            })
            .ToListAsync(ct);
        var ids = customers.Select(c => c.Id).ToList();
        var recognitions = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => ids.Contains(r.CustomerId) && r.DocumentType != null)
            .Select(r => new { r.CustomerId, r.DocumentType, r.DetectedYear, r.FactsJson })
            .ToListAsync(ct);
        var manual = await db.TaxOverviewEntries.AsNoTracking()
            .Where(e => ids.Contains(e.CustomerId))
            .Select(e => new { e.CustomerId, e.Section, e.Year, e.Amount })
            .ToListAsync(ct);

        return customers.Select(c =>
        {
            // Rows are matched to each customer in memory by CustomerId, after all rows for all
            // ids were fetched at once.
            var own = recognitions.Where(r => r.CustomerId == c.Id).ToList();
            return new ClientFacts(c.Id, c.DisplayName, c.AccountManagerId, c.LegalForm,
                c.IsEmployer, c.IsLandlord, c.IsZzp, !string.IsNullOrWhiteSpace(c.Vat),
                own.Any(r => HomeTypes.Contains(r.DocumentType)),
                own.Any(r => r.DocumentType == WageType),
                Box3(own.Where(r => BankTypes.Contains(r.DocumentType)).Select(r => (r.DetectedYear, r.FactsJson ?? "")),
                    manual.Where(e => e.CustomerId == c.Id).Select(e => (e.Section, e.Year, e.Amount))));
        }).ToList();
    }

    /// <summary>
    /// Box-3 estimate for the most recent year found: the opening balances of that year's
    /// bank statements plus its manual box-3 entries, debts subtracted. Null when nothing
    /// is known.
    /// </summary>
    public static decimal? Box3(
        IEnumerable<(int? Year, string FactsJson)> bankStatements,
        IEnumerable<(string Section, int Year, decimal? Amount)> manual)
    {
        // Statements without a detected year cannot be placed in a year and are dropped.
        var statements = bankStatements.Where(s => s.Year is not null && s.FactsJson != null).ToList();
        // The prefix test is ordinal and case-sensitive, so "box3-savings" and "box3-debts" count
        // but "Box3" does not.
        var entries = manual
            .Where(e => e.Section is { } section && section.StartsWith("box3", StringComparison.Ordinal) && e.Amount is not null)
            .ToList();
        var years = statements.Select(s => s.Year!.Value).Concat(entries.Select(e => e.Year)).ToList();
        if (years.Count == 0) return null;

        // Example: a 2023 statement plus 2024 entries box3-savings 5000 and box3-debts 2000 give
        // year 2024 and a total of 5000 − 2000 = 3000. The 2023 balance is ignored.
        var year = years.Max();
        var total = 0m;
        var found = false;
        // If no balance in this year parses and there are no entries for it, found stays false and
        // the result is null rather than 0.
        foreach (var s in statements.Where(s => s.Year == year))
        {
            if (Balance(s.FactsJson) is { } balance)
            {
                total += balance;
                found = true;
            }
        }
        foreach (var e in entries.Where(e => e.Year == year))
        {
            // Abs makes a debt reduce the total whether it was stored as 2000 or −2000.
            total += e.Section == "box3-debts" ? -Math.Abs(e.Amount!.Value) : e.Amount!.Value;
            found = true;
        }

        return found ? total : null;
    }

    private static decimal? Balance(string factsJson)
    {
        try
        {
            // A blank JSON string, passed in when FactsJson was null, fails to deserialize. It
            // lands in the catch and yields null.
            var facts = JsonSerializer.Deserialize<List<DocumentFact>>(factsJson) ?? [];
            // A 1 January balance is preferred. The statement's start balance is used only when
            // that fact is absent.
            var value = facts.FirstOrDefault(f => f.Key == "balance-jan1")?.Value
                ?? facts.FirstOrDefault(f => f.Key == "balance-start")?.Value;
            return ParseEuro(value);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static decimal? ParseEuro(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Dutch formatting: "€ 1.234,56" becomes "1.234,56", which parses to 1234.56. "€ 500,-"
        // becomes "500". Text that still fails to parse returns null.
        if (!decimal.TryParse(value.Replace("€", "").Replace("EUR", "").Replace(",-", "").Trim(),
                NumberStyles.Number, CultureInfo.GetCultureInfo("nl-NL"), out var amount))
            return null;
        return amount;
    }

    /// <summary>
    /// Any recognised document of one of these types sets the home mark in LoadAsync.
    /// </summary>
    private static readonly string[] HomeTypes = ["woz", "mortgage-statement"];
    private static readonly string[] BankTypes = ["bank-statement", "financial-annual-overview"];
}

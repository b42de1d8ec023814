using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Personen die waarschijnlijk geen mens zijn maar een bedrijf: bij een import kan een naam met de
/// rechtsvorm er nog achter (`Voorbeeld Holding B.V.`) als natuurlijk persoon zijn aangemaakt.
/// </summary>
/// <remarks>
/// Een persoon valt op als zijn naam volgens <see cref="KvkExtractParser.LooksLikeOrganisation"/>
/// op een organisatie lijkt, of als de sleutel van zijn naam gelijk is aan die van een klant of van
/// de statutaire naam van een bedrijfsprofiel.
/// </remarks>
public static class CompanyNamedPersons
{
    /// <summary>
    /// De personen zonder geboortedatum waarvan de naam op een bedrijf lijkt of met een bekende
    /// bedrijfsnaam overeenkomt, gesorteerd op naam. Er wordt niets gewijzigd.
    /// </summary>
    public static async Task<List<Suspect>> FindAsync(AppDbContext db, CancellationToken ct = default)
    {
        var persons = await db.Persons.AsNoTracking().Where(p => p.DateOfBirth == null)
            .Select(p => new { p.Id, p.DisplayName }).ToListAsync(ct);

        // With no candidates the customer and company queries are skipped entirely.
        if (persons.Count == 0) return [];

        var suppliers = await db.Customers.AsNoTracking().Select(c => c.DisplayName).ToListAsync(ct);
        // Profiles without a legal name are left out before the key is built.
        var companies = await db.CompanyProfiles.AsNoTracking().Where(p => p.LegalName != null)
            .Select(p => p.LegalName!).ToListAsync(ct);

        // Keys of two characters or fewer are dropped so very short names cannot match many
        // persons by accident.
        var companyNames = suppliers.Concat(companies).Select(KvkExtractParser.CompanyKey)
            .Where(k => k.Length > 2).ToHashSet(StringComparer.Ordinal);

        // A person is listed once even if both tests match, because the filter runs over persons
        // and not over names.
        return persons.Where(p => KvkExtractParser.LooksLikeOrganisation(p.DisplayName)
                || companyNames.Contains(KvkExtractParser.CompanyKey(p.DisplayName)))
            .Select(p => new Suspect(p.Id, p.DisplayName)).OrderBy(p => p.Name).ToList();
    }

    public sealed record Suspect(Guid Id, string Name);
}

using System.Collections.Concurrent;
using CustomerPortal.Data;
using CustomerPortal.Services.Tax;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Woz;

/// The addresses a tax return might relate to. These are the homes of the people on file, the company's
/// active locations, its registered address, and the addresses read from earlier assessments. Each
/// address appears once.
public class WozAddresses(CustomerPortal.Data.AppDbContext db, TaxOverviewService tax)
{
    /// <summary>
    /// A Dutch postcode has four digits not starting with 0 and two letters, with an optional space
    /// between. Word boundaries keep it from matching inside longer runs.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PostcodeRx = new(
        @"\b([1-9][0-9]{3})\s?([A-Za-z]{2})\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The first group takes up to five digits. The optional addition is one token of up to six
    /// characters, after an optional dash or slash, plus one extra token of up to four, so "218-2"
    /// gives "218" and "2".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumberRx = new(
        @"^(\d{1,5})\s*(?:[-/]\s*)?([A-Za-z0-9]{1,6}(?:[\s-]+[A-Za-z0-9]{1,4})?)?$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The street must contain at least one character that is neither a digit nor whitespace. The
    /// lazy match leaves the trailing number group, for example "12a" or "218 bis", to the second
    /// group.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex StreetRx = new(
        @"^(.*?[^\d\s].*?)\s+(\d{1,5}(?:\s*[-/]?\s*[A-Za-z0-9]{1,6}(?:[\s-]+[A-Za-z0-9]{1,4})?)?)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static string? NormalizePostcode(string? text)
    {
        var matched = PostcodeRx.Match(text ?? "");
        if (!matched.Success) return null;
        return $"{matched.Groups[1].Value} {matched.Groups[2].Value.ToUpperInvariant()}";
    }

    /// Number plus addition out of whatever was read — `218`, `218bis`, `218 bis`, `218-2`, `104 B`.
    public static (string? Number, string? Addition) ParseHouseNumber(string? text, string? addition = null)
    {
        // The number and the separate addition are joined before matching, so ("104", "B") and
        // "104 B" parse the same.
        string joined = ((text ?? "").Trim() + " " + (addition ?? "").Trim()).Trim();
        var matched = NumberRx.Match(joined);
        if (!matched.Success) return (null, null);

        // Runs of whitespace inside the addition collapse to one space, so "218  bis" yields the
        // addition "bis".
        string? add = matched.Groups[2].Success
            ? System.Text.RegularExpressions.Regex.Replace(matched.Groups[2].Value.Trim(), @"\s+", " ") : null;
        return (matched.Groups[1].Value, string.IsNullOrEmpty(add) ? null : add);
    }

    /// A single address line on its own. The postcode is taken out of it first. The street and house
    /// number come from the first part before or after it that reads as one. The city comes from what
    /// is left.
    public static WozAddressOption? ParseLine(string? line, WozAddressKind kind = WozAddressKind.Decision,
        string? name = null)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var postcode = PostcodeRx.Match(line);
        if (!postcode.Success) return null;

        string postcodeText = $"{postcode.Groups[1].Value} {postcode.Groups[2].Value.ToUpperInvariant()}";
        string before = line[..postcode.Index].Trim().TrimEnd(',', ';').Trim();
        string after = line[(postcode.Index + postcode.Length)..].Trim().TrimStart(',').Trim();

        // The text before the postcode is tried first, then each comma or newline part after it.
        // Empty parts are dropped, so "Dorpsstraat 12, 2671 CG Naaldwijk" gives the street from
        // the first part and the city from the second.
        var lines = new[] { before }.Concat(after.Split([',', '\n']).Select(p => p.Trim())).Where(p => p.Length > 0).ToList();
        string? street = null, city = null, houseNumber = null;
        foreach (string candidate in lines)
        {
            var m = StreetRx.Match(System.Text.RegularExpressions.Regex.Replace(candidate, @"\s+", " "));
            if (!m.Success) continue;
            street = m.Groups[1].Value.Trim().TrimEnd(',');
            houseNumber = m.Groups[2].Value;
            // When the street came from the part before the postcode, the city is the next part
            // after it. Otherwise the text before the postcode is taken as the city, and failing
            // that any other part.
            city = candidate == before ? lines.Skip(1).FirstOrDefault() : before.Length > 0 ? before : lines.FirstOrDefault(p => p != candidate);
            break;
        }
        var (number, addition) = ParseHouseNumber(houseNumber);
        return number is null ? null : new WozAddressOption(kind, name, postcodeText, number, addition, street, string.IsNullOrWhiteSpace(city) ? null : city);
    }

    /// Upper-cased, without spaces or dashes — `2671 CG` + `7` matches however the other side wrote it.
    public static string Key(string postcode, string number, string? addition)
        => (postcode + number + addition).Replace(" ", "").Replace("-", "").ToUpperInvariant();

    private static WozAddressOption? From(WozAddressKind kind, string? name, string? street, string? number,
        string? addition, string? postcode, string? city, string? country)
    {
        // A WOZ value only exists for an address in the Netherlands.
        if (country is { Length: > 0 } && !country.Equals("NL", StringComparison.OrdinalIgnoreCase)) return null;

        // An address is kept only when both a postcode and a house number can be read. Street and
        // city are optional.
        string? pc = NormalizePostcode(postcode);
        var (houseNumber, add) = ParseHouseNumber(number, addition);
        return pc is not null && houseNumber is not null
            ? new WozAddressOption(kind, name, pc, houseNumber, add,
                string.IsNullOrWhiteSpace(street) ? null : street.Trim(),
                string.IsNullOrWhiteSpace(city) ? null : city.Trim())
            : null;
    }

    public async Task<List<WozAddressOption>> ForCustomerAsync(Guid customerId, CancellationToken ct = default)
    {
        var profile = await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == customerId)
            .Select(p => new { p.LegalForm, p.Street, p.HouseNumber, p.Postcode, p.City, p.Country }).SingleOrDefaultAsync(ct);

        var persons = await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId && p.DateOfDeath == null)
            .Select(p => new { p.Id, p.DisplayName, p.Street, p.HouseNumber, p.Postcode, p.City, p.Country })
            .ToListAsync(ct);

        var partners = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.Person!.DateOfDeath == null)
            .Select(r => new
            {
                r.Person!.Id, r.Person.DisplayName, r.Person.Street, r.Person.HouseNumber, r.Person.Postcode, r.Person.City, r.Person.Country
            })
            .ToListAsync(ct);

        var locations = await db.CompanyLocations.AsNoTracking().Where(l => l.CustomerId == customerId && l.IsActive)
            .OrderByDescending(l => l.IsMain).ThenBy(l => l.Name).ToListAsync(ct);

        // The newest assessments come first, so after de-duplication the name on a repeated
        // address is the most recent year.
        var decisions = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.Status == RecognitionStatus.Done && r.DocumentType == "woz")
            .OrderByDescending(r => r.FinishedAt)
            .Select(r => new { r.FactsJson, r.DetectedYear })
            .ToListAsync(ct);

        var personal = persons.Concat(partners).DistinctBy(p => p.Id)
            .Select(p => From(WozAddressKind.Home, p.DisplayName, p.Street, p.HouseNumber, null, p.Postcode, p.City, p.Country));

        // An unnamed main location stays unnamed. Other unnamed locations fall back to their city
        // as the name.
        var third = locations.Select(l => From(WozAddressKind.Location,
            l.Name ?? (l.IsMain ? null : l.City), l.Street, l.HouseNumber, l.HouseNumberAddition, l.Postcode, l.City, l.Country));

        var company = profile is null ? Array.Empty<WozAddressOption?>()
            : [From(WozAddressKind.Company, null, profile.Street, profile.HouseNumber, null, profile.Postcode, profile.City, profile.Country)];

        var decided = decisions.Select(d =>
        {
            var facts = TaxOverviewService.ReadFacts(d.FactsJson);
            // The year read from the letter wins over the detected year. It becomes the option's
            // name.
            string? year = facts.GetValueOrDefault("woz-year") ?? (d.DetectedYear?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return ParseLine(facts.GetValueOrDefault("address"), WozAddressKind.Decision, year);
        });

        // For a private individual, or when people are on file, their homes and the assessed addresses
        // come first. Otherwise the company's locations and its address come first.
        IEnumerable<WozAddressOption?> first = profile?.LegalForm == LegalForm.PrivateIndividual || persons.Count > 0
            ? personal.Concat(decided).Concat(third).Concat(company) : third.Concat(company).Concat(decided).Concat(personal);

        // Earlier entries win on a duplicate Key, so the order chosen above decides which kind and
        // name survive. Options that did not parse (null) are dropped before that.
        return first.OfType<WozAddressOption>().DistinctBy(o => o.Key).ToList();
    }

    /// The tax year of this customer's overview, with the WOZ values read off their assessments for it.
    /// Each value comes with its label, its note and the file it was read from.
    public async Task<(int Year, List<WozKnownValue> Values)> KnownValuesAsync(Guid customerId, int? year, CancellationToken ct = default)
    {
        var overview = await tax.BuildAsync(customerId, year, ct);
        // Only rows that carry a woz-value figure are listed.
        var values = overview.In("home-woz")
            .Where(r => r.Figure("woz-value") is not null)
            .Select(r => new WozKnownValue(r.Label, r.Amount("woz-value"), r.Note, r.Source?.FileName))
            .ToList();
        return (overview.Year, values);
    }
}

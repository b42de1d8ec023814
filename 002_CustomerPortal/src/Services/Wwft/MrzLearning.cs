using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// MRZ-correcties leren. Er zijn twee soorten, en beide blijven lokaal:
///
///   * veld   ("kind" · "issuing-country" · "nationality"): de hele mislezen
///     waarde naast de gecorrigeerde. Dit gebeurt alleen als de gelezen waarde
///     geen geldige code was.
///   * teken  (namen, geboortedatum, vervaldatum, nummer): alleen de posities
///     die één-op-één anders zijn, bij gelijke lengte.
///
/// Een correctie van sex wordt wel vastgelegd, maar niet geleerd.
/// </summary>
public class MrzLearning
{
    private readonly AppDbContext _db;
    private readonly TimeProvider _clock;

    public MrzLearning(AppDbContext db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// Hoe vaak een herkomst minimaal bevestigd moet zijn voordat het systeem
    /// zichzelf corrigeert — één keer tikken is nog geen bewijs.
    /// </summary>
    public const int MinCount = 2;

    /// <summary>Geleerde teken-paren (gelezen, juist) die vaak genoeg bevestigd zijn.</summary>
    public async Task<IReadOnlyCollection<(char read, char correct)>> CharPairsAsync(CancellationToken ct = default)
        => (await _db.MrzLearnedCorrections.AsNoTracking()
                .Where(c => c.Kind == "char" && c.Count >= MinCount)
                .Select(c => new { c.ReadValue, c.CorrectValue })
                .ToListAsync(ct))
            .Where(r => r.ReadValue.Length == 1 && r.CorrectValue.Length == 1)
            .Select(r => (r.ReadValue[0], r.CorrectValue[0]))
            .ToList();

    /// <summary>
    /// Past de geleerde veldregels toe. Als twee regels even vaak bevestigd
    /// zijn, blijft de gelezen waarde staan. Geeft de gewijzigde velden terug.
    /// </summary>
    public async Task<List<string>> ApplyFieldRulesAsync(WwftIdDocument doc, CancellationToken ct = default)
    {
        var rules = await _db.MrzLearnedCorrections.AsNoTracking()
            .Where(c => c.Kind == "field" && c.Count >= MinCount)
            .ToListAsync(ct);

        var changed = new List<string>();
        // Best returns null when no rule applies, and the scanned value is then kept.
        doc.Nationality = Best("nationality", doc.Nationality) ?? doc.Nationality;
        doc.IssuingCountry = Best("issuing-country", doc.IssuingCountry) ?? doc.IssuingCountry;
        doc.DocumentKind = Best("kind", doc.DocumentKind) ?? doc.DocumentKind;
        return changed;

        string? Best(string field, string read)
        {
            if (string.IsNullOrEmpty(read))
            {
                return null;
            }
            var hits = rules.Where(r => r.Field == field && r.ReadValue == read)
                .OrderByDescending(r => r.Count).ToList();
            // If two rules for the same misread value are equally confirmed, neither wins and the
            // read value stays. For example, "NLX"→"NLD" ×3 and "NLX"→"NLE" ×3 change nothing.
            if (hits.Count == 0 || (hits.Count > 1 && hits[0].Count == hits[1].Count))
            {
                return null;
            }
            changed.Add(field);
            return hits[0].CorrectValue;
        }
    }

    /// <summary>Leert hoe de gebruiker wilde dat de twee waren.</summary>
    public List<string> Learn(MrzFields read, MrzFields corrected)
    {
        var fields = new List<string>();

        void Value(string name, string? before, string? after, bool canLearn = true)
        {
            // Differences only in case or surrounding spaces do not count as a correction and are
            // not listed.
            if (Same(before, after))
            {
                return;
            }
            fields.Add(name);
            // Only non-empty values of at most 10 characters are stored as whole-value rules.
            if (canLearn && !string.IsNullOrEmpty(before) && !string.IsNullOrEmpty(after)
                && before.Length <= 10 && after.Length <= 10)
            {
                Count("field", name, before, after);
            }
        }
        void Positions(string name, string? before, string? after, string learnAs)
        {
            if (Same(before, after))
            {
                return;
            }
            fields.Add(name);
            Characters(learnAs, before, after);
        }

        // A document kind is learned only when the scan gave "other".
        Value("kind", read.Kind, corrected.Kind, canLearn: read.Kind == "other");
        // A misread that is already a valid code is not learned, because a rule on it would
        // rewrite correct scans of that country too.
        Value("issuing-country", read.IssuingCountry, corrected.IssuingCountry,
            canLearn: !MrzCountries.IsCode(read.IssuingCountry));
        Value("nationality", read.Nationality, corrected.Nationality,
            canLearn: !MrzCountries.IsCode(read.Nationality));
        // Sex still shows up in the corrected fields, but it never produces a rule.
        Value("sex", read.Sex, corrected.Sex, canLearn: false);
        Positions("surname", read.Surname, corrected.Surname, "name");
        Positions("given-names", read.GivenNames, corrected.GivenNames, "name");
        // Dates are compared as six MRZ-style digits. For example, 7 March 1985 becomes "850307",
        // so a single wrong digit maps to one character pair.
        Positions("birth", Yymmdd(read.BirthDate), Yymmdd(corrected.BirthDate), "birth");
        Positions("expiry", Yymmdd(read.ExpiryDate), Yymmdd(corrected.ExpiryDate), "expiry");
        Positions("number", read.NumberMasked, corrected.NumberMasked, "number");
        return fields;
    }

    private void Characters(string field, string? before, string? after)
    {
        // Both sides are upper-cased, so 'o'→'0' and 'O'→'0' count as the same pair.
        var b = (before ?? "").ToUpperInvariant();
        var a = (after ?? "").ToUpperInvariant();
        // Only same-length values are compared position by position. "0LIVER" against "OLIVER"
        // counts the pair ('0','O'). An inserted or dropped character shifts every position, so
        // that case is skipped.
        if (b.Length == 0 || b.Length != a.Length)
        {
            return;
        }
        for (var i = 0; i < b.Length; i++)
        {
            // Masked positions ('*') and punctuation never become character rules. Only letter or
            // digit pairs count.
            if (b[i] != a[i] && b[i] != '*' && a[i] != '*'
                && char.IsLetterOrDigit(b[i]) && char.IsLetterOrDigit(a[i]))
            {
                Count("char", field, b[i].ToString(), a[i].ToString());
            }
        }
    }

    private void Count(string kind, string field, string read, string correct)
    {
        // Look in the tracked rows first. Surname and given names both learn as "name", so one
        // call can count the same pair twice before saving, and both hits must land on the same
        // unsaved row instead of creating a duplicate.
        var row = _db.MrzLearnedCorrections.Local.FirstOrDefault(c =>
                c.Kind == kind && c.Field == field && c.ReadValue == read && c.CorrectValue == correct)
            ?? _db.MrzLearnedCorrections.FirstOrDefault(c =>
                c.Kind == kind && c.Field == field && c.ReadValue == read && c.CorrectValue == correct);
        if (row is null)
        {
            row = new MrzLearnedCorrection
            {
                Id = Guid.NewGuid(),
                Kind = kind,
                Field = field,
                ReadValue = read,
                CorrectValue = correct,
            };
            // The new row is only tracked here. Nothing in this class calls SaveChanges, so the
            // caller has to save.
            _db.MrzLearnedCorrections.Add(row);
        }
        // A new row ends at 1 here if Count starts at 0. That is below MinCount, so one correction
        // is never applied by itself.
        row.Count++;
        row.LastSeenAt = _clock.GetUtcNow();
    }

    private static bool Same(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Overzicht voor de beheerder: wat er is gecontroleerd, gecorrigeerd en geleerd.
    /// </summary>
    public sealed record Stats(int Checked, int Corrected, int WithLearned,
        List<(string Field, int Count)> CorrectedFields,
        List<MrzLearnedCorrection> Rules);

    public async Task<Stats> StatsAsync(CancellationToken ct = default)
    {
        var docs = await _db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.Status == WwftIdDocumentStatus.Confirmed)
            .Select(d => new { d.CorrectedFields, d.LearnedFields })
            .ToListAsync(ct);
        var byField = docs.SelectMany(d => Split(d.CorrectedFields))
            .GroupBy(f => f).Select(g => (Field: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count).ToList();
        // Only the 30 most confirmed rules are shown, with ties ordered by field name.
        var rules = await _db.MrzLearnedCorrections.AsNoTracking()
            .OrderByDescending(c => c.Count).ThenBy(c => c.Field).Take(30).ToListAsync(ct);
        // Checked is every confirmed document. Corrected and WithLearned count documents whose
        // comma list has at least one entry.
        return new Stats(docs.Count,
            docs.Count(d => Split(d.CorrectedFields).Length > 0),
            docs.Count(d => Split(d.LearnedFields).Length > 0),
            byField, rules);
    }

    private static string? Yymmdd(DateOnly? d)
        => d?.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture);

    public static readonly string[] CheckedFields = { "number", "birth", "expiry" };
    public static readonly string[] ValueFields = { "nationality", "issuing-country", "kind" };

    /// <summary>
    /// Comma-separated field names. Null, empty or ",," give an empty array.
    /// </summary>
    internal static string[] Split(string? s) => (s ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>
/// Alpha-3-landcodes uit de .NET-globalisatiedata, elk met de bijbehorende
/// ISO-alpha-2-code.
/// </summary>
public static class MrzCountries
{
    private static readonly Dictionary<string, string> ToAlpha2 = Build();

    private static Dictionary<string, string> Build()
    {
        // In de MRZ staat Duitsland als "D" en niet als "DEU".
        var d = new Dictionary<string, string>(StringComparer.Ordinal) { ["D"] = "DE" };
        foreach (var culture in System.Globalization.CultureInfo.GetCultures(
                     System.Globalization.CultureTypes.SpecificCultures))
        {
            try
            {
                var region = new System.Globalization.RegionInfo(culture.Name);
                if (region.ThreeLetterISORegionName.Length == 3
                    && region.TwoLetterISORegionName.Length == 2)
                {
                    // Many cultures share a region, so TryAdd keeps the first mapping and skips
                    // the rest without throwing.
                    d.TryAdd(region.ThreeLetterISORegionName.ToUpperInvariant(),
                        region.TwoLetterISORegionName.ToUpperInvariant());
                }
            }
            catch (ArgumentException)
            {
                // Culturen zonder geldige regio.
            }
        }
        // Ook mogelijk wanneer de codelijst niet in elke cultuur aanwezig is.
        foreach (var (a3, a2) in new[]
        {
            ("NLD", "NL"), ("BEL", "BE"), ("DEU", "DE"), ("FRA", "FR"), ("GBR", "GB"),
            ("ESP", "ES"), ("ITA", "IT"), ("POL", "PL"), ("TUR", "TR"), ("MAR", "MA"),
            ("USA", "US"), ("LUX", "LU"), ("PRT", "PT"), ("AUT", "AT"), ("CHE", "CH"),
        })
        {
            // TryAdd keeps any mapping already found in the culture data. This list only fills in
            // what is missing.
            d.TryAdd(a3, a2);
        }
        return d;
    }

    /// <summary>Of de code een bekende MRZ-landcode of bijzondere code is.</summary>
    public static bool IsCode(string? code) =>
        code is not null
        && (ToAlpha2.ContainsKey(code.Trim().ToUpperInvariant())
            || Special.Contains(code.Trim().ToUpperInvariant()));

    /// <summary>ISO-alpha-2 wanneer geldig; eigen lettervormen komen niet aan deze kant terecht.</summary>
    public static string? Alpha2(string? code) =>
        code is null ? null : ToAlpha2.GetValueOrDefault(code.Trim().ToUpperInvariant());

    // Bijzondere MRZ-codes zonder eigen land.
    private static readonly HashSet<string> Special = new(StringComparer.Ordinal)
    { "EUE", "UNO", "UNA", "UNK", "XXA", "XXB", "XXC", "XXX", "XOM", "XPO", "XCC", "XES", "XBT" };
}

/*
 * Works out from a recognised tax document's stored facts which tax years it feeds and what
 * amounts and account details it carries, and adds minor children's own bank balances to each
 * child. ReadFacts turns the stored JSON fact list into a dictionary, and Amount parses
 * Dutch-style money text into decimals. YearsOf chooses a document's years from, in order of
 * preference, several WOZ value years, a woz-year fact, per-year balance pairs, or Jan 1 and Dec
 * 31 balance keys. ChildOf links a co-holder name to a child, first by exact name and then by name
 * scoring, and WithAccounts uses it to add the Jan 1 amounts of box3-bank rows to that child.
 */
using System.Globalization;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

// The assessor's overview. Money is plain decimals here.
public partial class TaxOverviewService
{
    // children's balance lives on their own line, pulled off the holder line
    public static List<MinorChildAssets> WithAccounts(
        List<MinorChildAssets> children, IEnumerable<TaxRow> rows, IReadOnlyDictionary<string, TaxHolding> holdings) =>
    [
        .. children.Select(c => c with
        {
            Bank = c.Bank + rows
                .Where(r => r.Section == "box3-bank" && r.Account is { } a && holdings.TryGetValue(a, out var h)
                    && h.Holding == AccountHolding.MinorChild && ChildOf(children, h.CoHolder) == c)
                .Sum(r => r.Amount("jan1")),
        })
    ];

    // The co-holder line names the person the account belongs to. Usually exact, but failing that
    // it is matched by the same scoring the children came from.
    public static MinorChildAssets? ChildOf(IReadOnlyList<MinorChildAssets> children, string? coHolder)
    {
        // A blank co-holder gives null, and null never equals a child, so WithAccounts adds that
        // row to no child.
        if (string.IsNullOrWhiteSpace(coHolder)) return null;
        // A case-insensitive exact match on the trimmed name wins, and ChildNames scoring is tried
        // only when no name matches.
        return children.FirstOrDefault(c => string.Equals(c.Name, coHolder.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? ChildNames.Best(children, c => ChildNames.Score(coHolder, c.Parts));
    }

    /// <summary>
    /// Keys such as woz-value-2022 and woz-value-2023 give [2022, 2023]. Other keys and suffixes
    /// that are not numbers map to 0 and are dropped, and documents that are not woz give an empty
    /// list.
    /// </summary>
    private static List<int> WozYears(TaxOverviewService.Doc d)
        => d.R.DocumentType == "woz"
            ? d.Facts.Keys.Select(k => k.StartsWith("woz-value-", StringComparison.Ordinal)
                    && int.TryParse(k["woz-value-".Length..], out var yy) ? yy : 0)
                .Where(y => y > 0).Order().ToList()
            : new List<int>();

    // Which year's cart a document's money drops into.
    private static IEnumerable<int> YearsOf(TaxOverviewService.Doc d)
    {
        // Only a letter with two or more value years takes this branch. A single year falls
        // through to the woz-year fact.
        if (WozYears(d) is { Count: > 1 } wz)
        {
            foreach (var y in wz) yield return y;
        }
        // a valuation letter is one year's value: the year the woz-year fact names
        else if (d.R.DocumentType == "woz"
                 && int.TryParse(d.Facts.GetValueOrDefault("woz-year"), out var woz))
            yield return woz;
        else if (d.R.DetectedYear is { } year)
        {
            // a per-year balance pair names the years it belongs to
            if (IsAccounts(d.R.DocumentType))
            {
                // Keeps only the keys that BankBalanceFacts.Parse turns into a pair, and the
                // pair's int is used as the year.
                var pair = d.Facts.Keys.Select(BankBalanceFacts.Parse).OfType<(string, int)>().ToList();
                if (pair.Count > 0)
                {
                    foreach (var y in pair.Select(b => b.Item2).Distinct()) yield return y;
                    // Stops here so the Jan 1 and Dec 31 rule below cannot add further years.
                    yield break;
                }
            }

            // account documents: a Jan 1 balance goes on the year's own cart, a Dec 31 balance on the next year's
            if (d.R.DocumentType is "bank-statement" or "financial-annual-overview" or "investment-statement" or "loan-statement")
            {
                // Detected year 2023 with keys ending -jan1 and -dec31 yields 2023 and 2024. A
                // whole-year period of 2023 also counts as both start and end.
                if (d.Facts.Keys.Any(k => k.EndsWith("-jan1", StringComparison.Ordinal)) || WholeYearStart(d.R, year))
                    yield return year;
                if (d.Facts.Keys.Any(k => k.EndsWith("-dec31", StringComparison.Ordinal)) || WholeYearEnd(d.R, year))
                    yield return year + 1;
            }
            else
                yield return year;
        }
    }

    /// <summary>
    /// True for a period of "2023" or "2023-01" when the year is 2023, and only for account types.
    /// </summary>
    private static bool WholeYearStart(DocumentRecognition r, int year) =>
        IsAccounts(r.DocumentType) && (r.DetectedPeriod == Y(year) || r.DetectedPeriod == Y(year) + "-01");

    /// <summary>
    /// True for a period of "2023" or "2023-12" when the year is 2023.
    /// </summary>
    private static bool WholeYearEnd(DocumentRecognition r, int year) =>
        IsAccounts(r.DocumentType) && (r.DetectedPeriod == Y(year) || r.DetectedPeriod == Y(year) + "-12");

    /// <summary>
    /// Puts the kind first when one is given, then whichever of interest, dividend and dividend-tax
    /// the overview holds for this IBAN. A null overview yields only the kind.
    /// </summary>
    private static List<KeyValuePair<string, string>> AccountInfo(TaxOverviewService.Doc? overview, string iban, string? kind)
    {
        var info = new List<KeyValuePair<string, string>>();
        if (kind is not null) info.Add(new KeyValuePair<string, string>("account-kind", kind));
        foreach (var key in new[] { "interest", "dividend", "dividend-tax" })
        {
            var value = overview?.Facts.GetValueOrDefault(AccountFacts.Key(iban, key));
            if (value is not null) info.Add(new KeyValuePair<string, string>(key, value));
        }
        return info;
    }

    /// <summary>
    /// Returns null when no overview has a nonzero withholding, rather than returning 0.
    /// </summary>
    private static decimal? DividendTaxWithheld(IEnumerable<TaxOverviewService.Doc> overviews)
    {
        decimal? total = null;
        foreach (var o in overviews)
        {
            var perAccount = o.Facts
                .Where(f => AccountFacts.Parse(f.Key) is { Item2: "dividend-tax" })
                .Select(f => Amount(f.Value)).OfType<decimal>().ToList();
            // Per-account figures win over the document-level fact. Overview A with 10 and 5 per
            // account gives 15, overview B with only a document-level -3 gives 3, and the total is
            // 18.
            var withheld = perAccount.Count > 0 ? perAccount.Sum() : Amount(o.Facts.GetValueOrDefault("dividend-tax"));
            if (withheld is { } w && w != 0)
                total = (total ?? 0) + Math.Abs(w);
        }
        return total;
    }

    private static string Y(int year) => year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the key if it is present, otherwise the fallback if that is present, otherwise null.
    /// </summary>
    private static string? FirstKey(Dictionary<string, string> facts, string key, string? fallback) =>
        facts.ContainsKey(key) ? key
        : fallback is not null && facts.ContainsKey(fallback) ? fallback
        : null;

    public static Dictionary<string, string> ReadFacts(string? json)
    {
        // Keys are compared ordinally, and with duplicate keys the first value is kept through
        // TryAdd.
        var facts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return facts;
        try
        {
            foreach (var f in JsonSerializer.Deserialize<List<DocumentFact>>(json) ?? new List<DocumentFact>())
                facts.TryAdd(f.Key, f.Value);
        }
        catch (JsonException)
        {
            // unreadable facts read as none
        }
        return facts;
    }

    public static decimal? Amount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Strips the euro sign, "EUR", spaces and a trailing ",-" before DutchAmount normalises
        // the text.
        var cleaned = CustomerPortal.Services.Recognition.DocumentTypes.DutchAmount(
            text.Replace("€", "").Replace("EUR", "").Replace(" ", "").Replace(",-", "").Trim());
        // Dots are dropped as thousands separators and the comma becomes the decimal point, so
        // "1.234,56" parses to 1234.56. A leading minus is allowed, and text that fails to parse
        // gives null.
        return decimal.TryParse(cleaned.Replace(".", "").Replace(',', '.'),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : null;
    }

    private static readonly RelationKind[] ChildKinds =
        [RelationKind.ParentOf, RelationKind.StepParentOf, RelationKind.FosterParentOf, RelationKind.GuardianOf];

    internal static readonly string[] Types =
    [
        "annual-statement", "woz", "mortgage-statement", "bank-statement", "investment-statement", "loan-statement",
        "healthcare", "annuity-statement", "pension-overview", "provisional-assessment", "financial-annual-overview",
    ];

    internal static readonly string[] BirthDateTypes =
    [
        "income-tax-return", "income-tax-assessment", "provisional-assessment", "annual-statement", "payslip",
        "pension-overview", "healthcare", "insurance-policy",
    ];

    /// <summary>
    /// Copies the recognition's id, upload, file name, type, confidence and detected year into a
    /// TaxSource.
    /// </summary>
    private static TaxSource SourceOf(TaxOverviewService.Doc d) =>
        new(d.R.Id, d.R.UploadId, d.R.FileName, d.R.DocumentType, d.R.TypeConfidence, d.R.DetectedYear);

    private sealed record PersonIncome(decimal? Income, AllowanceLabour? Labour, IReadOnlyList<string> MissingResults);

    /// <summary>
    /// Pairs a recognition record with the facts read from it, and this is the unit the year and
    /// amount helpers take.
    /// </summary>
    private sealed record Doc(DocumentRecognition R, Dictionary<string, string> Facts);
}

using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Healthcare cost statements: a health insurer's statement of the
/// healthcare costs of the insured persons. Reads the insured persons and
/// the totals of the not-reimbursed, own-risk, own-contribution and
/// premium amounts, from an overview's total row or from labelled lines.
/// </summary>
public static partial class HealthcareCosts
{
    public const string NotReimbursed = "not-reimbursed";
    public const string OwnRisk = "own-risk";
    public const string OwnContribution = "own-contribution";
    public const string Premium = "premium";
    public const string Insured = "insured";

    private sealed record Column(string Key, double Left, double Right);

    public static List<(string Name, string Value)> Read(IReadOnlyList<LayoutLine> layout)
    {
        var found = new List<(string, string)>();
        var totals = new Dictionary<string, decimal>();

        foreach (var item in layout)
        {
            // First pass collects every insured name once, in order of appearance; names of one
            // character or over 80 are dropped.
            var whose = InsuredPattern().Match(item.Text);
            if (whose is { Success: true })
            {
                var person = whose.Groups["n"].Value.Trim();
                if (person.Length is > 1 and <= 80
                    && !found.Contains((Insured, person)))
                {
                    found.Add((Insured, person));
                }
            }
        }

        List<Column>? columns = null;
        foreach (var item in layout)
        {
            var words = item.Words;
            // A line with two or more mapped headers starts a new column layout and is itself
            // never read for amounts.
            var mapped = Columns(words);
            if (mapped is { Count: >= 2 })
            {
                columns = mapped;
                continue;
            }
            // Only a line starting with a total word, after a header line, adds amounts.
            if (columns is null || words.Count == 0
                || !Regex.IsMatch(words[0].Text, RunningTotal))
            {
                continue;
            }
            foreach (var (amount, left, right) in Money(words))
            {
                // An amount joins a column it overlaps within 4 units; among several, the one
                // whose right edge is nearest wins, so right-aligned figures land correctly.
                var column = columns
                    .Where(c => right >= c.Left - 4 && left <= c.Right + 4)
                    .OrderBy(c => Math.Abs(c.Right - right))
                    .FirstOrDefault();
                if (column is not null)
                {
                    // Amounts add up, so several overviews, each with its own total row, sum per
                    // column.
                    totals[column.Key] = totals.GetValueOrDefault(column.Key) + amount;
                }
            }
            // One header serves only one total row; a later total row needs a new header.
            columns = null;
        }

        foreach (var item in layout)
        {
            var text = item.Text;
            foreach (var (key, label) in Labelled)
            {
                // A kind already found in an overview is not overwritten by a labelled line.
                if (totals.ContainsKey(key))
                {
                    continue;
                }
                // The amount must end the line; an optional year between label and amount is
                // passed over, so "Eigen risico 2024: € 385,00" gives 385,00.
                var sum = Regex.Match(text,
                    $@"(?i)^\s*(?:totaal\s+)?(?:{label})\b[^€\d]{{0,40}}?(?:\b(?:19|20)\d{{2}}\b[^€\d]{{0,10}})?:?\s*(?:€|EUR)?\s*(?<a>-?\d{{1,3}}(?:\.\d{{3}})*,\d{{2}})\s*$",
                    RegexOptions.None, TimeSpan.FromSeconds(1));
                if (sum.Success && AmountReader.Parse(sum.Groups["a"].Value) is { } amount)
                {
                    totals[key] = amount.Value;
                }
            }
        }

        foreach (var key in new[] { NotReimbursed, OwnRisk, OwnContribution, Premium })
        {
            if (totals.TryGetValue(key, out var amount))
            {
                found.Add((key, AmountReader.Format(amount)));
            }
        }
        // Added only when a premium total was read, with the fixed value "nee".
        if (totals.ContainsKey(Premium))
        {
            found.Add(("premium-deductible", "nee"));
        }
        return found;
    }

    /// <summary>
    /// The column titles of a statement's overview, each reaching from its
    /// first word's left edge to its last word's right edge. Empty unless a
    /// not-reimbursed, own-risk or own-contribution column is among them.
    /// </summary>
    private static List<Column> Columns(IReadOnlyList<LayoutWord> words)
    {
        var columns = new List<Column>();
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i].Text.ToLowerInvariant();
            var next = i + 1 < words.Count ? words[i + 1].Text.ToLowerInvariant() : "";
            var key = word switch
            {
                "niet" when next == "vergoed" => NotReimbursed,
                "eigen" when next == "risico" => OwnRisk,
                "eigen" when next is "bijdrage" or "bijdragen" => OwnContribution,
                "vergoed" => "reimbursed",
                "gedeclareerd" => "claimed",
                _ => null
            };
            if (key is null)
            {
                continue;
            }
            // Two-word headers span both words; "vergoed" alone is one word unless "uit" follows.
            var paired = key is NotReimbursed or OwnRisk or OwnContribution
                || (key == "reimbursed" && next == "uit");
            columns.Add(new Column(key, words[i].Left, paired ? words[i + 1].Right : words[i].Right));
            if (paired)
            {
                i++;
            }
        }
        // A header row lacking all three wanted kinds is not an overview, so plain
        // claimed/reimbursed tables are ignored.
        return columns.Any(c => c.Key is NotReimbursed or OwnRisk or OwnContribution)
            ? columns
            : [];
    }

    private static List<(decimal Amount, double Left, double Right)> Money(
        IReadOnlyList<LayoutWord> words)
    {
        var found = new List<(decimal, double, double)>();
        for (var i = 0; i < words.Count; i++)
        {
            var text = words[i].Text.Replace("€", "");
            if (text.Length == 0 || !Regex.IsMatch(text, @"^-?\d{1,3}(?:\.\d{3})*,\d{2}$"))
            {
                continue;
            }
            // A lone "€" or "EUR" before the amount widens it leftward, for the column overlap
            // test.
            var left = i > 0 && words[i - 1].Text is "€" or "EUR"
                ? words[i - 1].Left : words[i].Left;
            if (AmountReader.Parse(text) is { } amount)
            {
                found.Add((amount.Value, left, words[i].Right));
            }
        }
        return found;
    }

    // The labels of a total written on a line of its own, per kind of amount.
    private static readonly (string, string)[] Labelled = [
        (NotReimbursed, @"niet\s+vergoed(?:e\s+kosten)?|niet-vergoede\s+kosten"),
        (OwnRisk, @"(?:betaald\s+|verrekend\s+)?(?:verplicht\s+)?eigen\s+risico(?:\s+betaald|\s+verrekend)?"),
        (OwnContribution, @"(?:betaalde\s+)?eigen\s+bijdragen?"),
        (Premium, @"(?:betaalde\s+|totale\s+)?premie(?:\s+(?:basisverzekering|aanvullende\s+verzekering|zorgverzekering))?"),
    ];

    // The first word of an overview's total row; each amount in it goes to
    // the column whose header's right edge is nearest to its own.
    private const string RunningTotal = "^(?i:totaal|totalen|total)$";

    // \p{L} takes an insured person's name in any script.
    [GeneratedRegex(@"(?i)^\s*(?:naam\s+)?verzekerde:?\s+(?<n>[\p{L}][\p{L}.\-' ]{1,79}?)(?=\s*\(|\s{2,}|\s+(?:zorg|geboren|relatienummer)\b|$)")]
    private static partial Regex InsuredPattern();
}

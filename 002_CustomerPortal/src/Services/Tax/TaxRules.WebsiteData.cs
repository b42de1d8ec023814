/*
 * Defines the four table rules of the catalog: the box1 brackets, the home forfait bands, the
 * labour credit bands and the box3 brackets. Each one pairs a getter and a `with` setter on
 * TaxYearRates with lambdas that normalize every row, check the whole table, write it as text and
 * read text back. The text has one row per line with ';' between fields, split by Lines and
 * Fields, and amounts and percentages go through the catalog's Dutch-format helpers. The readers
 * check only each line's shape and leave row counts, ranges and order to the check lambdas.
 */
namespace CustomerPortal.Services.Tax;

public static partial class TaxRules
{
    private static readonly TaxRule<Bracket[]> Brackets = new(
        "box1-brackets", "box1", TaxRuleKind.Brackets,
        r => r.Box1, (r, v) => r with { Box1 = v },
        v => v.Select(b => new Bracket(b.UpTo is { } a ? TaxRule.Normalize(a) : null,
            TaxRule.Normalize(b.Rate))).ToArray(),
        v =>
        {
            // Lines drops blank lines, so empty text reads as zero rows and fails here.
            if (v.Length is > 10 or 0)
                return new TaxRuleError("The table needs between 1 and 10 rows.");
            for (var i = 0; i < v.Length; i++)
            {
                var last = i == v.Length - 1;
                if (v[i].Rate is < 0 or > 1)
                    return new TaxRuleError("The percentage must be between {0}% and {1}%.", 0, 100);
                // The last row must have no UpTo. Every other row needs one that is above 0, above
                // the previous row's UpTo and at most 10,000,000. For example, 40.000 then an open
                // row passes, while 40.000, 30.000, open fails. Comparisons with a null UpTo are
                // false, so they never reject the open last row.
                if (last != !(v[i].UpTo is { }) || v[i].UpTo is <= 0
                    || i > 0 && v[i].UpTo <= v[i - 1].UpTo || v[i].UpTo > 10_000_000)
                    return new TaxRuleError(
                        "Each bracket must end above the previous one; only the last has no limit.");
            }
            return null;
        },
        v => string.Join("\n", v.Select(b =>
            (b.UpTo is { } a ? AmountText(a) : "") + "; " + PercentText(b.Rate))),
        s =>
        {
            var rows = new List<Bracket>();
            var lines = Lines(s);
            for (var i = 0; i < lines.Length; i++)
            {
                var p = Fields(lines[i]);
                // ReadAmount is skipped for an empty or "-" field, and upTo must still be
                // assigned; in that case null is stored instead.
                var upTo = 0m;
                // The reported line number counts only non-blank lines. "40.000; 37%" gives
                // Bracket(40000, 0.37), and "; 49,5%" or "-; 49,5%" gives an open row at 0.495.
                if (p.Length != 2 || (p[0] is not ("" or "-") && !ReadAmount(p[0], out upTo))
                    || !ReadPercent(p[1], out var rate))
                    return (null, new TaxRuleError("Line {0} could not be read.", i + 1));
                rows.Add(new Bracket(p[0] is "" or "-" ? null : upTo, rate));
            }
            return (rows.ToArray(), null);
        });

    private static readonly TaxRule<ForfaitBand[]> Forfait = new(
        "home-forfait", "home", TaxRuleKind.ForfaitTable,
        r => r.Forfait, (r, v) => r with { Forfait = v },
        v => v.Select(b => new ForfaitBand(TaxRule.Normalize(b.From), b.To is { } a ? TaxRule.Normalize(a) : null,
            TaxRule.Normalize(b.Percentage), TaxRule.Normalize(b.BaseAmount))).ToArray(),
        v =>
        {
            // Each band's percentage is a fraction from 0 through 0.1, and its fixed amount runs
            // from 0 through 1,000,000.
            if (v.Length is > 15 or 0)
                return new TaxRuleError("The table needs between 1 and 15 rows.");
            for (var i = 0; i < v.Length; i++)
            {
                var last = i == v.Length - 1;
                var b = v[i];
                if (b.Percentage is < 0 or > 0.1m || b.BaseAmount is < 0 or > 1_000_000)
                    return new TaxRuleError("A band's percentage must be between 0% and 10% and its fixed amount between 0 and 1.000.000.");
                // The first band starts at 0 and each later band starts exactly where the previous
                // one ended. So 0–12.500 then 12.500–open passes, but 0–12.500 then 13.000–open
                // fails. Each To must be above its From and at most 100,000,000.
                if ((i == 0 ? b.From != 0 : b.From != v[i - 1].To)
                    || last != !(b.To is { }) || b.To <= b.From || b.To > 100_000_000)
                    return new TaxRuleError("The bands must start at 0, follow on without gaps, and only the last has no upper limit.");
            }
            return null;
        },
        v => string.Join("\n", v.Select(b => AmountText(b.From) + "; "
            + (b.To is { } a ? AmountText(a) : "") + "; " + PercentText(b.Percentage)
            + (b.BaseAmount != 0 ? "; " + AmountText(b.BaseAmount) : ""))),
        s =>
        {
            var rows = new List<ForfaitBand>();
            var lines = Lines(s);
            for (var i = 0; i < lines.Length; i++)
            {
                var p = Fields(lines[i]);
                var to = 0m;
                // The fourth field is optional, and an empty one means 0, which matches the writer
                // leaving it out when the amount is 0.
                var basis = 0m;
                if (p.Length is < 3 or > 4 || !ReadAmount(p[0], out var from)
                    || p[1] is not ("" or "-") && !ReadAmount(p[1], out to)
                    || !ReadPercent(p[2], out var pct)
                    || p.Length == 4 && p[3] != "" && !ReadAmount(p[3], out basis))
                    return (null, new TaxRuleError("Line {0} could not be read.", i + 1));
                rows.Add(new ForfaitBand(from, p[1] is "" or "-" ? null : to, pct, basis));
            }
            return (rows.ToArray(), null);
        });

    private static readonly TaxRule<LabourBand[]> Labour = new(
        "credits-labour", "credits", TaxRuleKind.LabourCreditTable,
        r => r.LabourCredit, (r, v) => r with { LabourCredit = v },
        v => v.Select(b => new LabourBand(TaxRule.Normalize(b.From), TaxRule.Normalize(b.Rate), TaxRule.Normalize(b.BaseAmount)))
            .ToArray(),
        v =>
        {
            if (v.Length is > 10 or 0)
                return new TaxRuleError("The table needs between 1 and 10 rows.");
            for (var i = 0; i < v.Length; i++)
            {
                // This table has no open row, because a band has only a start. Rates from -1
                // through 1 pass, and base amounts from 0 through 100,000.
                if (v[i].Rate is < -1 or > 1 || v[i].BaseAmount is < 0 or > 100_000)
                    return new TaxRuleError("A band's percentage must be between -100% and 100% and its amount between 0 and 100.000.");
                // The first band starts at 0, and each later one starts strictly above the
                // previous one and at most at 10,000,000.
                if (i == 0 ? v[i].From != 0 : v[i].From <= v[i - 1].From || v[i].From > 10_000_000)
                    return new TaxRuleError("The bands must start at 0 and each start above the previous one.");
            }
            return null;
        },
        v => string.Join("\n", v.Select(b =>
            AmountText(b.From) + "; " + PercentText(b.Rate) + "; " + AmountText(b.BaseAmount))),
        s =>
        {
            var rows = new List<LabourBand>();
            var lines = Lines(s);
            for (var i = 0; i < lines.Length; i++)
            {
                var p = Fields(lines[i]);
                // Every line needs all three fields filled in: start; rate; amount.
                if (p.Length != 3 || !ReadAmount(p[0], out var from) || !ReadPercent(p[1], out var pct)
                    || !ReadAmount(p[2], out var basis))
                    return (null, new TaxRuleError("Line {0} could not be read.", i + 1));
                rows.Add(new LabourBand(from, pct, basis));
            }
            return (rows.ToArray(), null);
        });

    private static readonly TaxRule<Box3Bracket[]> Box3BracketRule = new(
        "box3-brackets", "box3", TaxRuleKind.Box3BracketTable,
        r => r.Box3Brackets, (r, v) => r with { Box3Brackets = v },
        v => v.Select(b => new Box3Bracket(b.UpTo is { } a ? TaxRule.Normalize(a) : null,
            TaxRule.Normalize(b.SavingsShare))).ToArray(),
        v =>
        {
            // Unlike the other tables this one may be empty: zero rows skip the loop and pass, so
            // empty text gives a valid empty table.
            if (v.Length > 10)
                return new TaxRuleError("The table needs between 0 and 10 rows.");
            for (var i = 0; i < v.Length; i++)
            {
                var last = i == v.Length - 1;
                if (v[i].SavingsShare is < 0 or > 1)
                    return new TaxRuleError("The percentage must be between {0}% and {1}%.", 0, 100);
                // The same ordering rules as the box1 brackets, but with a cap of 100,000,000.
                if (last != !(v[i].UpTo is { }) || v[i].UpTo is <= 0
                    || i > 0 && v[i].UpTo <= v[i - 1].UpTo || v[i].UpTo > 100_000_000)
                    return new TaxRuleError(
                        "Each bracket must end above the previous one; only the last has no limit.");
            }
            return null;
        },
        v => string.Join("\n", v.Select(b =>
            (b.UpTo is { } a ? AmountText(a) : "") + "; " + PercentText(b.SavingsShare))),
        s =>
        {
            var rows = new List<Box3Bracket>();
            var lines = Lines(s);
            for (var i = 0; i < lines.Length; i++)
            {
                var p = Fields(lines[i]);
                var upTo = 0m;
                if (p.Length != 2 || (p[0] is not ("" or "-") && !ReadAmount(p[0], out upTo))
                    || !ReadPercent(p[1], out var share))
                    return (null, new TaxRuleError("Line {0} could not be read.", i + 1));
                rows.Add(new Box3Bracket(p[0] is "" or "-" ? null : upTo, share));
            }
            return (rows.ToArray(), null);
        });
}

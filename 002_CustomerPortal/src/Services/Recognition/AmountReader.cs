using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Reads amounts off a payroll sheet. Model-free: labels come from settlement_text, lines come from
/// settlement_layout_json (glyph positions already normalised to 0..1). The line is kept UN-joined
/// wherever a reader groups words: joining them, sorting and de-duplicating merges a label with a
/// neighbouring column — "datum" is a prefix of "datum loondoelverklaring" — and the amount further
/// right then sits after the label that owns Find()'s rightmost claim, so it's lost entirely.
/// </summary>
public static partial class AmountReader
{
    private static readonly CultureInfo Nl = CultureInfo.GetCultureInfo("nl-NL");

    private static readonly Dictionary<string, Regex> Cache = new();

    /// <summary>
    /// Formats with a dot for thousands and a comma for decimals, whatever the server culture is;
    /// 1234.5 becomes "€ 1.234,50".
    /// </summary>
    public static string Format(decimal value) => "€ " + value.ToString("#,##0.00", Nl);

    public static Dictionary<string, FoundAmount> Read(IReadOnlyList<LayoutLine> layout, IReadOnlyDictionary<string, string[]> labels)
    {
        var lines = Prepare(layout, labels);
        var found = new Dictionary<string, FoundAmount>();
        foreach (var key in labels.Keys)
        {
            var hit = Find(lines, key);
            if (hit is not null)
            {
                found[key] = hit;
            }
        }

        return found;
    }

    /// <summary>The label plus the line below it — never the amount. For planted fixture layouts only.</summary>
    public static string Around(IReadOnlyList<LayoutLine> layout, string[] labels, int max = 200)
    {
        var hits = new List<string>();
        for (var i = 0; i < layout.Count && hits.Count < 2; i++)
        {
            var text = layout[i].Text;
            if (labels.Any(l => LabelRegex(l).IsMatch(text)))
            {
                hits.Add(i + 1 < layout.Count ? text + " ⏎ " + layout[i + 1].Text : text);
            }
        }

        var joined = string.Join(" … ", hits);
        // The cut is by characters and can split the " ⏎ " or " … " markers; the ellipsis shows
        // that text was dropped.
        return joined.Length > max ? joined[..max] + "…" : joined;
    }

    private static Regex LabelRegex(string label)
    {
        // Cache is a plain static Dictionary shared by every caller, so all reads and writes go
        // through this lock.
        lock (Cache)
        {
            if (!Cache.TryGetValue(label, out var re))
            {
                // Regex.Escape turns a space into "\ ", so each space in a label matches any run
                // of whitespace, including the wider gaps of recognised text.
                var escaped = Regex.Escape(label).Replace(@"\ ", @"\s+");
                // The lookarounds stop a label from matching inside a longer word or number, while
                // still allowing punctuation such as ':' right after it.
                re = new Regex(@"(?<![\p{L}\p{N}])" + escaped + @"(?![\p{L}\p{N}])",
                               RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                Cache[label] = re;
            }

            return re;
        }
    }

    // ---- the line model ----

    private sealed record Label(string Key, int Start, int End, double Left, double Right);
    private sealed record Amount(decimal Value, int Start, int End, double Left, double Right, bool Adjacent);

    private sealed class Line
    {
        public required string Text { get; init; }
        public required double[] L { get; init; }   // left  edge per char position
        public required double[] R { get; init; }   // right edge per char position
        public required int Page { get; init; }
        public List<Label> Labels { get; } = new();
        public List<Amount> Amounts { get; } = new();
    }

    /// <summary>
    /// One entry per LINE, words in reading order, no joining and no de-duplication. Identical texts on
    /// two lines stay two separate entries. Each character gets an edge so a found position (char index)
    /// maps back to a pixel position.
    /// Within a word the edges are spread evenly over the word's width.
    /// </summary>
    private static List<Line> Prepare(IReadOnlyList<LayoutLine> layout, IReadOnlyDictionary<string, string[]> labels)
    {
        var result = new List<Line>();
        foreach (var row in layout)
        {
            var text = new StringBuilder();
            var left = new List<double>();
            var right = new List<double>();
            foreach (var w in row.Words)
            {
                // The joining space gets the previous word's right edge as its left and the next
                // word's left edge as its right. The space's width is the real gap between the
                // words, which Together and Gap measure.
                if (text.Length > 0)
                {
                    text.Append(' ');
                    left.Add(right[^1]);
                    right.Add(w.Left);
                }

                // Math.Max guards an empty word against division by zero. Each character of a
                // 4-char word 0.02 wide gets a 0.005 slot.
                var step = (w.Right - w.Left) / Math.Max(1, w.Text.Length);
                for (var i = 0; i < w.Text.Length; i++)
                {
                    text.Append(w.Text[i]);
                    left.Add(w.Left + i * step);
                    right.Add(w.Left + (i + 1) * step);
                }
            }

            var line = new Line { Text = text.ToString(), L = left.ToArray(), R = right.ToArray(), Page = row.Page };

            // try longest first, keep only non-overlapping occurrences
            var hits = new List<Label>();
            foreach (var (key, synonyms) in labels)
            {
                foreach (var syn in synonyms)
                {
                    foreach (Match m in LabelRegex(syn).Matches(line.Text))
                    {
                        if (Together(line, m))
                        {
                            var s = m.Index + m.Length - 1;
                            hits.Add(new Label(key, m.Index, m.Index + m.Length, line.L[m.Index], line.R[s]));
                        }
                    }
                }
            }

            // Longest first, then leftmost. A longer synonym keeps its span and any shorter match
            // overlapping it is dropped, so a label that is a prefix of a longer one never claims
            // part of it.
            foreach (var h in hits.OrderByDescending(a => a.End - a.Start).ThenBy(a => a.Start))
            {
                if (line.Labels.All(o => h.End <= o.Start || h.Start >= o.End))
                {
                    line.Labels.Add(h);
                }
            }

            // Find relies on start order: the next label's Start bounds each label's segment.
            line.Labels.Sort((a, b) => a.Start.CompareTo(b.Start));
            // Amounts must run after Labels are final, because a Line is only read once it is
            // added here.
            line.Amounts.AddRange(Amounts(line));
            result.Add(line);
        }

        return result;
    }

    /// <summary>
    /// True when the match spans one cell rather than crossing a wide gap: "…/neti" etc. must not
    /// read as "netto", and "Netto" in column 3 must not claim "Bruto" three cells away.
    /// </summary>
    private static bool Together(Line line, Match m)
    {
        var s = m.Index + m.Length - 1;
        // step is the match's average character width. With a 10-char match 0.05 wide, step is
        // 0.005, and any inner space wider than 0.008 rejects the match.
        var step = Math.Max((line.R[s] - line.L[m.Index]) / m.Length, 0.01);
        for (var j = m.Index + 1; j < s; j++)
        {
            if (line.Text[j] == ' ' && line.Text[j - 1] != ' ')
            {
                var e = j;
                // Skips a run of spaces so the gap is measured from the last glyph before the run
                // to the first glyph after it.
                while (e < s && line.Text[e] == ' ')
                {
                    e++;
                }

                if (line.L[e] - line.R[j - 1] > 1.6 * step)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static FoundAmount? Find(List<Line> lines, string key)
    {
        for (var li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            for (var k = 0; k < line.Labels.Count; k++)
            {
                var label = line.Labels[k];
                if (label.Key != key)
                {
                    continue;
                }

                // The label's segment ends where the next label on the line starts, or at the line
                // end.
                var segmentEnd = k + 1 < line.Labels.Count ? line.Labels[k + 1].Start : line.Text.Length;

                // The amount a label owns is the first one after its END and before the next label's START —
                // i.e. the right-most label on the line claims the right-most amount; the one nearer a shared
                // label ("Verloning per maand (...) / (bruto)") keeps the left one. This rule is what pairs a
                // line whose amounts sit in the middle with its LABEL instead of with whichever label happens
                // to be nearest.
                var amount = line.Amounts.FirstOrDefault(a =>
                    a.Start >= label.End && a.Start < segmentEnd &&
                    (a.Adjacent || line.Text[label.End..a.Start].Trim(' ', ':', '.', '€', '-').Length == 0));
                if (amount is not null)
                {
                    return new FoundAmount(amount.Value, li);
                }

                // A line with AMOUNTS BUT NONE OWNED BY THIS LABEL says this label's value is not on this line —
                // it is in another column, whose own label owns it, and a label never crosses into another
                // column.
                if (line.Amounts.Any(a => a.Start >= label.End && a.Start < segmentEnd))
                {
                    // continue moves on to the next label with the same key, which may lie further
                    // along this line or on a later line.
                    continue;
                }

                // The value may start a line below its label. The next lines down pair with an amount under
                // the label; a line that carries labels of its own ends the search.
                var boxW = Math.Max(label.Right - label.Left, 1.0);
                // Looks at most four lines down.
                for (var below = li + 1; below < Math.Min(lines.Count, li + 5); below++)
                {
                    var l = lines[below];
                    if (l.Page != line.Page)
                    {
                        break;   // the continuation belongs on the same sheet
                    }

                    // The amount must overlap the label's box widened by half its width on each
                    // side. A label spanning 0.10..0.20 accepts amounts touching 0.05..0.25, and
                    // the one whose centre is nearest the label's centre wins.
                    var match = (from a in l.Amounts
                                 where a.Adjacent &&
                                       !l.Labels.Any(b => b.End <= a.Start) &&   // labels left of the amount own it instead
                                       a.Right >= label.Left - boxW * 0.5 &&
                                       a.Left <= label.Right + boxW * 0.5
                                 orderby Math.Abs((a.Left + a.Right) / 2 - (label.Left + label.Right) / 2)
                                 select a).FirstOrDefault();
                    if (match is not null)
                    {
                        return new FoundAmount(match.Value, below);
                    }

                    if (l.Labels.Count > 0)
                    {
                        break;     // another block begins; the distance to its labels counts
                    }
                }

                // TEMPLATE LAYOUT ONLY — THIS IS NOT RECOGNITION: the label is the last one on its line and
                // nothing follows it; the value is on the next line, alone, and that line carries no labels
                // of its own. Never widen this to real sheets.
                if (k != line.Labels.Count - 1 ||
                    line.Text[label.End..].Any(char.IsLetterOrDigit) ||
                    li + 1 >= lines.Count || lines[li + 1].Labels.Count > 0 || lines[li + 1].Amounts.Count(a => a.Adjacent) != 1)
                {
                    continue;
                }

                return new FoundAmount(lines[li + 1].Amounts.First(a => a.Adjacent).Value, li + 1);
            }
        }

        return null;
    }

    /// <summary>
    /// All number-shaped figures on a line. A figure is marked as money when it is written as money —
    /// a €, cents or thousand separators — or is 100 or more.
    /// </summary>
    private static IEnumerable<Amount> Amounts(Line line)
    {
        // TEMPLATE: "Verloning per maand: ............  €" → blank the leader dots (length kept,
        // so char positions still line up) and turn ':', '|' and '=' into spaces.
        var flat = LeaderPattern().Replace(line.Text, m => new string(' ', m.Length)).Replace(':', ' ').Replace('|', ' ').Replace('=', ' ');
        var tokens = Regex.Matches(flat, @"\S+").ToList();
        for (var i = 0; i < tokens.Count; i++)
        {
            var start = tokens[i].Index;          // first char of word i, flat coords
            var k = i;
            var euro = false;
            var minus = false;
            var token = tokens[k].Value;
            // A standalone currency word is skipped when it is the last token. Otherwise the
            // figure is read from the token after it, while start stays on the sign.
            if (token is "€" or "EUR" or "eur" or "Eur")
            {
                if (k + 1 >= tokens.Count)
                {
                    continue;
                }

                euro = true;
                token = tokens[++k].Value;
            }

            if (token == "-" && k + 1 < tokens.Count)
            {
                minus = true;
                token = tokens[++k].Value;
            }

            // Signs and currency markers are stripped in this order so "(-€12)", "€-12" and "-€12"
            // all parse.
            token = token.TrimStart('(').TrimEnd(')', ';');
            if (token.StartsWith('-'))
            {
                minus = true;
                token = token[1..];
            }

            if (token.StartsWith('€'))
            {
                euro = true;
                token = token[1..];
            }
            else if (token.StartsWith("EUR", StringComparison.OrdinalIgnoreCase))
            {
                euro = true;
                token = token[3..];
            }

            if (token.StartsWith('-'))
            {
                minus = true;
                token = token[1..];
            }

            // ",--" and ",==" are rewritten as ",00" before ",-" so a double dash is not read as a
            // single dash plus a trailing minus.
            if (token.EndsWith(",--") || token.EndsWith(",=="))
            {
                token = token[..^3] + ",00";
            }
            else if (token.EndsWith(",-") || token.EndsWith(",="))
            {
                token = token[..^2] + ",00";
            }
            else if (token.Length > 1 && token.EndsWith('-'))
            {
                minus = true;                      // Dutch trailing minus
                token = token[..^1];
            }

            // end is the last token consumed so far. SplitCents and the thousands join below can
            // extend it.
            var end = k;

            // A cents gap or comma glyph a hair wider than an ordinary space tokenises "1200|63" or
            // "1200,|-" apart — the same column, two readings the sheet read as one. Rejoined ONLY where
            // the pieces sit in one cell's gap; "123" and a monetary "-" two tokens later are not one
            // another's piece.
            var joined = SplitCents(line, tokens, k, token);
            if (joined is not null)
            {
                (token, end) = joined.Value;
            }

            // ".." is kept so the digit check below rejects it. A single trailing ',' or '.' is
            // dropped.
            if (token.EndsWith(',') || (token.EndsWith('.') && !token.EndsWith("..")))
            {
                token = token[..^1];               // sentence punctuation, not the amount's
            }

            if (token.Length == 0 || !char.IsAsciiDigit(token[0]) || !char.IsAsciiDigit(token[^1]))
            {
                continue;
            }

            // Thousands groups read as separate words ("4 654,00") are joined into one figure when they
            // sit within one cell's gap.
            if (Regex.IsMatch(token, @"^\d{1,3}$"))
            {
                // Joins "4" "654,00" into "4654,00". The next group must be exactly three digits,
                // optionally with cents, and at most 1.2 character widths away.
                while (end + 1 < tokens.Count
                       && Regex.IsMatch(tokens[end + 1].Value, @"^\d{3}(?:,\d{2}|,-|\.\d{2})?$")
                       && Gap(line, tokens[end], tokens[end + 1]) <= 1.2)
                {
                    token += tokens[++end].Value.Replace(",-", ",00");
                }
            }

            // The word before this number and the one after it.
            var word = i > 0 ? tokens[i - 1].Value : "";
            var after = end + 1 < tokens.Count ? tokens[end + 1].Value : "";

            // A percentage is a number with a unit attached, never an amount. `end`, not `i`: the number's
            // own last token decides what it abuts.
            if (after.StartsWith('%') || tokens[end].Value.EndsWith('%'))
            {
                continue;
            }

            var oneOf = Parse(token);
            if (oneOf is null)
            {
                continue;
            }

            var (value, cents, multi) = oneOf.Value;

            // written as money: a € sign, cents or thousands groups ('€ 869', '1.234,00', '4550.00');
            // such figures skip the checks below.
            var written = euro || cents || multi;

            // years ("2024"), a four-digit figure before a two-letter code, references of seven characters
            // and more, figures that lead with 0 ('0.728'), and numbers after a word such as 'nummer:' or 'jaar'
            if (!written && (token.Length == 4 && value >= 1900 && value <= 2100 ||
                             token.Length == 4 && Regex.IsMatch(after, @"^[A-Z]{2}$") ||
                             token.Length >= 7 ||
                             token.Length > 1 && token[0] == '0' ||
                             NotBefore.Contains(word.TrimEnd(':', '.')) || NotBefore.Contains(word)))
            {
                continue;
            }

            // no amount reaches ten million without cents, or a hundred million at all
            if (!cents && value >= 10_000_000 || value >= 100_000_000)
            {
                continue;
            }

            var span = tokens[end];
            var last = span.Index + span.Length - 1;
            // Adjacent marks figures trusted to pair on their own: written as money or at least
            // 100. Smaller plain figures need the label right beside them.
            yield return new Amount(minus ? -value : value, start, last + 1, line.L[start], line.R[last], written || value >= 100);
            // Skips the tokens this figure consumed. The loop's i++ then moves to the next unread
            // token.
            i = end;
        }
    }

    /// <summary>
    /// Rejoins a cents group read as two tokens. Two shapes, both inside one cell's gap: a token that is
    /// whole already (1032,49 from "1032," + "49"), and cents after a ',' that is its own comma glyph with
    /// a hair of space on each side (24000 + "," + "00" → 24000,00). "123" then a monetary "-" is NOT one
    /// figure: the cent shape is cents exactly — 49,-- included — so 1572, 1000, 8409 and 10.084 cannot tear.
    /// </summary>
    private static (string Token, int End)? SplitCents(Line line, IReadOnlyList<Match> tokens, int k, string t)
    {
        static bool Cents(string v) => v.Length == 2 && char.IsAsciiDigit(v[0]) && char.IsAsciiDigit(v[1]);
        // Near allows up to 2.5 character widths of the left token, which is wider than the 1.2
        // used for thousands groups.
        bool Near(int a, int b) => Gap(line, tokens[a], tokens[b]) <= 2.5;

        // Only plain digits, dot-grouped digits, or either ending in a comma can take cents. A
        // token already holding a decimal part never does.
        if (k + 1 >= tokens.Count || !Regex.IsMatch(t, @"^\d{1,3}(?:\.\d{3})*,?$|^\d+,?$"))
        {
            return null;
        }

        // Closing ')' and ';' are trimmed so "1032," "49)" still joins.
        var next = tokens[k + 1].Value.TrimEnd(')', ';');
        if (t.EndsWith(',') && Cents(next) && Near(k, k + 1))
        {
            return (t + next, k + 1);                      // "1032," "49"
        }

        if (!t.EndsWith(',') && next.Length == 3 && next[0] == ',' && Cents(next[1..]) && Near(k, k + 1))
        {
            return (t + next, k + 1);                      // "24000" ",00"
        }

        if (!t.EndsWith(',') && next == "," && k + 2 < tokens.Count
            && Cents(tokens[k + 2].Value.TrimEnd(')', ';'))
            && Near(k, k + 1) && Near(k + 1, k + 2))
        {
            return (t + "," + tokens[k + 2].Value.TrimEnd(')', ';'), k + 2);   // "24000" "," "00"
        }

        return null;
    }

    private static double Gap(Line line, Match a, Match b)
    {
        // Gap returns the distance between two tokens in character widths of token a. For "1200"
        // 0.02 wide, step is 0.005, and a next token starting 0.006 after it gives 1.2.
        var s = a.Index + a.Length - 1;
        var step = Math.Max((line.R[s] - line.L[a.Index]) / a.Length, 0.01);
        return (line.L[b.Index] - line.R[s]) / step;
    }

    private static readonly HashSet<string> NotBefore = new(StringComparer.OrdinalIgnoreCase)
    {
        "bsn", "sofinummer", "sofi-nummer", "nummer", "nr", "nr.", "postcode",
        "jaar", "tijdvak", "periode", "kolom", "personeelsnummer", "personeelsnr",
        "personeelsnr.", "werknemernummer", "werknemersnummer", "code", "pagina", "blad",
        "dagen", "uren"
    };

    /// <summary>
    /// One number's written form: (value, carries cents, is a thousands grouping). Dutch decimal comma
    /// with dot-grouped thousands, and comma-grouped thousands with a decimal point.
    /// </summary>
    public static (decimal Value, bool HasCents, bool Multi)? Parse(string t)
    {
        // Dash cents become ",00" first, so "1.107,-" reads as 1107.00 with cents.
        if (Regex.IsMatch(t, @"^\d[\d.]*,[-=–—]{1,2}$"))
        {
            t = Regex.Replace(t, @",[-=–—]{1,2}$", ",00");   // Dutch dash cents: 1.107,-  /  1.427,--  /  519,=
        }

        // Dot groups are tried before a decimal point. "1.250" is 1250 and counts as a grouping,
        // while "12.50" falls through to the decimal-point rule.
        if (Regex.IsMatch(t, @"^\d{1,3}(?:\.\d{3})+(?:,\d{1,2})?$"))
        {
            return (decimal.Parse(t.Replace(".", "").Replace(',', '.'), CultureInfo.InvariantCulture), t.Contains(','), true);
        }

        if (Regex.IsMatch(t, @"^\d+,\d{1,2}$"))
        {
            return (decimal.Parse(t.Replace(',', '.'), CultureInfo.InvariantCulture), true, false);
        }

        if (Regex.IsMatch(t, @"^\d{1,3}(?:,\d{3})+\.\d{2}$"))
        {
            return (decimal.Parse(t.Replace(",", ""), CultureInfo.InvariantCulture), true, true);
        }

        if (Regex.IsMatch(t, @"^\d+\.\d{2}$"))
        {
            return (decimal.Parse(t, CultureInfo.InvariantCulture), true, false);
        }

        // At most nine digits, which matches the hundred-million limit in Amounts.
        if (Regex.IsMatch(t, @"^\d{1,9}$"))
        {
            return (decimal.Parse(t, CultureInfo.InvariantCulture), false, false);
        }

        return null;
    }

    /// <summary>Runs of leader dots, and a dot between a letter and a digit ("Brutoloon.4410.00") —
    /// a decimal dot follows a digit.</summary>
    [GeneratedRegex(@"[.·_…]{2,}|(?<=\p{L})\.(?=\d)")]
    private static partial Regex LeaderPattern();
}

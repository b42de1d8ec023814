/*
 * Reads laid-out statement lines (words with page and horizontal positions) and extracts, per
 * IBAN, opening and closing balances (Read) and interest, dividend and dividend-tax figures
 * (Details), and names an account's kind from Dutch words. Read and Details walk the lines in
 * order. For each line they join the words into text with character offsets, then find IBANs,
 * labels and amounts. An amount goes to the label just before it on the same line, or to a column
 * heading from an earlier line by horizontal overlap. Across lines they carry the last named
 * account, a remembered column heading, and figures waiting for an IBAN on the next line.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

// Works out, for each bank account, its balance at the start and the end of the statement's period.
//
//   IBAN
//   Saldo per 01-01-2025       1.234,56
//   ...transactions...
//   Saldo per 31-12-2025       1.100,42
//
public static partial class BankBalances
{
    // What sort of account a heading names.
    public const string Payment = "payment", Savings = "savings", Investment = "investment";

    // What a figure under the heading is called, which decides where it is recorded.
    public const string InterestKey = "interest", DividendKey = "dividend", DividendTaxKey = "dividend-tax";

    /// <summary>
    /// Label kinds used only inside this class; Dated labels also carry the day, month and optional
    /// year read from the text.
    /// </summary>
    private const string Opening = "open", Closing = "close", Dated = "dated";

    /// <summary>
    /// Uses the loose word lists and returns a kind only when exactly one of the three matched; no
    /// match or several (say "spaarrekening" next to "beleggingen") gives null.
    /// </summary>
    public static string KindOf(string text)
    {
        var found = Kinds(text, strict: false);
        return found is not null && found.Count == 1 ? found[0] : null;
    }

    // Every type named, by its nouns only.
    public static IReadOnlyList<string> KindsNamed(string text) => Kinds(text, strict: true);

    /// <summary>
    /// Empty or whitespace text gives an empty list. The normalized text is padded with a space on
    /// each side, because every pattern demands a space before and after its word; this lets a word
    /// at the very start or end match while stopping matches inside longer words. The result keeps
    /// the order investment, savings, payment.
    /// </summary>
    private static List<string> Kinds(string text, bool strict)
    {
        if (string.IsNullOrWhiteSpace(text)) return new();

        var closed = " " + DocumentClassifier.Normalize(text) + " ";
        var found = new List<string>();

        if ((strict ? InvestmentNouns() : InvestmentWords()).IsMatch(closed)) found.Add(Investment);
        if ((strict ? SavingsNouns() : SavingsWords()).IsMatch(closed)) found.Add(Savings);
        if ((strict ? PaymentNouns() : PaymentWords()).IsMatch(closed)) found.Add(Payment);

        return found;
    }

    /// <summary>
    /// Returns one detail per IBAN in order of first mention, then the held entry if any figure
    /// fell to it. A later figure for a key an account already has is ignored, because Earned.Set
    /// keeps the first.
    /// </summary>
    public static List<AccountDetail> Details(IReadOnlyList<LayoutLine> layout)
    {
        var accounts = new List<Earned>();
        // Linear find-or-create, so the accounts list keeps the order in which IBANs first appear.
        Earned Get(string iban)
        {
            var found = accounts.FirstOrDefault(b => b.Iban == iban);
            if (found is null) { found = new Earned(iban); accounts.Add(found); }
            return found;
        }

        // A figure with no account of its own goes to the last account named, or else to a held one.
        var held = new Earned(null);
        // heldIban is the last account named on any line; heldKind is a kind word seen on a line
        // without an IBAN, waiting for one.
        string heldIban = null, heldKind = null;
        // Starts high so no held kind applies before a kind word is seen. A kind line sets it to 0
        // after its own increment, so the next two lines see 1 and 2 and may still take the held
        // kind.
        var sinceHeading = 99;
        List<Column> columns = null;
        int columnPage = 0, columnLines = 0;
        // Column figures read while no account was named yet; they survive exactly one line, as
        // any line that does not pass the check below clears them.
        var pending = new List<(string Key, decimal Value)>();
        foreach (var line in layout)
        {
            // Empty lines are skipped before any counter moves, so they neither age a held kind
            // nor clear pending figures.
            var (text, words) = Join(line);
            if (text.Length == 0) continue;

            var ibans = Ibans(text);
            var labels = DetailLabels(text, words);
            var money = Amounts(words);
            var kind = KindOf(text);
            sinceHeading++;

            // Figures read under a column heading before any account was named go to the account on the next line.
            if (ibans.Count > 0 && money.Count == 0 && labels.Count == 0 && pending.Count > 0)
            {
                // Only a line naming an account and holding no amount or label takes the pending
                // figures, and all go to its first IBAN.
                foreach (var (key, value) in pending) Get(ibans[0]).Set(key, value);
                pending = new();
            }
            else pending = new();

            if (ibans.Count > 0)
            {
                heldIban = ibans[0];
                var account = Get(heldIban);
                // ??= keeps the first kind an account got. A kind on the IBAN's own line wins;
                // otherwise a held kind applies only within two lines. heldKind is cleared after
                // any IBAN, so it is used once.
                account.Kind ??= kind ?? (sinceHeading <= 2 ? heldKind : null);
                heldKind = null;
            }
            else if (kind is not null)
            {
                // The account number may be a line or two below the word, so hold on to it.
                heldKind = kind;
                sinceHeading = 0;
            }

            // A column heading only counts on its own page and for up to 15 lines after it.
            if (columns is not null)
            {
                // columnLines is counted before the test, so the heading serves at most 15 further
                // lines and is dropped on the 16th or on a new page.
                if (line.Page != columnPage || ++columnLines > 15) columns = null;
            }

            var continuation = text.TrimStart().StartsWith("totaal", StringComparison.OrdinalIgnoreCase);

            if (labels.Count > 0)
            {
                // A line beginning with "totaal" is a total, so it goes to the held account instead.
                var found = false;
                // Each label takes the first amount starting at or after its end and before the
                // next label starts. For "rente 12,00 dividend 5,00", rente gets 12,00; 5,00 lies
                // past the dividend label's start, so it goes to dividend.
                for (var i = 0; i < labels.Count; i++)
                {
                    var label = labels[i];
                    var end = i + 1 < labels.Count ? labels[i + 1].Start : int.MaxValue;
                    var value = money.FirstOrDefault(m => m.Start >= label.End && m.Start < end);
                    if (value is null) continue;

                    // Target order: a total line goes to the held entry, then an IBAN on this
                    // line, then the last named account, and with none of those the held entry.
                    found = true;
                    (continuation ? held : ibans.Count > 0 ? Get(ibans[0]) : heldIban is null ? held : Get(heldIban))
                        .Set(label.Key, value.Value);
                }

                // Labels on this line found their own figures, so any earlier column heading stops
                // applying and the line needs no column matching.
                if (found) { columns = null; continue; }

                // Only labels with no figure at all start a column heading. A line with labels and
                // unmatched figures falls through to be matched against the current columns.
                if (money.Count == 0)
                {
                    // Labels without a figure head columns; figures on the lines below are matched to them by position.
                    // Balance words are remembered too, so a figure under one is not taken for a detail.
                    var header = new List<Column>();
                    // Balance labels and the bare words saldo, stand and waarde become columns
                    // with a null key, so a figure under them uses up that column and is not
                    // recorded as a detail.
                    header.AddRange(labels.Select(l => new Column(l.Key, l.Left, l.Right)));
                    header.AddRange(Labels(text, words, values: true).Select(l => new Column(null, l.Left, l.Right)));
                    header.AddRange(words.Where(w => Regex.IsMatch(w.Text, "^(?i:saldo|stand|waarde)$")).Select(w => new Column(null, w.Left, w.Right)));

                    columns = header;
                    columnPage = line.Page;
                    columnLines = 0;
                    continue;
                }
            }

            // A balance heading without a figure ends the earlier columns.
            if (money.Count == 0 && Labels(text, words, values: true).Count > 0) columns = null;

            // Figures need both a live column heading and a figure on this line.
            if (columns is null || money.Count == 0) continue;

            // One per figure, each taking the nearest column still free.
            var taken = new HashSet<Column>();
            foreach (var figure in money)
            {
                // Centres are compared in layout units.
                var centre = (figure.Left + figure.Right) / 2;
                // A free column qualifies only if the figure overlaps its span widened on each
                // side by 0.6 of its width, the width counting as at least 4. Among qualifiers the
                // nearest centre wins. For a column at 100–140 the window is 76–164, so a figure
                // at 60–75 does not qualify.
                var column = columns
                    .Where(h => !taken.Contains(h))
                    .Select(h => (header: h, distance: Math.Abs((h.Left + h.Right) / 2 - centre), width: Math.Max(h.Right - h.Left, 4)))
                    .Where(x => figure.Right >= x.header.Left - x.width * 0.6 && figure.Left <= x.header.Right + x.width * 0.6)
                    .OrderBy(x => x.distance)
                    .Select(x => x.header)
                    .FirstOrDefault();

                if (column is null) continue;
                // Any figure placed under a column uses it up on this line, including null-key
                // columns.
                taken.Add(column); // only one figure per column
                if (column.Key is null) continue;

                // Same routing as labelled figures, except that with no account named yet the
                // figure waits in pending for an IBAN on the next line.
                if (continuation) held.Set(column.Key, figure.Value);
                else if (ibans.Count > 0) Get(ibans[0]).Set(column.Key, figure.Value);
                else if (heldIban is not null) Get(heldIban).Set(column.Key, figure.Value);
                else pending.Add((column.Key, figure.Value));
            }
        }

        var results = accounts.Select(a => a.ToDetail()).ToList();
        // The held entry is added only when a figure reached it; its IBAN is null.
        if (held.Values.Count > 0) results.Add(held.ToDetail());
        return results;
    }

    /// <summary>
    /// Finds each detail word in the joined text, drops those preceded by a word for paid or owed
    /// interest, and maps the rest to one of the three keys. Each label gets its horizontal extent
    /// from the words it covers.
    /// </summary>
    private static List<DetailLabel> DetailLabels(string text, List<Word> words)
    {
        var labels = new List<DetailLabel>();

        foreach (Match match in DetailLabelPattern().Matches(text))
        {
            var key = match.Groups["k"].Value.ToLowerInvariant();

            // An amount owed -- interest paid or due rather than earned -- is not the account's interest.
            if (Regex.IsMatch(text[..match.Index].TrimEnd().ToLowerInvariant(),
                "(?:betaalde|betaald|verschuldigde|debet|te betalen)$", RegexOptions.None, TimeSpan.FromSeconds(1)))
                continue;

            // Dividend tax is checked first, as its word holds "dividend" too.
            var value = key.Contains("dividendbelasting", StringComparison.Ordinal) ? DividendTaxKey
                : key.Contains(DividendKey, StringComparison.Ordinal) ? DividendKey
                : InterestKey;

            // Start and end are character offsets in the joined text, in the same terms as
            // Word.Start and Word.End.
            var start = match.Index;
            var end = match.Index + match.Length;

            // The first word ending after the label's start and the last word starting before its end give its width.
            var first = words.FirstOrDefault(w => w.End > start) ?? words[0];
            // The fallbacks to the first or last word can only index a non-empty list, because
            // Join gave non-empty text and so at least one word.
            var last = words.LastOrDefault(w => w.Start < end) ?? words[^1];

            // Left and Right come from layout coordinates, so a label heading a column can be
            // matched to figures on later lines.
            labels.Add(new DetailLabel(value, start, end, first.Left, last.Right));
        }

        return labels;
    }

    /// <summary>
    /// Longer phrases come before shorter ones so the alternation takes the whole phrase; the
    /// letter lookarounds keep "rente" from matching inside a longer word such as "creditrente".
    /// Matching times out after 1000 ms.
    /// </summary>
    [GeneratedRegex($"(?i)(?<![\\p{{L}}])(?<k>ingehouden\\s+dividendbelasting|dividendbelasting|ontvangen\\s+dividend(?:en)?|uitgekeerd\\s+dividend|bruto\\s+dividend|dividend(?:en)?|ontvangen\\s+(?:credit)?rente|bijgeschreven\\s+rente|uitbetaalde\\s+rente|vergoede\\s+rente|creditrente|rentevergoeding|rente\\s+ontvangen|rente)(?![\\p{{L}}])", RegexOptions.None, 1000)]
    private static partial Regex DetailLabelPattern();

    /// <summary>
    /// The loose lists accept related words and verb forms; the strict "Nouns" lists below accept
    /// only account names.
    /// </summary>
    [GeneratedRegex(@" (?:belegg\w*|effecten\w*|vermogensbeheer\w*) ", RegexOptions.None, 1000)]
    private static partial Regex InvestmentWords();

    [GeneratedRegex(@" (?:spaar\w*|sparen|deposito\w*) ", RegexOptions.None, 1000)]
    private static partial Regex SavingsWords();

    [GeneratedRegex(@" (?:betaalrekening\w*|betalen|rekening courant|lopende rekening|prive ?rekening|zakelijke rekening|basisrekening|girorekening) ", RegexOptions.None, 1000)]
    private static partial Regex PaymentWords();

    /// <summary>
    /// Strict lists used by KindsNamed, one per account kind.
    /// </summary>
    [GeneratedRegex(@" (?:beleggingsrekening\w*|effectenrekening\w*|beleggingsdepot\w*) ", RegexOptions.None, 1000)]
    private static partial Regex InvestmentNouns();

    [GeneratedRegex(@" (?:spaarrekening\w*|depositorekening\w*|spaardeposito\w*) ", RegexOptions.None, 1000)]
    private static partial Regex SavingsNouns();

    [GeneratedRegex(@" (?:betaalrekening\w*|rekening courant|priverekening\w*|girorekening\w*) ", RegexOptions.None, 1000)]
    private static partial Regex PaymentNouns();

    /// <summary>
    /// year is the statement year. period, when given, restricts undated labels: "2025", "2025-01"
    /// or "2025-Q1" allow an opening balance, and "2025", "2025-12" or "2025-Q4" allow a closing
    /// one. values also accepts "waarde"-style labels. The result has one balance per account and
    /// year.
    /// </summary>
    public static List<BankBalance> Read(IReadOnlyList<LayoutLine> layout, int? year, string period, bool values = false)
    {
        var found = new List<BankBalance>();
        // lastIban is the last account named; it is used for balances on lines without an IBAN.
        string lastIban = null;
        // header holds balance labels seen without figures, used as columns; headerPage and
        // headerLines limit it to its page and 15 counted lines.
        List<Label> header = null;
        int headerPage = 0, headerLines = 0;
        var (fromJan1, toDec31) = StatementPeriod(layout);
        var headingWords = new List<Word>();
        var headingPage = 0;
        // Indices into found of column balances added without an account, to be given the IBAN of
        // the next line if that line names only an account.
        var unassigned = new List<int>();
        // Set once late balances have been given an account. After that, column figures on lines
        // without an IBAN no longer take lastIban; they wait for the next line instead.
        var assigned = false;

        foreach (var line in layout)
        {
            var (text, words) = Join(line);
            if (text.Length == 0) continue;

            var ibans = Ibans(text);
            var labels = Labels(text, words, values);
            var money = Amounts(words);
            // Heading words count only from the immediately preceding non-empty line on the same
            // page, because headingWords is overwritten by every processed line.
            var above = line.Page == headingPage ? headingWords : new List<Word>();
            headingWords = words.Where(w => Regex.IsMatch(w.Text, "^(?i:saldo|stand)$")).ToList();
            headingPage = line.Page;

            // Dates under a "Saldo"/"Stand" heading on the line above are dated balance labels.
            if (labels.Count == 0 && money.Count == 0 && above.Count > 0)
            {
                // Yields labels only when every word on the line is a full date; each date is then
                // paired with a heading word above it.
                var dated = HeadingDates(words, above);
                if (dated is not null && dated.Count > 0) labels = dated;
            }

            // Balances read before any account was named belong to the account on this line.
            if (ibans.Count > 0 && money.Count == 0 && labels.Count == 0 && unassigned.Count > 0)
            {
                // Only the pending entries change; the record is replaced with a copy holding the
                // IBAN.
                foreach (var index in unassigned) found[index] = found[index] with { Iban = ibans[0] };
                unassigned = new();
                assigned = true;
                lastIban = ibans[0];
                continue;
            }

            // Unassigned balances wait one line only.
            unassigned = new();

            // A transaction line is skipped, unless its date is 1 January or 31 December.
            var date = TransactionDate(words);
            // A line starting with a day-month date is a transaction and is skipped, unless that
            // date is 1 January or 31 December. So "15-03 Betaling 12,00" is skipped and "01-01
            // Saldo 1.234,56" goes on. Skipped lines do not count toward the column heading's 15
            // lines.
            if (date is { } day && (day.Day != 1 || day.Month != 1) && (day.Day != 31 || day.Month != 12)) continue;

            if (header is not null)
            {
                if (line.Page != headerPage || ++headerLines > 15) header = null;
            }

            if (labels.Count > 0)
            {
                var matched = false;
                for (var i = 0; i < labels.Count; i++)
                {
                    var label = labels[i];
                    var end = i + 1 < labels.Count ? labels[i + 1].Start : int.MaxValue;
                    var value = money.FirstOrDefault(m => m.Start >= label.End && m.Start < end);
                    if (value is null) continue;

                    matched = true;
                    // The account may be null when no IBAN has been seen yet; the closing step
                    // below resolves that.
                    Add(found, ibans.FirstOrDefault() ?? lastIban, label, value.Value, year, period, fromJan1, toDec31);
                }

                if (matched)
                {
                    header = null;
                    lastIban = ibans.FirstOrDefault() ?? lastIban;
                    continue;
                }

                if (money.Count == 0)
                {
                    // Labels with no figures become a column heading for lines below.
                    header = labels;
                    headerPage = line.Page;
                    headerLines = 0;
                    if (ibans.Count > 0) lastIban = ibans[0];
                    continue;
                }
            }

            if (ibans.Count > 0) lastIban = ibans[0];

            // Total lines never take column figures in this method.
            if (header is null || money.Count == 0 || text.TrimStart().StartsWith("totaal", StringComparison.OrdinalIgnoreCase)) continue;

            var used = new HashSet<Label>();
            foreach (var figure in money)
            {
                var centre = (figure.Left + figure.Right) / 2;
                // A one-column heading takes the nearest figure wherever it lies; with several
                // columns the widened overlap test of Details applies.
                var column = header
                    .Where(h => !used.Contains(h))
                    .Select(h => (label: h, distance: Math.Abs((h.Left + h.Right) / 2 - centre), width: Math.Max(h.Right - h.Left, 4)))
                    .Where(x => header.Count == 1 || figure.Right >= x.label.Left - x.width * 0.6 && figure.Left <= x.label.Right + x.width * 0.6)
                    .OrderBy(x => x.distance)
                    .Select(x => x.label)
                    .FirstOrDefault();

                if (column is null) continue;
                used.Add(column);

                // The account is null when this line has no IBAN and either none was seen yet or
                // late assignment already happened. Such a balance is listed for the next line
                // only if Add kept it.
                var iban = ibans.FirstOrDefault() ?? (assigned ? null : lastIban);
                if (Add(found, iban, column, figure.Value, year, period, fromJan1, toDec31) && iban is null)
                    unassigned.Add(found.Count - 1);
            }

            // A heading with a single column serves one figure line only.
            if (header.Count == 1) header = null;
        }

        // With one account named, every balance is its; with more, those without an account are dropped.
        var accounts = found.Where(b => b.Iban is not null).Select(b => b.Iban).Distinct().ToList();
        found = accounts.Count switch
        {
            0 => found,
            1 => found.Select(b => b with { Iban = accounts[0] }).ToList(),
            _ => found.Where(b => b.Iban is not null).ToList(),
        };

        // Keeps the lowest-rank balance per account and year. A closing balance of one year is
        // filed under the next year, so it competes with that year's opening balance.
        return found
            .GroupBy(b => (b.Iban, b.Year))
            .Select(g => g.OrderBy(b => b.Rank).First())
            .ToList();
    }

    /// <summary>
    /// Returns true only when a balance was added. Dated labels use their own year, else the given
    /// one. 1 January is an opening of that year with rank 0, 31 December an opening of the next
    /// year with rank 1, and other dates are dropped. Undated opening and closing labels need a
    /// known year and a matching statement period, and rank 2 and 3.
    /// </summary>
    private static bool Add(List<BankBalance> found, string iban, Label label, decimal amount, int? year, string period, bool fromJan1, bool toDec31)
    {
        if (label.Kind == Dated)
        {
            if ((label.Year ?? year) is not int dated) return false;

            if (label.Day == 1 && label.Month == 1)
            {
                found.Add(new BankBalance(iban, dated, amount, label.Text, 0));
                return true;
            }

            if (label.Day == 31 && label.Month == 12)
            {
                // "Saldo per 31-12-2024" becomes the 2025 opening balance.
                found.Add(new BankBalance(iban, dated + 1, amount, label.Text, 1));
                return true;
            }

            return false;
        }

        if (year is not int known) return false;
        var name = known.ToString(CultureInfo.InvariantCulture);

        // An undated opening balance counts only if the statement starts on 1 January and the
        // requested period begins with the year.
        if (label.Kind == Opening && fromJan1
            && (period is null || period == name || period == name + "-01" || period == name + "-Q1"))
        {
            found.Add(new BankBalance(iban, known, amount, label.Text, 2));
            return true;
        }

        if (label.Kind == Closing && toDec31
            && (period is null || period == name || period == name + "-12" || period == name + "-Q4"))
        {
            found.Add(new BankBalance(iban, known + 1, amount, label.Text, 3));
            return true;
        }

        return false;
    }

    // Whether the statement's period starts on 1 January and ends on 31 December; with no period given, both.
    private static (bool FromJan1, bool ToDec31) StatementPeriod(IReadOnlyList<LayoutLine> layout)
    {
        foreach (var line in layout)
        {
            // The first line matching a date range decides. A start day or month written "01" is
            // reduced to "1" before comparing; the end must read exactly 31 and 12.
            var match = PeriodPattern().Match(line.Text);
            if (match.Success)
                return (match.Groups["d1"].Value.TrimStart('0') == "1" && match.Groups["m1"].Value.TrimStart('0') == "1",
                    match.Groups["d2"].Value == "31" && match.Groups["m2"].Value == "12");
        }

        // With no range found, undated opening and closing labels are both allowed.
        return (true, true);
    }

    private static (int Day, int Month)? TransactionDate(List<Word> words)
    {
        // Only the first word is tested, and only on lines with more than one word, so a lone date
        // is not a transaction. A trailing year is optional.
        var match = words.Count > 1
            ? Regex.Match(words[0].Text, @"^(?<d>[0-3]?\d)[-./](?<m>[01]?\d)(?:[-./](?:\d{2}|\d{4}))?$")
            : Match.Empty;
        if (!match.Success) return null;

        var day = int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
        var month = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
        // Out-of-range numbers such as "45-13" mean the line is not treated as a transaction.
        if (day < 1 || day > 31 || month < 1 || month > 12) return null;

        return (day, month);
    }

    private static List<Label> HeadingDates(List<Word> words, List<Word> headings)
    {
        var labels = new List<Label>();

        foreach (var word in words)
        {
            // One word that is not a full date with a 19xx or 20xx year voids the whole line.
            var match = Regex.Match(word.Text, @"^(?<d>[0-3]?\d)[-./](?<m>[01]?\d)[-./](?<y>(?:19|20)\d{2})$");
            if (!match.Success) return new();

            // A date pairs with the first heading word whose span overlaps it; a date with none
            // above it is skipped. The label text reads like "Saldo 01-01-2025".
            var heading = headings.FirstOrDefault(h => h.Right >= word.Left && h.Left <= word.Right);
            if (heading is null) continue;

            labels.Add(new Label(Dated,
                int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture),
                heading.Text + " " + word.Text, word.Start, word.End,
                Math.Min(word.Left, heading.Left), Math.Max(word.Right, heading.Right)));
        }

        return labels;
    }

    // How good a balance's label is: a dated 1 January one first, then another dated one, then an opening one.
    public static int Rank(string label)
    {
        // Character offsets stand in for positions here, since only the label's kind and date
        // matter. Text with no label, or a closing label, ranks 3; a dated label other than 1
        // January ranks 1, matching the ranks Add assigns.
        var found = Labels(label, Words(label), values: true).FirstOrDefault();
        if (found is null) return 3;

        return found.Kind switch
        {
            Dated => found.Day == 1 && found.Month == 1 ? 0 : 1,
            Opening => 2,
            _ => 3,
        };
    }

    /// <summary>
    /// Splits on whitespace; each word's offsets serve as both its horizontal extent and its text
    /// position.
    /// </summary>
    private static List<Word> Words(string text) =>
        Regex.Matches(text, @"\S+")
            .Select(m => new Word(m.Value, m.Index, m.Index + m.Length, m.Index, m.Index + m.Length))
            .ToList();

    // A line's text, joined by single spaces, with where each word falls within it.
    private static (string Text, List<Word> Words) Join(LayoutLine line)
    {
        // Words are joined by one space each. Start and End index the joined text, while Left and
        // Right keep the layout positions.
        var text = new StringBuilder();
        var words = new List<Word>();

        foreach (var word in line.Words)
        {
            if (text.Length > 0) text.Append(' ');
            words.Add(new Word(word.Text, word.Left, word.Right, text.Length, text.Length + word.Text.Length));
            text.Append(word.Text);
        }

        return (text.ToString(), words);
    }

    private static List<string> Ibans(string text)
    {
        var found = new List<string>();

        // Uppercasing first lets lowercase IBANs match. Spaces are removed, and duplicates or
        // invalid ones on the same line are dropped.
        foreach (Match match in IbanPattern().Matches(text.ToUpperInvariant()))
        {
            var iban = match.Value.Replace(" ", "");
            if (DocumentTypes.IsValidIban(iban) && !found.Contains(iban)) found.Add(iban);
        }

        return found;
    }

    private static List<Label> Labels(string text, List<Word> words, bool values = false)
    {
        var labels = new List<Label>();

        foreach (Match match in (values ? ValueLabelPattern() : LabelPattern()).Matches(text))
        {
            // Collapsing whitespace lets "begin   saldo" match the word lists.
            var key = Regex.Replace(match.Groups["k"].Value.ToLowerInvariant(), @"\s+", " ");
            // Bare "saldo", "stand" and the value words are in neither list, so they are kept only
            // when a date follows and makes them Dated.
            var kind = OpeningWords.Contains(key) ? Opening : ClosingWords.Contains(key) ? Closing : null;

            int? day = null, month = null, year = null;
            if (match.Groups["d"].Success)
            {
                day = int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);

                // The pattern allows only month 1 or 12, or a January or December name; a trailing
                // dot as in "jan." is removed first.
                var name = match.Groups["m"].Value.ToLowerInvariant().TrimEnd('.');
                if (name.StartsWith("jan", StringComparison.Ordinal)) month = 1;
                else if (name.StartsWith("dec", StringComparison.Ordinal)) month = 12;
                else if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedMonth)) month = parsedMonth;

                if (match.Groups["y"].Success)
                {
                    var parsedYear = int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture);
                    // Two-digit years are taken as 20xx, so "31-12-24" gives 2024.
                    year = parsedYear < 100 ? 2000 + parsedYear : parsedYear;
                }

                kind = Dated;
            }

            if (kind is null) continue;

            var start = match.Index;
            var end = match.Index + match.Length;
            var first = words.FirstOrDefault(w => w.End > start) ?? words[0];
            var last = words.LastOrDefault(w => w.Start < end) ?? words[^1];

            labels.Add(new Label(kind, day, month, year, Regex.Replace(match.Value.Trim(), @"\s+", " "), start, end, first.Left, last.Right));
        }

        return labels;
    }

    // Every amount in a line, with a sign taken from a minus before or after it, or a debit/credit marker.
    private static List<Money> Amounts(List<Word> words)
    {
        var amounts = new List<Money>();

        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i];
            // Brackets, semicolons and colons around a figure are removed.
            var text = word.Text.Trim('(', ')', ';', ':');
            var negative = false;
            var left = word.Left;
            var start = word.Start;

            // A currency sign or a lone minus is read along with the figure after it.
            if ((text == "€" || text == "EUR") && i + 1 < words.Count) continue;
            if (text == "-" && i + 1 < words.Count) continue;

            if (i > 0 && words[i - 1].Text == "-") negative = true;
            // Covers "- € 12,00", where the minus stands two words back.
            if (i > 1 && (words[i - 1].Text == "€" || words[i - 1].Text == "EUR") && words[i - 2].Text == "-") negative = true;

            text = text.Replace("€", "").Replace("EUR", "");
            // Both the ASCII hyphen and the Unicode minus sign count as a leading minus.
            if (text.StartsWith('-') || text.StartsWith('−'))
            {
                negative = true;
                text = text[1..];
            }
            else if (text.StartsWith('+'))
            {
                text = text[1..];
            }

            // A trailing minus makes the figure negative. Text ending in ",-" keeps its dash and
            // is left to AmountReader.
            if (text.EndsWith('-') && text.Length > 1 && !text.EndsWith(",-", StringComparison.Ordinal))
            {
                negative = true;
                text = text[..^1];
            }

            // A D or C suffix decides the sign by itself, so a trailing C overrides an earlier
            // minus.
            var marked = Regex.Match(text, @"^(?<n>[\d.,]+?)(?<s>D|C|Db|Cr|DB|CR)$");
            if (marked.Success)
            {
                text = marked.Groups["n"].Value;
                negative = marked.Groups["s"].Value.StartsWith('D');
            }

            // When AmountReader.Parse yields nothing or reports the text invalid, the word is not
            // an amount.
            if (AmountReader.Parse(text) is not { } parsed) continue;
            var (value, valid, _) = parsed;
            if (!valid) continue;

            var right = word.Right;
            // A following sign word is consumed: it widens the figure's span and is skipped. "af",
            // "d", "db", "debet" and "-" make it negative, while "bij", "c", "cr", "credit" and
            // "+" cannot undo an earlier minus because of |=.
            if (i + 1 < words.Count && Regex.IsMatch(words[i + 1].Text, @"^(?i:af|bij|d|c|db|cr|debet|credit|-|\+)$"))
            {
                var sign = words[i + 1].Text.ToLowerInvariant();
                negative |= sign is "af" or "d" or "db" or "debet" or "-";
                right = words[i + 1].Right;
                i++;
            }

            amounts.Add(new Money(negative ? -value : value, start, left, right));
        }

        return amounts;
    }

    // Beginning and ending balances by their names; a date after the label makes it a dated one.
    [GeneratedRegex(@"(?i)(?<![\p{L}])(?<k>oude\s+stand|nieuwe\s+stand|begin\s?saldo|eind\s?saldo|openingssaldo|aanvangssaldo|vorig\s+saldo|saldo\s+vorig|nieuw\s+saldo|slotsaldo|beginstand|eindstand|saldo|stand)(?![\p{L}])(?:\s*(?:per|op|d\.\s?d\.|dd)?\s*(?<d>[0-3]?\d)(?:\s*[-./]\s*(?<m>0?1|12)(?![\d])|\s+(?<m>januari|jan\.?|december|dec\.?))(?:\s*[-./ ]\s*(?<y>(?:19|20)\d{2}|\d{2}(?![\d,.])))?)?")]
    private static partial Regex LabelPattern();

    // Same labels, plus the value words ("Waarde", "Marktwaarde", "totale waarde") a table may be headed by.
    [GeneratedRegex(@"(?i)(?<![\p{L}])(?<k>oude\s+stand|nieuwe\s+stand|begin\s?saldo|eind\s?saldo|openingssaldo|aanvangssaldo|vorig\s+saldo|saldo\s+vorig|nieuw\s+saldo|slotsaldo|beginstand|eindstand|saldo|stand|totale\s+waarde|portefeuillewaarde|marktwaarde|waarde)(?![\p{L}])(?:\s*(?:per|op|d\.\s?d\.|dd)?\s*(?<d>[0-3]?\d)(?:\s*[-./]\s*(?<m>0?1|12)(?![\d])|\s+(?<m>januari|jan\.?|december|dec\.?))(?:\s*[-./ ]\s*(?<y>(?:19|20)\d{2}|\d{2}(?![\d,.])))?)?")]
    private static partial Regex ValueLabelPattern();

    /// <summary>
    /// Matches a full date range such as "01-01-2025 t/m 31-12-2025", with t/m, tot, tot en met or
    /// a dash between.
    /// </summary>
    [GeneratedRegex(@"(?i)(?<d1>[0-3]?\d)[-./](?<m1>[01]?\d)[-./](?:19|20)\d{2}\s*(?:t/m|t\.m\.|tot en met|tot|-|–)\s*(?<d2>[0-3]?\d)[-./](?<m2>[01]?\d)[-./](?:19|20)\d{2}")]
    private static partial Regex PeriodPattern();

    /// <summary>
    /// Compared against the lowercased, space-collapsed key from the label patterns.
    /// </summary>
    private static readonly string[] OpeningWords = { "oude stand", "beginsaldo", "begin saldo", "openingssaldo", "aanvangssaldo", "vorig saldo", "saldo vorig", "beginstand" };
    private static readonly string[] ClosingWords = { "nieuwe stand", "eindsaldo", "eind saldo", "nieuw saldo", "slotsaldo", "eindstand" };

    /// <summary>
    /// Two letters, two digits, then groups of up to four letters or digits, with an optional space
    /// after each group.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\d{2} ?(?:[A-Z0-9]{4} ?){2,7}[A-Z0-9]{1,4}\b")]
    private static partial Regex IbanPattern();

    /// <summary>
    /// Per-account collector for Details; Set keeps the first value per key, and ToDetail reports a
    /// missing key as null.
    /// </summary>
    private sealed class Earned(string iban)
    {
        public string Iban { get; } = iban;
        public string Kind { get; set; }
        public Dictionary<string, decimal> Values { get; } = new(StringComparer.Ordinal);

        public void Set(string key, decimal value) => Values.TryAdd(key, value);

        public AccountDetail ToDetail() => new(Iban, Kind, Get(InterestKey), Get(DividendKey), Get(DividendTaxKey));
        private decimal? Get(string key) => Values.TryGetValue(key, out var value) ? value : null;
    }

    private sealed record Column(string Key, double Left, double Right);

    private sealed record DetailLabel(string Key, int Start, int End, double Left, double Right);

    /// <summary>
    /// Left and Right are layout positions used for column matching; Start and End are offsets into
    /// the joined line text used for same-line label matching.
    /// </summary>
    private sealed record Word(string Text, double Left, double Right, int Start, int End);

    private sealed record Label(string Kind, int? Day, int? Month, int? Year, string Text, int Start, int End, double Left, double Right);

    private sealed record Money(decimal Value, int Start, double Left, double Right);
}

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

public static partial class LearnedLayouts
{
    private static readonly string[] IncomeTax = ["income-tax-return", "income-tax-assessment", "provisional-assessment"];
    private static readonly string[] Employee = [
        "annual-statement",
        "payslip",
        "employment-contract"
    ];
    private static readonly string[] Personal = ["annual-statement", "payslip", "employment-contract", "pension-overview", "healthcare", "insurance-policy", "annuity-statement"];
    private static readonly string[] Addressed = ["kvk-extract", "income-tax-return", "income-tax-assessment", "provisional-assessment", "woz", "bank-statement", "financial-annual-overview"];
    private static readonly string[] Corporate = ["shareholder-register", "ubo-extract", "articles"];
    private static readonly string[] Accounts = ["bank-statement", "financial-annual-overview"];

    /// <summary>The fields that can be taught, each with the document types it applies to.
    /// Kind picks the reader; <c>text</c> is the value as printed.</summary>
    public static readonly IReadOnlyList<TeachField> Fields =
    [
        new("year", "year"),

        // Name and form.
        new("issuer", "text"),
        new("kvk", "kvk", ["kvk-extract", "annual-accounts", "vat-return", "corporate-tax",
                           "shareholder-register", "ubo-extract", "articles"]),
        new("statutory-name", "text", ["kvk-extract", "annual-accounts", "shareholder-register",
                                       "ubo-extract", "articles"]),
        new("trade-name", "text", ["kvk-extract"]),
        new("legal-form", "text", ["kvk-extract", "articles"]),
        new("address", "text", Addressed),
        new("postcode", "postcode", Addressed),
        new("city", "text", Addressed),
        new("founded", "date", ["kvk-extract"]),
        new("branch-number", "branch", ["kvk-extract"]),

        new("person-name", "text", ["kvk-extract", "annual-accounts", "shareholder-register", "ubo-extract"]),
        new("birth-date", "date", ["kvk-extract", "shareholder-register", "ubo-extract", .. IncomeTax, .. Personal]),
        new("function", "text", ["kvk-extract"]),
        new("authority", "text", ["kvk-extract"]),
        new("extract-date", "date", ["kvk-extract", "ubo-extract"]),

        // Income.
        new("taxpayer-name", "text", IncomeTax),
        new("partner-name", "text", IncomeTax),
        new("profit", "amount", ["income-tax-return", "income-tax-assessment"]),
        new("taxable-income", "amount", ["income-tax-return", "income-tax-assessment"]),
        new("amount-due", "amount", ["income-tax-assessment", "provisional-assessment", "vat-return", "corporate-tax"]),
        new("amount-refund", "amount", ["income-tax-assessment", "provisional-assessment", "vat-return", "corporate-tax"]),
        new("taxable-amount", "amount", ["corporate-tax"]),

        new("employee-name", "text", Employee),
        new("insured-name", "text", ["pension-overview", "healthcare", "insurance-policy", "annuity-statement"]),
        new("fiscal-wage", "amount", ["annual-statement"]),
        new("wage-tax", "amount", ["annual-statement"]),
        new("labour-credit", "amount", ["annual-statement"]),
        new("zvw-wage", "amount", ["annual-statement"]),
        new("zvw-contribution", "amount", ["annual-statement"]),
        new("wage-tax-number", "text", ["annual-statement", "payslip"]),
        new("net-pay", "amount", ["payslip"]),
        new("gross-pay", "amount", ["payslip", "employment-contract"]),
        new("tijdvak", "text", ["annual-statement", "payslip"]),

        new("account-holder", "text", [.. Accounts, "investment-statement", "mortgage-statement"]),
        new("iban", "iban", [.. Accounts, "investment-statement"]),
        new("account-kind", "text", ["financial-annual-overview"]),
        new("balance-jan1", "amount", Accounts),
        new("balance-dec31", "amount", Accounts),
        new("interest", "amount", ["financial-annual-overview"]),
        new("dividend", "amount", ["financial-annual-overview"]),
        new("balance-start", "amount", ["bank-statement"]),
        new("balance-end", "amount", ["bank-statement"]),

        new("owner-name", "text", ["woz"]),
        new("woz-value", "amount", ["woz"]),
        new("valuation-date", "text", ["woz"]),
        new("woz-year", "year", ["woz"]),
        new("interest-paid", "amount", ["mortgage-statement"]),
        new("debt", "amount", ["mortgage-statement"]),
        new("not-reimbursed", "amount", ["healthcare"]),
        new("value-jan1", "amount", ["investment-statement"]),
        new("debt-jan1", "amount", ["loan-statement"]),
        new("premium-paid", "amount", ["annuity-statement"]),
        new("policy-number", "text", ["insurance-policy", "healthcare", "annuity-statement"]),
        new("rent", "amount", ["rental-contract"]),
        new("value-dec31", "amount", ["investment-statement"]),
        new("dividend-tax", "amount", ["investment-statement", "financial-annual-overview"]),
        new("debt-dec31", "amount", ["loan-statement"]),

        new("vat", "text", ["vat-return"]),
        new("return-number", "text", ["vat-return"]),
        new("return-period", "period", ["vat-return"]),
        new("sent-date", "date", ["vat-return"]),

        new("total", "amount", ["invoice", "purchase-invoice", "sales-invoice"]),
        new("vat-amount", "amount", ["invoice", "purchase-invoice", "sales-invoice"]),
        new("invoice-number", "text", ["invoice", "purchase-invoice", "sales-invoice"]),
        new("invoice-date", "date", ["invoice", "purchase-invoice", "sales-invoice"]),

        new("date", "date", ["income-tax-assessment", "provisional-assessment", "corporate-tax", .. DocumentTypes.AllowanceLetters]),
        new("allowance-kind", "text", DocumentTypes.AllowanceLetters),
        new("amount-month", "amount", DocumentTypes.AllowanceLetters),
        new("amount-year", "amount", DocumentTypes.AllowanceLetters),
        new("amount-repay", "amount", ["allowance-recovery"]),
    ];


    /// <summary>
    /// Month names, short filler words and salutations are printed on almost any letter, so they
    /// would make unrelated senders look alike; they are kept out of the letterhead words.
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
    {
        "januari","februari","maart","april","mei","juni","juli","augustus","september","oktober","november","december",
        "van","het","een","der","den","voor","met","bij","per","over","naar","uit","the","and",
        "pagina","page","datum","dhr","mevr","heer","mevrouw","aan","uw","ons","onze"
    };

    /// <summary>Minimum share of anchor tokens that must appear on the printed page.</summary>
    public const int MinMatch = 60;

    /// <summary>
    /// A null type or "other" returns every field, and so does a field with no types listed, so an
    /// unclassified document can still be taught anything.
    /// </summary>
    public static IReadOnlyList<TeachField> FieldsFor(string type)
        => Fields.Where(f => f.Types is null or { Count: 0 } || type == null || type == "other" || f.Types.Contains(type)).ToList();

    /// <summary>Looks a field up by key among these fields, then among the identity document
    /// fields.</summary>
    public static TeachField Field(string key) => Fields.FirstOrDefault(f => f.Key == key) ?? IdLayouts.Field(key);

    /// <summary>How well a page's fingerprint agrees with a learned layout's anchors, 0 to 100:
    /// the share of the layout's ids and letterhead words that the page carries. A layout with no
    /// anchors matches nothing.</summary>
    public static int Match(IReadOnlyList<string> layoutIds, IReadOnlyList<string> layoutHeader,
        IReadOnlyList<string> ids, IReadOnlyList<string> header)
    {
        var anchors = layoutIds.Concat(layoutHeader).Distinct(StringComparer.Ordinal).ToList();
        if (anchors.Count == 0) return 0;
        var page = ids.Concat(header).ToHashSet(StringComparer.Ordinal);
        return (int)Math.Round(anchors.Count(page.Contains) * 100.0 / anchors.Count);
    }

    /// <summary>Fingerprints a page set: the identifiers found in its text and the words of its
    /// letterhead.</summary>
    public static (List<string> Ids, List<string> Header) Fingerprint(
        string text, IReadOnlyList<PageBoxes>? boxes = null, string ownKvk = null)
    {
        var ids = new List<string>();
        foreach (Match m in LoonheffingenPattern().Matches(text))
            ids.Add("lh:" + m.Value.ToUpperInvariant());
        // The customer's own chamber number appears on documents from many senders, so it is left
        // out; only the other party's number identifies the layout.
        foreach (Match m in KvkPattern().Matches(text))
            if (m.Groups[1].Value != ownKvk) ids.Add("kvk:" + m.Groups[1].Value);
        foreach (Match m in IbanPattern().Matches(text))
        {
            var iban = m.Value.Replace(" ", "").ToUpperInvariant();
            // The four characters after the country code and check digits are kept, so the
            // fingerprint names the bank rather than the account: "NL91ABCD0123456789" gives
            // "bank:ABCD".
            if (DocumentTypes.IsValidIban(iban)) ids.Add("bank:" + iban[4..8]);
        }
        var municipality = GemeentePattern().Match(text);
        if (municipality.Success) ids.Add("gemeente:" + DocumentClassifier.Normalize(municipality.Groups[1].Value));

        var header = HeaderWords(text, boxes);
        // Duplicates are removed before the cap of 20, so a number repeated on every page uses up
        // one slot only.
        return (ids.Distinct().Take(20).ToList(), header);
    }

    /// <summary>The letterhead given to the matcher. A scan keeps its words and positions, so the
    /// top of the first page is the letterhead; a converted page keeps only text, so its first
    /// lines stand in. Words that say nothing are set aside on both sides.</summary>
    private static List<string> HeaderWords(string text, IReadOnlyList<PageBoxes>? boxes)
    {
        IEnumerable<string> raw;
        // A scan with word boxes uses the words whose top lies above 0.22 on the first page; text
        // without boxes uses its first eight non-blank lines instead.
        if (boxes is { Count: > 0 } && boxes[0].Words.Count > 0)
            raw = boxes[0].Words.Where(w => w.Y < 0.22).Select(w => w.Text);
        else
            raw = text.Split('\n').Where(l => l.Trim().Length > 0).Take(8);
        // Only letter-only words of three or more letters are kept, at most 40, so numbers, dates
        // and initials never enter the letterhead.
        return raw.SelectMany(t => DocumentClassifier.Normalize(t).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(w => w.Length >= 3 && w.All(char.IsLetter) && !Common.Contains(w))
            .Distinct().Take(40).ToList();
    }

    /// <summary>Builds the rule from the value's words on the page and the words that name it.
    /// With no label the value keeps a rule of its own; without a value there is nothing
    /// to learn.</summary>
    public static TemplateField Learn(string key, PageBoxes page,
        IReadOnlyList<int> valueWords, IReadOnlyList<int> labelWords)
    {
        // Indexes outside the page are dropped and duplicates removed. Sorting by the printed
        // lines, then X, puts the words in reading order whatever order they were picked in.
        var order = page.Lines().SelectMany(l => l).Select((i, n) => (i, n))
            .GroupBy(p => p.i).ToDictionary(g => g.Key, g => g.First().n);
        var value = valueWords.Where(i => i >= 0 && i < page.Words.Count).Distinct()
            .OrderBy(i => order.GetValueOrDefault(i, int.MaxValue)).ThenBy(i => page.Words[i].Middle).ThenBy(i => page.Words[i].X)
            .Select(i => page.Words[i]).ToList();
        if (value.Count == 0) return null;
        var box = Union(value);

        var labels = labelWords.Count > 0
            ? labelWords.Where(i => i >= 0 && i < page.Words.Count).Distinct()
                .OrderBy(i => order.GetValueOrDefault(i, int.MaxValue)).ThenBy(i => page.Words[i].Middle).ThenBy(i => page.Words[i].X)
                .Select(i => page.Words[i]).ToList()
            : AutoLabel(page, value);
        var text = AnchorText(labels);

        // With no caption there is nothing to search for, so the rule stores only the page and the
        // value's box, and is read by position alone.
        if (text.Length == 0)
            return new TemplateField(key, "", "place", page.Number, box.X, box.Y, box.W, 0, 0, value.Count);

        var label = Union(labels);
        // Same line, the value to the right. Below the line otherwise: forms print the value
        // underneath its caption.
        return Math.Abs(label.Middle - box.Middle) < Math.Max(label.H, box.H) * 0.6 && box.X >= label.X
            ? new TemplateField(key, text, "right", page.Number, box.X, box.Y, box.W, box.X - label.Right, 0, value.Count)
            : new TemplateField(key, text, "below", page.Number, box.X, box.Y, box.W, box.X - label.X, box.Y - label.Y, value.Count);
    }

    /// <summary>Finds a caption when none was chosen: the words left of the value on its line, or
    /// the words above it within two lines. The words on the left win when they are close enough
    /// or nothing is above.</summary>
    private static List<BoxWord> AutoLabel(PageBoxes page, List<BoxWord> value)
    {
        // Largest gap at which a caption on the value's own line still wins over one above it.
        const double GapMax = 0.12;
        var first = value[0];
        var lines = page.Lines();
        var lineOf = lines.FirstOrDefault(l => l.Any(i => page.Words[i] == first));
        IReadOnlyList<BoxWord> found;

        if (lineOf is not null)
        {
            // The words are walked from the one nearest the value outwards. Inserting at the front
            // keeps the caption in reading order.
            var words = lineOf.Select(i => page.Words[i]).Where(w => w.Right <= first.X + 0.001 && !value.Contains(w)).Reverse();
            var head = new List<BoxWord>();
            foreach (var w in words)
            {
                // A figure ends the caption, so an earlier value on the same line is never taken
                // as part of this value's label.
                if (IsFigure(w.Text)) break;                       // a date, an amount, a number
                if (head.Count >= 6) break;
                head.Insert(0, w);
            }
            var index = lines.ToList().FindIndex(l => l == lineOf);
            var box = Union(value);
            IReadOnlyList<BoxWord> above = null;
            // Only the two lines above are tried, nearest first. A word counts when it overlaps
            // the value's width, with 0.02 of slack on each side.
            for (var k = index - 1; k >= Math.Max(0, index - 2) && above is null; k--)
            {
                var l = lines[k].Select(i => page.Words[i]).Where(w => w.Right > box.X - 0.02 && w.X < box.Right + 0.02 && !IsFigure(w.Text)).ToList();
                if (AnchorText(l).Length > 0) above = l;
            }
            // `head` cannot be empty here, because its anchor text is not empty. `head[^1]` is the
            // caption word nearest the value.
            if (AnchorText(head).Length > 0 && (above is null || box.X - head[^1].Right < GapMax)) found = head;
            else if (above is not null) found = above;
            else found = [];
        }
        else found = [];

        return found.ToList();
    }

    /// <summary>Only the words that carry a name go into the anchor: a colon is no part of a
    /// caption, an amount or a date is not one.</summary>
    private static string AnchorText(IEnumerable<BoxWord> words)
    {
        // Words are split after normalising, so a word that normalises to several tokens adds each
        // of them. Tokens with any digit are dropped; these are the same rules FindAnchor uses, so
        // a learned anchor can be found again.
        var words2 = words.SelectMany(w => DocumentClassifier.Normalize(w.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(t => t.Any(char.IsLetter) && !t.Any(char.IsDigit));
        var s = string.Join(" ", words2).Trim();
        // Anchors are cut to 80 characters.
        return s.Length <= 80 ? s : s[..80];   // a caption, not a paragraph
    }

    /// <summary>
    /// A figure has a digit and no more than two letters. "12-03-2024" and "€1.234,56" count as
    /// figures; "abc1" does not.
    /// </summary>
    private static bool IsFigure(string text)
        => text.Any(char.IsDigit) && text.Count(char.IsLetter) <= 2;

    /// <summary>
    /// This is the bounding box of the words. Min and Max throw on an empty list, so callers must
    /// pass at least one word; Learn does, because a non-empty anchor means some label word was
    /// found.
    /// </summary>
    internal static BoxWord Union(IReadOnlyList<BoxWord> words)
    {
        var x = words.Min(w => w.X); var y = words.Min(w => w.Y);
        return new BoxWord("", x, y, words.Max(w => w.Right) - x, words.Max(w => w.Bottom) - y);
    }

    /// <summary>The text the selection covers where it coincides with printed lines, in page
    /// order.</summary>
    public static List<string> SelectedText(PageBoxes page, IEnumerable<int> indexes)
    {
        var wanted = indexes.Where(i => i >= 0 && i < page.Words.Count).ToHashSet();
        return page.Lines().SelectMany(l => l).Where(wanted.Contains)
            .Select(i => page.Words[i].Text).ToList();
    }

    /// <summary>Reads a value of the field's kind from the given words.</summary>
    public static string ValueOf(TeachField field, IEnumerable<string> words)
    {
        var text = string.Join(" ", words).Trim();
        // Identity document fields are read by their own reader, keyed on the kind.
        if (IdLayouts.Field(field.Key) is not null) return IdLayouts.ValueOf(field.Kind, text);
        // A return number is kept masked.
        if (field.Key == "return-number") return DocumentTypes.MaskReturnNumber(text.Length > 120 ? text[..120] : text);
        switch (field.Kind)
        {
            case "amount":
                // A dash or equals sign after the comma stands for zero cents; it becomes ",00"
                // before reading so it is not taken for a sign.
                text = Regex.Replace(text, @"(?<=\d)\s*,\s*([-=–—]{1,2})\s*$", ",$1", RegexOptions.None, TimeSpan.FromSeconds(1));
                if (Regex.IsMatch(text, @"\d,[-=–—]{1,2}$", RegexOptions.None, TimeSpan.FromSeconds(1))) text = Regex.Replace(text, @",[-=–—]{1,2}$", ",00", RegexOptions.None, TimeSpan.FromSeconds(1));
                // Sign written the way the form puts it: a minus, or af/db behind it.
                var trimmed = text.Replace("€", " ").Replace("EUR", " ", StringComparison.OrdinalIgnoreCase).Trim();
                // A minus sign at either end, or af, d, db or debet at the end, makes the amount
                // negative.
                var negative = trimmed.EndsWith('-') || trimmed.StartsWith('-') || Regex.IsMatch(trimmed, @"(?i)\b(af|d|db|debet)$", RegexOptions.None, TimeSpan.FromSeconds(1));
                // Both debit and credit markers are stripped. Only the debit markers change the
                // sign, so "500,00 cr" stays positive.
                var core = Regex.Replace(trimmed, @"(?i)\b(af|bij|d|c|db|cr|debet|credit)$", "", RegexOptions.None, TimeSpan.FromSeconds(1)).Trim().Trim('-', '+').Trim();
                var parsed = AmountReader.Parse(core.Replace(" ", ""));
                return parsed is { } amount ? AmountReader.Format(negative ? -amount.Value : amount.Value) : null;
            case "period":
                return DocumentTypes.PeriodValue(text);
            case "year":
                var y = YearPattern().Match(text);
                return y.Success ? y.Value : null;
            case "kvk":
                // Spaces and dots are removed first, so "1234 5678" reads as 12345678. Eight
                // digits inside a longer run of digits are not taken.
                var kvk = Regex.Match(text.Replace(" ", "").Replace(".", ""), @"(?<!\d)\d{8}(?!\d)", RegexOptions.None, TimeSpan.FromSeconds(1));
                return kvk.Success ? kvk.Value : null;
            case "branch":
                var branch = Regex.Match(text.Replace(" ", "").Replace(".", ""), @"(?<!\d)\d{12}(?!\d)", RegexOptions.None, TimeSpan.FromSeconds(1));
                return branch.Success ? branch.Value : null;
            case "postcode":
                var pc = Regex.Match(text, @"\b([1-9]\d{3})\s?([A-Za-z]{2})\b", RegexOptions.None, TimeSpan.FromSeconds(1));
                return pc.Success ? pc.Groups[1].Value + " " + pc.Groups[2].Value.ToUpperInvariant() : null;
            case "date":
                // Both numeric dates and Dutch month names are accepted, and every date comes out
                // as dd-MM-yyyy: "3 maart 2024" gives "03-03-2024".
                var d = Regex.Match(text, @"\b\d{1,2}[-./]\d{1,2}[-./]\d{4}\b|\b\d{1,2} \p{L}{3,10}\.? \d{4}\b", RegexOptions.None, TimeSpan.FromSeconds(1));
                return d.Success && DateOnly.TryParseExact(d.Value,
                    ["d-M-yyyy", "d'/'M'/'yyyy", "d.M.yyyy", "d MMMM yyyy", "d MMM yyyy", "d MMM. yyyy"],
                    CultureInfo.GetCultureInfo("nl-NL"), DateTimeStyles.None, out var dt)
                    ? dt.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : null;
            case "iban":
                var iban = Regex.Match(text.Replace(" ", "").ToUpperInvariant(), @"[A-Z]{2}\d{2}[A-Z0-9]{10,30}", RegexOptions.None, TimeSpan.FromSeconds(1));
                return iban.Success && DocumentTypes.IsValidIban(iban.Value)
                    ? string.Join(" ", iban.Value.Chunk(4).Select(c => new string(c)))
                    : null;
            // Plain text is returned as printed, cut to 120 characters; empty text gives null.
            default: return text.Length == 0 ? null : text.Length <= 120 ? text : text[..120];
        }
    }

    /// <summary>Reads a confirmed template against the document. Each field carries its own rule,
    /// so a mistake shows against the field it belongs to and what the rest found is not lost.</summary>
    public static LearnedRead Read(IReadOnlyList<TemplateField> fields, IReadOnlyList<PageBoxes> pages)
    {
        var facts = new Dictionary<string, string>(StringComparer.Ordinal);
        int? year = null;
        var matched = new List<string>();
        foreach (var rule in fields)
        {
            var field = Field(rule.Key);
            // A rule whose key no longer matches a known field is skipped; the other fields are
            // still read.
            if (field is null) continue;                      // removed since; skipped, not fatal
            var value = ReadOne(rule, field, pages);
            if (value is null) continue;
            matched.Add(rule.Key);
            // The "year" key resolves to the year field of this class, whose reader returns only a
            // four-digit match. The parse therefore gets digits.
            if (rule.Key == "year") year = int.Parse(value, CultureInfo.InvariantCulture);
            else facts[rule.Key] = value;
        }
        return new(facts, year, matched);
    }

    /// <summary>Reads the fields, then the repeating blocks; the first block of each kind adds the
    /// facts the fields did not find.</summary>
    public static LearnedRead Read(IReadOnlyList<TemplateField> fields, IReadOnlyList<PageBoxes> pages,
                                   IReadOnlyList<TemplateBlock> blocks)
    {
        var read = Read(fields, pages);
        if (blocks.Count == 0) return read;
        var reads = RepeatingBlocks.Read(blocks, pages);
        // First block of each kind supplies a fact the confirmed rule did not already find: the
        // grid carries the rows and positions, the rule names what they are.
        var matched = read.Keys.ToList();
        // Only the first block of each kind is used, and TryAdd leaves the values the field rules
        // found in place. A year from a block is never taken.
        foreach (var block in reads.GroupBy(b => b.Kind).Select(g => g.First()))
            foreach (var (key, value) in block.Values)
                if (key != "year" && read.Facts.TryAdd(key, value)) matched.Add(key);
        return new(read.Facts, read.Year, matched) { Blocks = reads };
    }

    internal static string ReadOne(TemplateField rule, TeachField field, IReadOnlyList<PageBoxes> pages)
    {
        if (rule.Where == "absent") return null;
        // The page the rule was learned on is tried first, then the others in page order. Region
        // rules and place rules only read their own page.
        foreach (var page in pages.OrderBy(p => p.Number == rule.Page ? 0 : 1).ThenBy(p => p.Number))
        {
            if (page.Words.Count == 0) continue;
            var lines = page.Lines();

            if (rule.Where == "region")
            {
                if (page.Number != rule.Page) continue;
                // The words inside the region, in the order printed.
                var words = lines.SelectMany(l => l)
                    .Where(i => { var p = page.Words[i]; var mid = p.X + p.W/2; return mid >= rule.X-0.01 && mid <= rule.X+rule.W+0.01 && p.Middle >= rule.Y-0.01 && p.Middle <= rule.Y+rule.H+0.01; })
                    .Select(i => page.Words[i].Text).ToList();
                if (words.Count == 0) continue;
                var candidate = ValueOf(field, words);
                if (candidate is not null) return candidate;
                continue;
            }

            if (rule.Anchor.Length == 0)
            {
                if (page.Number != rule.Page) continue;
                // No words were at hand when the value was pointed at — the rule reads the field by
                // the value's own line and position alone.
                var line = lines.OrderBy(l => Math.Abs(page.Words[l[0]].Y - rule.Y)).FirstOrDefault(l => Math.Abs(page.Words[l[0]].Y - rule.Y) < 0.03);
                if (line is null) continue;
                var taken = Take(field, rule, page, line.Where(i => page.Words[i].Right > rule.X - 0.02).ToList(), rule.X);
                if (taken is not null) return taken;
                continue;
            }

            // Each occurrence of the anchor is tried in turn, so a caption repeated on the page
            // falls through to the next one when no value is found.
            foreach (var (lineIndex, from, to) in FindAnchor(page, lines, rule.Anchor))
            {
                var anchor = Union(Enumerable.Range(from, to - from + 1).Select(k => page.Words[lines[lineIndex][k]]).ToList());
                if (rule.Where == "right")
                {
                    // Only the words after the anchor's last word on the same line are considered.
                    // The value is expected at the learned gap from the anchor's right edge.
                    var right = lines[lineIndex].Skip(to + 1).ToList();
                    var taken = Take(field, rule, page, right, anchor.Right + rule.Dx);
                    if (taken is not null) return taken;
                    continue;
                }
                var expectX = anchor.X + rule.Dx;
                var expectY = anchor.Y + rule.Dy;
                // The value is looked for in the six lines after the anchor, the line nearest the
                // expected Y first. The search window is at least 0.05 wide plus slack, so a value
                // learned as one short word still fits.
                foreach (var l in lines.Skip(lineIndex + 1).Take(6).OrderBy(l => Math.Abs(page.Words[l[0]].Y - expectY)))
                {
                    var words = l.Where(i => page.Words[i].Right > expectX - 0.04
                        && page.Words[i].X < expectX + Math.Max(rule.W, 0.05) + 0.06).ToList();
                    var taken = Take(field, rule, page, words, expectX);
                    if (taken is not null) return taken;
                }
            }
        }
        return null;
    }

    /// <summary>Every place where the anchor's words follow one another on one line: the line and
    /// the first and last word it spans.</summary>
    internal static IEnumerable<(int Line, int From, int To)> FindAnchor(PageBoxes page, IReadOnlyList<IReadOnlyList<int>> lines, string anchor)
    {
        var target = anchor.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var li = 0; li < lines.Count; li++)
        {
            // Each token keeps the index of the word it came from, so a match maps back to the
            // first and last word on the line.
            var tokens = new List<(string N, int I)>();
            for (var k = 0; k < lines[li].Count; k++)
                foreach (var n in DocumentClassifier.Normalize(page.Words[lines[li][k]].Text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (n.Any(char.IsLetter) && !n.Any(char.IsDigit)) tokens.Add((n, k));
            for (var s = 0; s + target.Length <= tokens.Count; s++)
                if (target.Select((t, j) => tokens[s + j].N == t).All(b => b))
                    yield return (li, tokens[s].I, tokens[s + target.Length - 1].I);
        }
    }

    private static string Take(TeachField field, TemplateField rule, PageBoxes page, IReadOnlyList<int> candidates, double expectX)
    {
        // How many words one value may span, by kind.
        var windowMax = field.Kind switch { "text" => Math.Max(1, rule.Words), "iban" => 6, "period" => Math.Clamp(rule.Words, 3, 8), _ => 3 };
        var found = new List<(double D, string V)>();
        for (var start = 0; start < candidates.Count; start++)
        {
            var window = Math.Min(windowMax, candidates.Count - start);
            // Longest spans are tried first and the first readable span at a start wins. Among all
            // the starts, the one closest to the expected X is returned.
            for (var length = window; length >= 1; length--)
            {
                var words = candidates.Skip(start).Take(length).Select(i => page.Words[i].Text).ToList();
                // `amount` = value + trailing debet/credit.
                if (field.Kind == "amount" && words.Count > 1 && !words.Skip(1).All(w => w.Length is <= 4 || w.Any(char.IsDigit))) continue;
                var value = ValueOf(field, words);
                if (value is null) continue;
                found.Add((Math.Abs(page.Words[candidates[start]].X - expectX), value));
                break;
            }
        }
        return found.Count > 0 ? found.OrderBy(o => o.D).First().V : null;
    }

    public static List<T> ParseJson<T>(string json)
    {
        // Null, empty or malformed JSON gives an empty list, never an exception.
        if (string.IsNullOrEmpty(json)) return [];
        try { return JsonSerializer.Deserialize<List<T>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Each pattern has a timeout of 1000 ms.
    /// </summary>
    [GeneratedRegex(@"\b\d{9}\s?L\s?\d{2}\b", RegexOptions.IgnoreCase, 1000)] private static partial Regex LoonheffingenPattern();
    [GeneratedRegex(@"(?i)\b(?:kvk|kamer van koophandel|kvk-nummer|kvk nr\.?|kvk-nr\.?)\s*:?\s*(?:nummer\s*:?\s*)?(\d{8})\b", RegexOptions.None, 1000)] private static partial Regex KvkPattern();
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}\s?[A-Z]{4}(?:\s?\d){10}\b", RegexOptions.IgnoreCase, 1000)] private static partial Regex IbanPattern();
    [GeneratedRegex(@"(?im)^\s*gemeente\s+([A-Za-zÀ-ſ' \-]{2,40}?)\s*$", RegexOptions.None, 1000)] private static partial Regex GemeentePattern();
    [GeneratedRegex(@"\b(?:19|20)\d{2}\b", RegexOptions.None, 1000)] private static partial Regex YearPattern();
}

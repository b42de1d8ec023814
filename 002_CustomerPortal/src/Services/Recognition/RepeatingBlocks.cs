using System.Text.Json;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Named lists that hold several taught records — the persons list, the locations, and the
/// accounts. One field is taught per part of a record, never per record.
///
/// A list is found again by its heading, or for accounts by the IBAN that opens each one, and is
/// read record by record at the learned offsets, down to the next record's start or, where the
/// list runs past the page's end, on to the top of the following page.
/// </summary>
public static class RepeatingBlocks
{
    public const string Persons = "persons";
    public const string Locations = "locations";

    /// <summary>The accounts, each opened by its IBAN.</summary>
    public const string Accounts = "accounts";

    /// <summary>The anchor of an account list, which is lined on each account's IBAN.</summary>
    public const string IbanAnchor = "@iban";

    /// <summary>The most records read from one document.</summary>
    public const int MaxBlocks = 40;

    public static readonly IReadOnlyDictionary<string, string[]> Keys =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [Persons] = ["person-name", "birth-date", "function", "authority"],
            [Locations] = ["branch-number", "trade-name", "address", "postcode", "city"],
            [Accounts] = ["iban", "account-kind", "balance-jan1", "balance-dec31", "interest", "dividend", "dividend-tax"]
        };

    private const int MaxAnchorWords = 6;

    /// <summary>A list reaching below this runs on to the next page.</summary>
    private const double PageEnd = 0.97;

    /// <summary>Room at the top of a following page where a list that ran across continues.</summary>
    private const double HeaderRoom = 0.15;

    /// <summary>How far off the learned column an IBAN may start.</summary>
    private const double IbanColumn = 0.20;

    public static bool IsKind(string kind) => kind is not null && Keys.ContainsKey(kind);

    /// <summary>The list kinds whose first part is among the taught fields.</summary>
    public static IReadOnlyList<string> Offered(IEnumerable<TeachField> fields)
    {
        var keys = fields.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        return [.. Keys.Where(k => keys.Contains(k.Value[0])).Select(k => k.Key)];
    }

    public static string? KindOf(string key) => Keys.Where(k => k.Value.Contains(key)).Select(k => k.Key).FirstOrDefault();

    /// <summary>The value a record is recognised by.</summary>
    public static string? Primary(TemplateBlock block) => Keys.TryGetValue(block.Kind, out var keys)
        ? keys.FirstOrDefault(k => block.Fields.Any(f => f.Key == k))
        : null;

    /// <summary>The records list is lined on the page most of its own columns sit on.</summary>
    public static TemplateBlock? Learn(string kind, IReadOnlyList<PageBoxes> pages, IReadOnlyList<TemplateField> fields)
    {
        if (!Keys.TryGetValue(kind, out var keys)) return null;
        var mine = fields.Where(f => keys.Contains(f.Key) && f.Where != "region").ToList();
        if (mine.Count == 0) return null;
        if (kind == Accounts) return LearnAccounts(pages, mine);
        // The list is learned on the page holding most of its fields. On a tie, the lowest page
        // number wins.
        var pageNumber = mine.GroupBy(f => f.Page).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
        var page = pages.FirstOrDefault(p => p.Number == pageNumber);
        if (page is null || page.Words.Count == 0) return null;
        mine = mine.Where(f => f.Page == pageNumber).ToList();

        var lines = page.Lines();
        // The list's top learned box, and the label it was anchored on where it has one.
        var top = mine.OrderBy(f => f.Y).ThenBy(f => f.X).First();
        var lineHeight = page.Words.Average(w => w.H);
        int? labelLine = null;
        int labelEnd = -1;
        // Of the lines the anchor reads on, the one nearest the learned box is the label.
        if (top.Anchor.Length > 0)
        {
            var best = double.MaxValue;
            foreach (var (li, first, last) in LearnedLayouts.FindAnchor(page, lines, top.Anchor))
            {
                var line = LearnedLayouts.Union([.. Enumerable.Range(first, last - first + 1).Select(k => page.Words[lines[li][k]])]);
                // A label right of its value is measured from its right edge, any other from its left edge and offset.
                var distance = top.Where == "right"
                    ? Math.Abs(line.Right + top.Dx - top.X) + Math.Abs(line.Y - top.Y) * 2
                    : Math.Abs(line.X + top.Dx - top.X) + Math.Abs(line.Y + top.Dy - top.Y) * 2;
                if (distance >= best) continue;
                best = distance;
                labelLine = li;
                labelEnd = last;
            }
        }
        var label = labelLine ?? Enumerable.Range(0, lines.Count)
            .OrderBy(li => Math.Abs(LineTop(page, lines[li]) - top.Y)).FirstOrDefault();
        // This check sits after the fallback because FirstOrDefault yields 0 on an empty list. It
        // must come before any indexing into lines.
        if (lines.Count == 0) return null;

        string? heading = null;
        var start = label;
        // A heading line above the label is taken outright when no label was found. A heading
        // above a found label must stand on at least two lines of the document, so it can open
        // every record.
        if (label > 0 && HeadingOf(page, lines, label - 1, lineHeight) is { } above
            && (labelLine is null || Occurrences(pages, above) >= 2))
        {
            heading = above;
            start = label - 1;
        }
        else if (labelLine is { } onLabel)
        {
            // Otherwise the label's own leading words name the list.
            var tokens = LetterTokens(page, lines[onLabel]).TakeWhile(t => t.Index <= labelEnd).Select(t => t.Text).ToList();
            if (tokens.Count is > 0 and <= MaxAnchorWords)
                heading = string.Join(' ', tokens);
        }
        if (heading is null) return null;

        // The start line always has a letter token, since either the heading or the label tokens
        // were non-empty.
        var x = page.Words[lines[start][LetterTokens(page, lines[start])[0].Index]].X;
        var y = LineTop(page, lines[start]);
        // The record reaches 1.5 line heights below its lowest field. The height is kept at least
        // two line heights.
        var bottom = mine.Max(f => f.Y) + lineHeight * 1.5;
        var learned = mine.Select(f => f with
        {
            Page = pageNumber,
            Words = LearnedLayouts.Field(f.Key)?.Kind == "text" ? Math.Max(f.Words, 6) : f.Words
        }).OrderBy(f => Array.IndexOf(keys, f.Key)).ToList();
        return new TemplateBlock(kind, heading, pageNumber, x, y, Math.Max(lineHeight * 2, bottom - y), learned);
    }

    /// <summary>
    /// A learned list moved to where the newly taught parts of a record sit: the old fields not taught
    /// again are placed relative to the last record start above them, and the list is learned afresh.
    /// </summary>
    public static TemplateBlock? Extend(TemplateBlock old, IReadOnlyList<PageBoxes> pages,
        IReadOnlyList<TemplateField> taught)
    {
        var added = taught.Where(f => Keys[old.Kind].Contains(f.Key) && f.Where != "region").ToList();
        if (added.Count == 0) return null;
        var page = added.GroupBy(f => f.Page).OrderByDescending(g => g.Count()).First().Key;
        // The top of the newly taught record.
        var topY = added.Where(f => f.Page == page).Min(f => f.Y);
        // The same page's record starts, read by the columns the original record's boxes sit on.
        var starts = Starts(old.Anchor, pages, old.X).Where(s => s.Page == page && s.Y <= topY + Lead(old) + 0.005).ToList();
        // The fields the teach stepped past are in the teach in their new places, not again.
        var mine = starts.Count == 0 ? [] : old.Fields
            .Where(f => added.All(a => a.Key != f.Key))
            .Select(f => f with { Page = page, X = starts[^1].X + f.X - old.X, Y = starts[^1].Y + f.Y - old.Y }).ToList();
        return Learn(old.Kind, pages, [.. mine, .. added]);
    }

    /// <summary>
    /// Saves the list of a kind into the template — learned from the taught fields when more are
    /// wanted, dropped when not; the list's own fields then leave the template's plain fields.
    /// </summary>
    public static (TemplateBlock? block, string? error) Apply(RecognitionTemplate template, string kind,
        bool more, IReadOnlyList<PageBoxes> pages)
    {
        // An unknown kind is refused before anything is parsed, so the template is left unchanged
        // and the error is "kind".
        if (!IsKind(kind)) return (null, "kind");
        var blocks = LearnedLayouts.ParseJson<TemplateBlock>(template.BlocksJson);
        var fields = LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson);
        var current = blocks.FirstOrDefault(b => b.Kind == kind);
        TemplateBlock? block = null;
        if (more)
        {
            var mine = fields.Where(f => KindOf(f.Key) == kind && f.Where != "absent").ToList();
            block = current is null ? Learn(kind, pages, mine) : mine.Count == 0 ? current : Extend(current, pages, mine);
            // Nothing to learn from is "nothing"; a list whose anchor was not found is "anchor".
            if (block is null) return (null, current is null && (mine.Count == 0 ||
                kind == Accounts && mine.All(f => f.Key != "iban")) ? "nothing" : "anchor");
            // Once learned, the list's taught fields move into the block and leave the plain
            // fields. Fields marked "absent" stay where they are.
            fields = [.. fields.Where(f => KindOf(f.Key) != kind || f.Where == "absent")];
            blocks = [.. blocks.Where(b => b.Kind != kind), block];
        }
        else blocks = [.. blocks.Where(b => b.Kind != kind)];
        template.FieldsJson = JsonSerializer.Serialize(fields);
        // With no lists left, the column is cleared to null rather than holding an empty array.
        template.BlocksJson = blocks.Count == 0 ? null : JsonSerializer.Serialize(blocks);
        return (block, null);
    }

    private static string? HeadingOf(PageBoxes page, IReadOnlyList<IReadOnlyList<int>> lines, int index, double lineHeight)
    {
        var line = lines[index].Select(i => page.Words[i]).ToList();
        var below = lines[index + 1].Select(i => page.Words[i]).ToList();
        // A heading has one to four words, no digits and no colon. It sits within 2.5 line heights
        // above the next line, with its left edge within 0.12 of that line's. The line at index +
        // 1 always exists, because index is the label's line minus one.
        if (line.Count is > 4 or 0
            || line.Any(w => w.Text.Any(char.IsDigit) || w.Text.Contains(':'))
            || below.Min(w => w.Y) - line.Max(w => w.Bottom) > lineHeight * 2.5
            || Math.Abs(line[0].X - below[0].X) > 0.12) return null;
        var words = LetterTokens(page, lines[index]).Select(t => t.Text).ToList();
        // Every word must be a pure letter token. A word that normalises to several tokens or none
        // is rejected.
        return words.Count == line.Count && words.Count > 0 ? string.Join(' ', words) : null;
    }

    /// <summary>On how many lines of the document the same heading stands.</summary>
    private static int Occurrences(IReadOnlyList<PageBoxes> pages, string heading) =>
        pages.Sum(p => p.Lines().Count(l => string.Join(' ', LetterTokens(p, l).Select(t => t.Text)) == heading && l.Count <= 4));

    /// <summary>Reads every record of the learned lists; of several lists of one kind the first is read.</summary>
    public static List<BlockRead> Read(IReadOnlyList<TemplateBlock> blocks, IReadOnlyList<PageBoxes> pages)
    {
        var read = new List<BlockRead>();
        // Blocks with an unknown kind or no fields are skipped. Of duplicate kinds, only the first
        // is read.
        foreach (var block in blocks.Where(b => IsKind(b.Kind) && b.Fields.Count > 0).GroupBy(b => b.Kind).Select(g => g.First()))
        {
            var anchorKey = Primary(block);
            var accounts = block.Kind == Accounts;
            // Accounts need the IBAN plus one more part. Other lists need half their fields, at
            // least one; for example, five location fields need two.
            var need = accounts ? 2 : Math.Max(1, block.Fields.Count / 2);
            var starts = Starts(block.Anchor, pages, accounts ? block.X : null);
            var lead = Lead(block);
            for (var i = 0; i < starts.Count && read.Count < MaxBlocks; i++)
            {
                var (pageNumber, x, y) = starts[i];
                var page = pages.First(p => p.Number == pageNumber);
                // The record's extent: to the next record's start on the same page, else the learned height further down.
                var bottom = i + 1 < starts.Count && starts[i + 1].Page == pageNumber
                    ? starts[i + 1].Y - lead
                    : y + Math.Max(block.Height * 1.5, block.Height + 0.03);
                var tail = pages.OrderBy(p => p.Number).FirstOrDefault(p => p.Number > pageNumber);
                // A record runs on only when no later start is on its own page and a following
                // page exists. It must also either be followed by a start on that next page, or
                // reach below PageEnd.
                var across = !(i + 1 < starts.Count && starts[i + 1].Page == pageNumber) && tail is not null
                    && (i + 1 < starts.Count && starts[i + 1].Page == tail.Number || bottom > PageEnd);
                // The record's words: from its start to its bottom, or to the page's end where it runs on.
                var window = page with { Words = [.. page.Words.Where(w => w.Middle >= y - lead - 0.003 && w.Middle < (across ? 1.01 : bottom - 0.001))] };
                List<PageBoxes> pages2 = [window];
                if (across && tail is not null)
                {
                    // The part past the page end becomes room on the next page. For example, a
                    // bottom of 1.05 reads that page down to 0.05 + 0.15 = 0.20, unless a record
                    // start there cuts it earlier.
                    var continuation = Continuation(tail, i + 1 >= starts.Count ? null : starts[i + 1], bottom);
                    if (continuation is not null) pages2.Add(continuation);
                }
                var field = new Dictionary<string, string>(StringComparer.Ordinal);
                // The IBAN is taken from the start itself. The 0.002 tolerance matches only the
                // start found by IbanStarts, not the learned box.
                if (accounts && IbanAt(page, x, y) is { } iban)
                    field["iban"] = iban;
                foreach (var f in block.Fields)
                {
                    var learned = LearnedLayouts.Field(f.Key);
                    if (learned is null || accounts && f.Key == "iban") continue;
                    // Anchored fields find their own label. Positioned ones are shifted by this
                    // record's offset from the learned start.
                    var anchored = f.Anchor.Length > 0
                        ? f with { Page = pageNumber }
                        : f with { Page = pageNumber, X = x + f.X - block.X, Y = y + f.Y - block.Y };
                    var value = LearnedLayouts.ReadOne(anchored, learned, pages2);
                    if (value is not null) field[f.Key] = value;
                }
                // A record counts when it holds its primary value and enough of its parts.
                if (anchorKey is not null && field.ContainsKey(anchorKey) && field.Count >= need)
                    read.Add(new BlockRead(block.Kind, field) { Anchor = block.Anchor });
            }
        }
        return read;
    }

    /// <summary>The top of the following page a list runs on to — up to the next record's start where that page holds one.</summary>
    private static PageBoxes? Continuation(PageBoxes following, (int Page, double X, double Y)? nextStart, double bottom) =>
        following.Words.Count == 0 ? null : following with
        {
            Words =
            [
                .. following.Words.Where(w => w.Middle <
                    (nextStart is { } s && s.Page == following.Number ? s.Y : Math.Max(bottom - 1, 0) + HeaderRoom) - 0.001)
            ]
        };

    /// <summary>
    /// The starts of a list's records: every line that opens with the anchor's words. <c>@iban</c> starts a record at every
    /// IBAN instead, near the learned column when one is given.
    /// </summary>
    public static List<(int Page, double X, double Y)> Starts(string anchor, IReadOnlyList<PageBoxes> pages, double? x = null)
    {
        var key = anchor.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var read = new List<(int, double, double)>();
        if (anchor == IbanAnchor)
        {
            foreach (var page in pages.OrderBy(p => p.Number))
                read.AddRange(IbanStarts(page).Where(s => x is not { } column || Math.Abs(s.X - column) <= IbanColumn)
                    .Select(s => (page.Number, s.X, s.Top)));
            return read;
        }
        // An empty anchor starts no records.
        if (key.Length == 0) return read;
        foreach (var page in pages.OrderBy(p => p.Number))
        foreach (var line in page.Lines())
        {
            var tokens = LetterTokens(page, line);
            if (tokens.Count >= key.Length
                && key.Select((t, j) => tokens[j].Text == t).All(b => b))
                read.Add((page.Number, page.Words[line[tokens[0].Index]].X, LineTop(page, line)));
        }
        return read;
    }

    private static List<(string Text, int Index)> LetterTokens(PageBoxes page, IReadOnlyList<int> line)
    {
        var tokens = new List<(string, int)>();
        for (var i = 0; i < line.Count; i++)
            foreach (var t in DocumentClassifier.Normalize(page.Words[line[i]].Text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (t.Any(char.IsLetter) && !t.Any(char.IsDigit)) tokens.Add((t, i));
        return tokens;
    }

    private static double LineTop(PageBoxes page, IReadOnlyList<int> line) => line.Min(i => page.Words[i].Y);

    /// <summary>
    /// For IBAN lists, this is how far the highest field sits above the IBAN line, plus 0.002.
    /// Other lists have no lead.
    /// </summary>
    private static double Lead(TemplateBlock block) =>
        block.Anchor is IbanAnchor && block.Fields.Count > 0
            ? Math.Max(0, block.Y - block.Fields.Min(f => f.Y) + 0.002)
            : 0;

    /// <summary>
    /// The account list is lined on the IBAN nearest the taught one; fields anchored on a label on the IBAN's own line, or below
    /// a label above it, are placed by position instead.
    /// </summary>
    private static TemplateBlock? LearnAccounts(IReadOnlyList<PageBoxes> pages, List<TemplateField> mine)
    {
        var iban = mine.FirstOrDefault(f => f.Key == "iban");
        var page = iban is null ? null : pages.FirstOrDefault(p => p.Number == iban.Page);
        if (iban is null || page is null || page.Words.Count == 0) return null;
        var lineHeight = page.Words.Average(w => w.H);
        var ibans = IbanStarts(page);
        if (ibans.Count == 0) return null;
        // The IBAN nearest the taught box is chosen, with vertical distance weighted double. It is
        // rejected if more than two line heights away.
        var start = ibans.OrderBy(s => Math.Abs(s.Top - iban.Y) * 2 + Math.Abs(s.X - iban.X)).First();
        if (Math.Abs(start.Top - iban.Y) > lineHeight * 2) return null;
        var keys = Keys[Accounts];
        var fields = mine.Where(f => f.Page == iban.Page)
            .Select(f => f.Anchor.Length > 0 && (Math.Abs(f.Y - start.Top) < lineHeight * 0.6 || f.Where == "below" && f.Y - f.Dy < start.Top - lineHeight * 0.5)
                ? f with { Anchor = "", Where = "place", Dx = 0, Dy = 0 }
                : f).OrderBy(f => Array.IndexOf(keys, f.Key)).ToList();
        var bottom = fields.Max(f => f.Y) + lineHeight * 1.5;
        return new TemplateBlock(Accounts, IbanAnchor, iban.Page, start.X, start.Top,
            Math.Max(lineHeight * 2, bottom - start.Top), fields);
    }

    /// <summary>The IBANs on a page: a word opening with two letters and two digits, joined with the words after it on its line.</summary>
    private static List<(double X, double Top, string Text)> IbanStarts(PageBoxes page)
    {
        var starts = new List<(double, double, string)>();
        foreach (var line in page.Lines())
            for (var i = 0; i < line.Count; i++)
            {
                var word = page.Words[line[i]];
                // A leading "(" or ":" is ignored when testing the two letters and two digits.
                var head = word.Text.Trim().TrimStart('(', ':');
                if (head.Length < 4 || !char.IsLetter(head[0]) || !char.IsLetter(head[1]) || !char.IsDigit(head[2]) || !char.IsDigit(head[3])) continue;
                var text = new System.Text.StringBuilder();
                var marks = new List<int>();
                // Joining stops at 34 characters, or at a word with no letters or digits.
                for (var j = i; j < line.Count && text.Length < 34; j++)
                {
                    var part = new string(page.Words[line[j]].Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
                    if (part.Length == 0) break;
                    text.Append(part);
                    marks.Add(text.Length);
                }
                var joined = text.ToString();
                // The longest run of 15 to 34 characters, ending at a word's end, that validates as an IBAN is taken.
                for (var k = marks.Count - 1; k >= 0; k--)
                    if (marks[k] is >= 15 and <= 34 && DocumentTypes.IsValidIban(joined[..marks[k]]))
                    {
                        starts.Add((word.X, LineTop(page, line),
                            string.Join(' ', joined[..marks[k]].Chunk(4).Select(c => new string(c)))));
                        // The words consumed by the IBAN are skipped, so its tail cannot open
                        // another IBAN.
                        i += k;
                        break;
                    }
            }
        return starts;
    }

    /// <summary>The IBAN that starts at the given point.</summary>
    private static string? IbanAt(PageBoxes page, double x, double y) => IbanStarts(page)
        .Where(s => Math.Abs(s.Top - y) < 0.002 && Math.Abs(s.X - x) < 0.002)
        .Select(s => s.Text).FirstOrDefault();
}

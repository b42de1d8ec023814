using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Wwft;

/// Wherever a BSN stands on a scanned document, right or upside down, in either form
public static class BsnLocator
{
    /// Reach asked past a BSN label, in letter heights
    private const double LabelReachRight = 9, LabelReachDown = 2.6;

    /// The words a personal-number label can be written as
    private static readonly string[] Labels =
        ["persoonsnummer", "burgerservicenummer", "bsn", "personalno", "personalnumber", "persnr", "sofinummer"];

    /// The number and the machine-readable zone found on every line, plus every place a personal-number label
    /// is written with a wide reach behind it, each grown by a quarter of a line on every side
    public static List<RedactBox> Find(PageBoxes? page)
    {
        // An empty list comes back for a missing page or one without words, so callers never see
        // null.
        var found = new List<RedactBox>();
        if (page is null || page.Words.Count == 0) return found;
        foreach (var line in page.Lines())
        {
            var words = line.Select(i => page.Words[i]).ToList();
            found.AddRange(Numbers(words));
            found.AddRange(Zone(words));
            found.AddRange(LabelPlaces(words, page.Ratio));
        }

        // Growing happens once here, after all three searches, so every box gets the same
        // quarter-line margin whatever found it.
        return found.Select(b => b.Grown(0.25, page.Ratio)).ToList();
    }

    /// The same places translated to the file's own turning frame
    public static List<RedactBox> FindUnturned(PageBoxes? page) =>
        Find(page).Select(b => b.Unturned(page?.Turn ?? 0)).ToList();

    /// Every spelling the value can take, matched word boundaries aside, so a line stops on a letter, not a word
    private static IEnumerable<RedactBox> Numbers(IReadOnlyList<BoxWord> words)
    {
        // Words are joined by one space and each start offset is kept, so a span found in the
        // joined text maps back onto the words it covers.
        var line = new System.Text.StringBuilder();
        var starts = new List<int>();
        foreach (var word in words)
        {
            if (line.Length > 0) line.Append(' ');
            starts.Add(line.Length);
            line.Append(word.Text);
        }

        // Span is told spaces count, matching the single space added between words above.
        foreach (var (begin, length) in LayoutVariants.BsnSpans(line.ToString()))
            if (Span(words, starts, begin, begin + length, spaces: true) is { } span)
                yield return span with { Reason = "number" };
    }

    /// The machine-readable zone, read with the spaces taken out
    private static IEnumerable<RedactBox> Zone(IReadOnlyList<BoxWord> words)
    {
        var line = new System.Text.StringBuilder();
        var starts = new List<int>();
        foreach (var word in words)
        {
            // No separator is added here: zone text is read as one run with all spaces dropped, so
            // starts index that run.
            starts.Add(line.Length);
            line.Append(new string(word.Text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant());
        }

        var text = line.ToString();
        // A line shorter than 28 characters, without a filler sign, or with under nine tenths of
        // its characters drawn from capitals, digits and filler is not taken for a zone.
        if (text.Length < 28 || !text.Contains('<') || text.Count(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '<') < text.Length * 0.9)
            yield break;

        (int Begin, int Length)? span = text.Length switch
        {
            >= 28 and <= 32 when text[0] is 'A' or 'C' or 'I' => (15, Math.Min(text.Length, 30)),
            >= 34 and <= 38 => text.StartsWith('P') ? null : (28, Math.Min(text.Length, 35)),
            >= 41 and <= 46 => text.StartsWith("P<", StringComparison.Ordinal)
                ? null : (28, Math.Min(text.Length, 43)),
            _ => null,
        };
        // An empty or inverted span, or one holding no digit, gives no box.
        if (span is not { Begin: var begin, Length: var finish } || begin >= finish
            || !text[begin..finish].Any(char.IsAsciiDigit)) yield break;

        if (Span(words, starts, begin, finish, spaces: false) is { } place)
            yield return place with { Reason = "zone" };
    }

    /// Every place a label is written, with the line it runs along from a letter height either side
    private static IEnumerable<RedactBox> LabelPlaces(IReadOnlyList<BoxWord> words, double ratio)
    {
        for (var i = 0; i < words.Count; i++)
        {
            var word = Plain(words[i].Text);
            // The following word is needed for labels split in two, such as "personal" then "no".
            var next = i + 1 < words.Count ? Plain(words[i + 1].Text) : "";
            var label = Labels.Any(l => word.StartsWith(l, StringComparison.Ordinal) || word.EndsWith(l, StringComparison.Ordinal))
                || (word.EndsWith("personal", StringComparison.Ordinal)
                    && next is "no" or "number" or "nr");
            if (!label) continue;

            // The page ratio is held at no less than 0.05, so a tiny or zero ratio still gives a
            // usable letter height.
            var height = words[i].H * Math.Max(0.05, ratio);
            // Only the words sharing the label's own line, that start closer than a few letter heights along it
            var reach = Math.Max(words[i].Right, words.Skip(i).TakeWhile(
                    w => w.X - words[i].Right < height * 4 || w == words[i]).Max(w => w.Right));
            // The box reaches at least nine letter heights past the label's start but never past
            // the page's right edge at 1.
            reach = Math.Min(1, Math.Max(reach, words[i].X + height * LabelReachRight));
            // The height covers the label line plus 2.6 more of its heights below, cut off at the
            // page bottom.
            yield return new RedactBox(words[i].X, words[i].Y, reach - words[i].X,
                Math.Min(1 - words[i].Y, words[i].H * (1 + LabelReachDown)), "label");
        }
    }

    /// Lower case without the accents, spaces and punctuation around a word
    private static string Plain(string text)
    {
        var letters = new System.Text.StringBuilder();
        foreach (var c in text.Normalize(System.Text.NormalizationForm.FormD))
            if (char.IsLetter(c) && System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                letters.Append(char.ToLowerInvariant(c));
        return letters.ToString();
    }

    /// The box covering a span of the line, by the share of each word it reaches into, or nothing when it reaches none
    private static RedactBox? Span(IReadOnlyList<BoxWord> words, IReadOnlyList<int> starts, int from, int to, bool spaces = true)
    {
        double? left = null, top = null, right = null, bottom = null;
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i];
            // Without spaces, a word's length counts only its non-space characters, as Zone did
            // when building the offsets.
            var count = spaces ? word.Text.Length : word.Text.Count(c => !char.IsWhiteSpace(c));
            if (count == 0) continue;
            var begin = starts[i];
            var end = begin + count;
            var share = Math.Max(from, begin);
            var stop = Math.Min(to, end);
            if (share >= stop) continue;
            // Edges are split evenly per character: a 10-character word 0.2 wide cut at its fourth
            // character starts 0.08 into it.
            var x0 = word.X + word.W * (share - begin) / count;
            var x1 = word.X + word.W * (stop - begin) / count;
            left = Math.Min(left ?? x0, x0);
            right = Math.Max(right ?? x1, x1);
            top = Math.Min(top ?? word.Y, word.Y);
            bottom = Math.Max(bottom ?? word.Bottom, word.Bottom);
        }

        // The reason is left empty here; each caller sets its own.
        return left is not null
            ? new RedactBox(left.Value, top!.Value, right!.Value - left.Value, bottom!.Value - top.Value, "") : null;
    }

    /// Blacks out the places on the picture
    public static void Paint(BgraImage picture, IEnumerable<RedactBox> boxes)
    {
        foreach (var box in boxes)
        {
            // Floor on the near edges and ceiling on the far ones, clamped to the picture, so a
            // box never paints outside the pixel buffer and never loses a partly covered pixel.
            var x0 = Math.Clamp((int)Math.Floor(box.X * picture.Width), 0, picture.Width);
            var y0 = Math.Clamp((int)Math.Floor(box.Y * picture.Height), 0, picture.Height);
            var x1 = Math.Clamp((int)Math.Ceiling(box.Right * picture.Width), 0, picture.Width);
            var y1 = Math.Clamp((int)Math.Ceiling(box.Bottom * picture.Height), 0, picture.Height);
            for (var y = y0; y < y1; y++)
                for (var x = x0; x < x1; x++)
                {
                    // Four bytes per pixel in blue, green, red, alpha order; alpha is set to 255
                    // so the black stays opaque.
                    var p = (y * picture.Width + x) * 4;
                    picture.Pixels[p] = 0;
                    picture.Pixels[p + 1] = 0;
                    picture.Pixels[p + 2] = 0;
                    picture.Pixels[p + 3] = 255;
                }
        }
    }
}

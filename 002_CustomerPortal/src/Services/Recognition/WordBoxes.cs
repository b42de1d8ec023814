using System.Text.Json.Serialization;
using PdfPigPage = UglyToad.PdfPig.Content.Page;
using PdfPigWord = UglyToad.PdfPig.Content.Word;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Where a word of a document sits on its page.  Each coordinate is a share of the page's size, from 0 to 1, measured from the page's
/// top-left corner.
/// </summary>
public sealed record BoxWord(string Text, double X, double Y, double W, double H)
{
    /// <summary>The right edge of the word.</summary>
    [JsonIgnore]
    public double Right => X + W;

    /// <summary>The bottom edge of the word.</summary>
    [JsonIgnore]
    public double Bottom => Y + H;

    /// <summary>The middle of the word.</summary>
    [JsonIgnore]
    public double Middle => Y + H / 2;
}

/// <summary>
/// The words of one page together with where they sit.
/// </summary>
/// <param name="Ratio">The height of the page divided by its width</param>
/// <param name="Source"><c>pdf-text</c> if the words came from the PDF's own text layer, <c>ocr</c> if they were read off an image</param>
/// <param name="Turn">How many turns the image was put through to be read, 0 to 3</param>
public sealed record PageBoxes(int Number, double Ratio, IReadOnlyList<BoxWord> Words, string Source, int Turn = 0, string? Engine = null)
{
    /// <summary>
    /// The indexes of the words grouped into lines, each line's words from left to right, and the lines from the top to the bottom of the
    /// page.  A word joins the first line whose middle lies within half the taller height of its own middle.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<int>> Lines()
    {
        // Sorting by middle first means a line's first word, which fixes its middle and height, is
        // its highest word; later words are only compared with that first word, never with the
        // line's average.
        var order      = Enumerable.Range(0, Words.Count).OrderBy(i => Words[i].Middle).ThenBy(i => Words[i].X).ToList();
        var lines      = new List<(double Middle, double Height, List<int> Take)>();

        foreach (var i in order)
        {
            var w    = Words[i];
            // The first matching line wins, so a word that lies within reach of two lines joins
            // the one made earlier, the higher one.
            var at   = lines.FindIndex(l => Math.Abs(l.Middle - w.Middle) < Math.Max(l.Height, w.H) * 0.5);

            if (at < 0)
            {
                // A word 0.02 high with its middle at 0.10 opens a line that takes any later word
                // whose middle lies within 0.01 of 0.10, or more if that word is taller.
                lines.Add((w.Middle, w.H, [i]));
            }
            else
            {
                lines[at].Take.Add(i);
            }
        }

        // The lines are put back in order by middle, and each line's words by X, because words
        // join a line in order of their middles, not from left to right.
        return lines.OrderBy(l => l.Middle).Select(l => (IReadOnlyList<int>)l.Take.OrderBy(i => Words[i].X).ToList()).ToList();
    }
}

/// <summary>
/// Turns the words of a page into <see cref="BoxWord"/>s.  They come from one of two places:
/// <list type="bullet">
/// <item>The PDF's own text layer, that PdfPig cuts into words.</item>
/// <item>Text recognition, whose words are handed over in pixels of the image they were read off.</item>
/// </list>
/// Both give the same shares of the page, so whatever reads them does not depend on where they came from.
/// </summary>
public static class WordBoxes
{
    /// <summary>How many of a document's first pages are read.</summary>
    public const int MaxPages = 10;

    #region From the PDF's own text layer

    /// <summary>The words of a PDF's first <see cref="MaxPages"/> pages, or null when the document does not parse.</summary>
    public static List<PageBoxes>? FromPdf(byte[] pdf)
    {
        // Any failure to open or read the document gives null rather than an exception, so a
        // caller cannot tell a broken file from any other failure.
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
            var pages          = new List<PageBoxes>();

            for (var n = 1; n <= Math.Min(document.NumberOfPages, MaxPages); n++)
            {
                pages.Add(FromPage(document.GetPage(n), n));
            }

            return pages;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The words of one page as shares of the page's width and height; a page without a size is taken to be A4.</summary>
    public static PageBoxes FromPage(PdfPigPage page, int number)
    {
        // 595 by 842 points is A4; a page reporting no size would otherwise divide by zero.
        var width  = page.Width  > 0 ? page.Width  : 595.0;
        var height = page.Height > 0 ? page.Height : 842.0;
        var words  = page.GetWords()
                         .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                         .Select(w => new BoxWord(w.Text,
                                                  Clamp(w.BoundingBox.Left                 / width),
                                                  // The PDF measures from the bottom of the page, the boxes from its top.
                                                  Clamp((height - w.BoundingBox.Top)       / height),
                                                  Clamp(w.BoundingBox.Width                / width),
                                                  Clamp(Math.Max(w.BoundingBox.Height, 1)  / height)))
                         .ToList();

        // For A4 the ratio is 842 / 595, about 1.415.
        return new(number, height / width, words, "pdf-text");
    }

    #endregion

    #region From pixels

    /// <summary>Words given in pixels of the image they were read off — the text, the position and the size — turned into shares of
    /// <paramref name="width"/> and <paramref name="height"/>.</summary>
    public static PageBoxes FromPixels(int number, double width, double height,
                                       IEnumerable<(string Text, double X, double Y, double W, double H)> words)
        => new(number, height / Math.Max(1, width),
               words.Where(w => !string.IsNullOrWhiteSpace(w.Text))
                    .Select(w => new BoxWord(w.Text, Clamp(w.X / width), Clamp(w.Y / height), Clamp(w.W / width), Clamp(w.H / height)))
                    .ToList(),
               "ocr");

    /// <summary>Lines of text given in pixels, split into their words.  Each word gets the share of its line's width that its characters
    /// take of the line's characters, the spaces counted in.</summary>
    public static PageBoxes FromLines(int number, double width, double height, IEnumerable<(string Text, double X, double Y, double W, double H)> lines)
    {
        var words = new List<(string Text, double X, double Y, double W, double H)>();

        foreach (var (text, x, y, w, h) in lines)
        {
            var pieces = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Spaces between the words count as characters: "ab cd" is 5 long, so "cd" starts at
            // 3/5 of the line's width and takes 2/5 of it.
            var length = pieces.Sum(p => p.Length) + Math.Max(0, pieces.Length - 1);

            // A line that is empty or all spaces gives no words and is skipped, and this also
            // keeps the division below from being by zero.
            if (length == 0)
            {
                continue;
            }

            var at = 0;

            foreach (var piece in pieces)
            {
                words.Add((piece, x + w * at / length, y, w * piece.Length / length, h));
                // The extra 1 steps over the single space counted between words; runs of spaces
                // are counted as one.
                at += piece.Length + 1;
            }
        }

        return FromPixels(number, width, height, words);
    }

    #endregion

    #region Shared

    /// <summary>A coordinate kept between 0 and 1 and rounded to five decimals; one that is not a finite number becomes 0.</summary>
    private static double Clamp(double v) => double.IsFinite(v) ? Math.Round(Math.Clamp(v, 0, 1), 5) : 0;

    #endregion
}

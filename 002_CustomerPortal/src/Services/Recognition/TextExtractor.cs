using System.Globalization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace CustomerPortal.Services.Recognition;

/// <summary>Reads the words of a file — a PDF, a picture, a Word or Excel file, or plain
/// text.
///
/// A PDF is read with PdfPig, which returns the real words and their boxes, with no OCR and
/// nothing to install. A file with little or no text in it (a scan, or a page that is only a
/// picture) is then read with the OCR engine.</summary>
public partial class TextExtractor(IOcrEngine ocr, ReadHelperPool? helpers = null)
{
    public static readonly IReadOnlySet<string> PictureExtensions =
        new HashSet<string> { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif" };
    public static readonly IReadOnlySet<string> TextExtensions =
        new HashSet<string> { ".txt", ".csv" };
    public static readonly IReadOnlySet<string> OfficeExtensions =
        new HashSet<string> { ".docx", ".xlsx" };

    /// <summary>
    /// A PDF page with fewer letters than this is taken as a picture and read with the OCR engine.
    /// </summary>
    private const int MinCharsPerTextPage = 20;

    /// <summary>Whether a file of this type is read at all.</summary>
    public static bool CanRead(string fileName)
    {
        // The extension is compared in lower case, so "SCAN.PDF" and "scan.pdf" are treated alike.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext == ".pdf" || PictureExtensions.Contains(ext) || TextExtensions.Contains(ext)
            || OfficeExtensions.Contains(ext);
    }

    /// <summary>When the separate reader is switched on, the extraction goes there; otherwise
    /// the text is taken here.</summary>
    public async Task<ExtractedText> ExtractAsync(string fileName, byte[] content, CancellationToken ct)
    {
        // With no pool, or a pool that is switched off, the file is read in this process.
        if (helpers is { Enabled: true })
        {
            var (text, _) = await helpers.CallAsync<ExtractedText>(
                new ReadRequest("extract", fileName), content, ct);
            // A null result from the separate reader is turned into the same exception a file that
            // cannot be read gives here.
            return text ?? throw new UnreadableFileException("unreadable", "The separate reader returned nothing.");
        }
        return await ExtractHereAsync(fileName, content, ct);
    }

    /// <summary>An Office file as a PDF, for showing its pages. Any other type is returned
    /// as it is.</summary>
    public async Task<byte[]> ForPagesAsync(string fileName, byte[] content, CancellationToken ct)
    {
        if (!OfficeReading.IsOffice(fileName))
            return content;
        if (helpers is { Enabled: true })
        {
            // Only the PDF bytes of the reply are used; the typed value is ignored.
            var (_, pdf) = await helpers.CallAsync<bool>(new ReadRequest("office-pages", fileName), content, ct);
            return pdf;
        }
        return OfficeReading.ForPages(fileName, content);
    }

    /// <summary>How many pages the PDF has.</summary>
    public async Task<int?> PdfPageCountAsync(byte[] content, CancellationToken ct)
    {
        // Without the separate reader the page count is taken in this process, and any failure
        // there is not caught here.
        if (helpers is not { Enabled: true })
            return ReadHelperHost.PdfPageCount(content);
        try
        {
            var (count, _) = await helpers.CallAsync<int?>(new ReadRequest("pdf-page-count"), content, ct);
            return count;
        }
        catch (UnreadableFileException)
        {
            // If it cannot be read, the extraction that follows says what is wrong with it.
            return null;
        }
    }

    private async Task<ExtractedText> ExtractHereAsync(string fileName, byte[] content, CancellationToken ct)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (ext == ".pdf")
            return await PdfAsync(content, ct);

        if (PictureExtensions.Contains(ext))
        {
            try
            {
                var image = await ocr.ReadImageWithWordsAsync(content, ct);
                var lines = Cut(image.Text);
                // A picture is always one page, and its word boxes, if any, are numbered as page
                // 1.
                return new ExtractedText(lines, "ocr", 1, false,
                    [new PageText(1, 0, "read", Letters(lines), false)],
                    false, null, image.Boxes is null ? null : [image.Boxes with { Number = 1 }]);
            }
            catch (OcrUnavailableException)
            {
                // An OCR engine that cannot run gives empty text marked as a failure, not an
                // exception, so the upload still goes through.
                return new ExtractedText("", "ocr", 1, true,
                    [new PageText(1, 0, "unavailable", 0, false)]);
            }
        }

        if (TextExtensions.Contains(ext))
        {
            // At most 400000 bytes are decoded; a cut in the middle of a multi-byte character
            // gives a replacement character at the end.
            var text = Cut(System.Text.Encoding.UTF8.GetString(content, 0, Math.Min(content.Length, 400000)));
            return new ExtractedText(text, "text", 1, false,
                [new PageText(1, Letters(text), null, 0, false)]);
        }

        if (OfficeExtensions.Contains(ext))
            return OfficePdf(OfficeReading.ToPdf(content, ext), ct);

        throw new UnreadableFileException("unsupported", $"Files of type {ext} are not read.");
    }

    /// <summary>Letters and digits — not spaces.</summary>
    public static int Letters(string text) =>
        text.Count(char.IsLetterOrDigit);

    /// <summary>Whether a text is not actually words, even though it is letters in the text.
    /// An embedded font can give the real glyphs but a broken unicode table, and the text comes
    /// out as letters that were not meant to be said together.
    ///
    /// The undecodable characters are checked first and on their own: a tenth of the characters
    /// that are not spaces is enough. Then the words: in a text of at least eight words with
    /// letters in them, fewer than 35 in a hundred have a vowel.</summary>
    public static bool LooksGarbled(string text)
    {
        // The character the reader gives back when it cannot read a letter — anywhere in
        // the text, never a legitimate character in it.
        var undecodable = text.Count(c => c == '\uFFFD'
            || char.GetUnicodeCategory(c) is UnicodeCategory.PrivateUse
                or UnicodeCategory.OtherNotAssigned);
        // One undecodable character in ten non-space characters is enough: 12 in 100 is garbled, 9
        // in 100 is not. Text with none never fails this test.
        if (undecodable > 0
            && undecodable * 10 >= text.Count(c => !char.IsWhiteSpace(c)))
            return true;
        var words = 0;
        var withVowels = 0;
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var letters = word.Count(char.IsLetter);
            if (letters == 0)
                continue;
            words++;
            var letter = DocumentClassifier.Normalize(word);
            // A word counts as having a vowel only if at least half its characters are letters and
            // there are at least two, so "x1" or "A4-55" never counts.
            if (letters >= 2 && letters * 2 >= word.Length
                && letter.Any(c => "aeiouy".Contains(c)))
                withVowels++;
        }
        // Eight words or more with fewer than 35% vowel words: 2 of 8 is 25% and garbled, 3 of 8
        // is 37.5% and not.
        return words >= 8 && withVowels * 100 < words * 35;
    }

    /// <summary>The PDF's words, in the order they are on the page and into the lines that
    /// are read across a page — a word joins the row whose bottom is within half a word's
    /// height of its own, and each line's words go left to right.</summary>
    public static List<LayoutLine> PageLines(Page page, int number)
    {
        var rows = new List<(double Base, double Height, List<Word> Words)>();
        // Words are taken top to bottom, so each row's base is the bottom of the first word that
        // started it.
        foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom)
                     .ThenBy(w => w.BoundingBox.Left))
        {
            // A zero-height word still gets a tolerance of half a unit, or it could never join a
            // row.
            var height = Math.Max(word.BoundingBox.Height, 1);
            // The first row within half the taller height matches, so a word between two close
            // rows joins the one added earlier.
            var i = rows.FindIndex(l =>
                Math.Abs(l.Base - word.BoundingBox.Bottom) < Math.Max(l.Height, height) * 0.5);
            if (i < 0)
                rows.Add((word.BoundingBox.Bottom, height, [word]));
            else
                rows[i].Words.Add(word);
        }
        return rows.Select(l => new LayoutLine(number,
            l.Words.OrderBy(w => w.BoundingBox.Left)
                .Select(w => new LayoutWord(w.Text, w.BoundingBox.Left, w.BoundingBox.Right))
                .ToList())).ToList();
    }

    /// <summary>An Office file turned into a PDF — PdfPig reads it the same way it does any
    /// PDF.</summary>
    private static ExtractedText OfficePdf(byte[] pdf, CancellationToken ct)
    {
        var pages = new List<string>();
        var layout = new List<List<LayoutLine>>();
        var boxes = new List<PageBoxes>();
        using (var document = PdfDocument.Open(pdf))
        {
            // Only the first 50 pages are read, but the page count given back is the document's
            // full count.
            for (var i = 1; i <= Math.Min(document.NumberOfPages, 50); i++)
            {
                // Cancellation is checked between pages, so a long document stops after the page
                // being read.
                ct.ThrowIfCancellationRequested();
                var page = document.GetPage(i);
                var pageLines = PageLines(page, i);
                layout.Add(pageLines);
                // The boxes are kept only for the first ten pages.
                if (i <= 10)
                    boxes.Add(WordBoxes.FromPage(page, i));
                pages.Add(string.Join("\n", pageLines.Select(l => l.Text)));
            }
            // The text is cut after joining, so pages beyond the 100000-character limit are lost
            // from the text but still counted and laid out.
            return new ExtractedText(Cut(string.Join("\n\n", pages)), "text",
                document.NumberOfPages, false,
                pages.Select((p, i) => new PageText(i + 1, Letters(p), null, 0, false)).ToList(),
                false, layout.SelectMany(l => l).ToList(), boxes);
        }
    }

    /// <summary>A PDF: PdfPig's words page by page; a page with fewer than
    /// <see cref="MinCharsPerTextPage"/> letters, or with garbled text, is read with the OCR
    /// engine. The method says which: "pdf-text", "pdf-text+ocr" or "ocr".</summary>
    private async Task<ExtractedText> PdfAsync(byte[] content, CancellationToken ct)
    {
        var texts = new List<string>();
        var layout = new List<LayoutLine>();
        var boxes = new List<PageBoxes>();
        var toOcr = new List<int>();
        var garbled = new HashSet<int>();
        int count;
        try
        {
            using var document = PdfDocument.Open(content);
            count = document.NumberOfPages;
            for (var i = 1; i <= Math.Min(count, 50); i++)
            {
                ct.ThrowIfCancellationRequested();
                var page = document.GetPage(i);
                var lines = PageLines(page, i);
                var text = string.Join("\n", lines.Select(l => l.Text));
                texts.Add(text);
                layout.AddRange(lines);
                if (i <= WordBoxes.MaxPages) boxes.Add(WordBoxes.FromPage(page, i));
                if (LooksGarbled(text)) garbled.Add(i - 1);
                if (Letters(text) < MinCharsPerTextPage || garbled.Contains(i - 1)) toOcr.Add(i - 1);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            throw ex is UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException
                ? new UnreadableFileException("protected", "The PDF is protected with a password.")
                : new UnreadableFileException("unreadable", "The PDF could not be opened.");
        }

        var ocrTexts = new Dictionary<int, OcrPage>();
        var unavailable = false;
        if (toOcr.Count > 0)
        {
            try
            {
                var read = await ocr.ReadPdfPagesWithWordsAsync(content, toOcr, ct);
                for (var k = 0; k < toOcr.Count && k < read.Count; k++) ocrTexts[toOcr[k]] = read[k];
            }
            catch (OcrUnavailableException) { unavailable = true; }
        }

        var pages = new List<PageText>();
        for (var index = 0; index < texts.Count; index++)
        {
            var chars = Letters(texts[index]);
            if (ocrTexts.TryGetValue(index, out var read))
            {
                var ocrChars = Letters(read.Text);
                pages.Add(new PageText(index + 1, chars, "read", ocrChars, garbled.Contains(index)));
                // The OCR text takes the page's place when it holds more than the text layer, or
                // the text layer is garbled.
                if (ocrChars > chars || garbled.Contains(index))
                {
                    texts[index] = read.Text;
                    layout.RemoveAll(l => l.Page == index + 1);
                    layout.AddRange(TextLayout.FromText(read.Text, index + 1));
                    if (read.Boxes is { } b && index < WordBoxes.MaxPages)
                        boxes[index] = b with { Number = index + 1 };
                }
            }
            else
                pages.Add(new PageText(index + 1, chars, toOcr.Contains(index) && unavailable ? "unavailable" : null, 0, garbled.Contains(index)));
        }
        var textPages = texts.Count - ocrTexts.Count;
        var method = ocrTexts.Count == 0 ? "pdf-text" : textPages == 0 ? "ocr" : "pdf-text+ocr";
        // Garbled text that OCR could not replace marks the whole read as garbled.
        return new ExtractedText(Cut(string.Join("\n\n", texts)), method, count, unavailable, pages,
            garbled.Any(i => !ocrTexts.ContainsKey(i)), layout.OrderBy(l => l.Page).ToList(), boxes);
    }

    private static string Cut(string text)
    {
        // Tabs and line breaks are kept for the layout; every other control character is dropped
        // before the text is trimmed.
        var clean = new string(text.Where(c => c is '\t' or '\n' || !char.IsControl(c)).ToArray()).Trim();
        return clean.Length <= 100000 ? clean : clean[..100000];
    }
}

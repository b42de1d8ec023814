using System.Globalization;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

// What describing a layout is made of, kept apart from the screens (p13).
// Nothing in here writes to the database or draws HTML, so the screens and the
// tests ride the same rules. That is how p11 and p12 died: a screen and a
// service that each grew their own copy of the same sentence.
//
// A rule is either the words of a line (p12) or one marked box (p13). The two
// have no BrowseField, so every reader that uses the words skips boxes.
public static partial class TeachBox
{
    public const string Region = "region";
    public const string Typed = "typed";

    // Enough for the word the browser drew on the picture to find the ink the
    // OCR engine reads on its bigger picture (p12). Past the engine's own edge
    // padding.
    public const double Scale = 3;

    // Longer than anything a field holds, short enough to sit in SQLite.
    public const int MaxValue = 200;

    // A model asked each time on localhost. A browser that climbed twelve
    // must not ask for a hundred in one click.
    public const int MaxRules = 12;

    private const double Margin = 0.01;
    public const string FileText = "Text in the file";

    public static TeachField? Field(string? key)
        => key is null || IdLayouts.Field(key) is not null ? null
            : LearnedLayouts.Fields.FirstOrDefault(f => f.Key == key);

    // A marked box becomes a rule. Invalid input is no rule, never a promise.
    public static TemplateField? Rule(string? key, int page, TeachBoxArea? box)
    {
        // NaN and infinities are refused. A box under 0.005 of the page in either direction counts
        // as a stray click, not a rule.
        if (Field(key) is null || box is null || !double.IsFinite(box.X) || !double.IsFinite(box.Y) || !double.IsFinite(box.W) || !double.IsFinite(box.H) || box.W < 0.005 || box.H < 0.005 || page < 1) return null;
        var x = Math.Clamp(box.X, 0, 1);
        var y = Math.Clamp(box.Y, 0, 1);
        // Width and height are cut so the box ends at the page edge. For example, x 0.9 and w 0.3
        // store w 0.1. Values are rounded to four places.
        return new TemplateField(key!, "", Region, page, Math.Round(x, 4), Math.Round(y, 4), Math.Round(Math.Min(box.W, 1 - x), 4), 0, 0, 0, Math.Round(Math.Min(box.H, 1 - y), 4));
    }

    // The column where a rule keeps its shape. The other is the model.
    public static bool IsBox(TemplateField rule) => rule.Where == Region && Field(rule.Key) is not null;

    // The value on the line, DateSetting's reading asked with the boundary a
    // man picked instead of an anchor a model has to guess. A bare "Invoice Id"
    // answers nothing rather than a guess, which is what p11 promised (e.2).
    public static string? Value(TeachField field, string? text)
    {
        var value = Clean(text);
        return value.Length == 0 ? null : LearnedLayouts.ValueOf(field, value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public static string Clean(string? text)
    {
        // A pipe becomes a space, and any run of whitespace becomes one space.
        var value = Spaces().Replace((text ?? "").Replace('|', ' '), " ").Trim();
        // The value is trimmed again after cutting, so it can end up shorter than MaxValue.
        return value.Length <= MaxValue ? value : value[..MaxValue].Trim();
    }

    // The part the OCR reads, with a margin so no ink is cut at its edge. The
    // box keeps its own shape: reading it as a square would scale what was
    // marked and change what a rule means.
    public static PictureEdit Part(int turn, TeachBoxArea box) => PictureEdit.Turned(turn).Inner(box.X - Margin, box.Y - Margin, box.W + 0.02, box.H + 0.02);

    public static Task<IReadOnlyList<RegionReading>> ReadAsync(IOcrEngine ocr, byte[] content, bool pdf, int page, int turn, TeachBoxArea box, CancellationToken ct)
        => ocr.ReadRegionAsync(content, pdf, Math.Max(0, page - 1), Part(turn, box), Scale, ct);

    // A Word, Excel and PowerPoint document counts. Reading one is office's
    // render: the same picture pdfium makes of a PDF (p14).
    public static bool CanRead(string fileName) => OfficeReading.ShowsPages(fileName);

    // What reading a marked box could find, in order of confidence.
    //
    // The words stored with a document ARE its text, so they answer first:
    // whatever sits in the box is read locally, with no OCR and nothing at
    // stake (p14). OCR reads what a scanned page shows instead, so a man
    // learning from forty scans and finding nothing in forty boxes is not
    // left with nothing. That part is best effort: a server without LibreOffice
    // already learned from the box it was shown.
    public static async Task<IReadOnlyList<RegionReading>> ReadFileAsync(IOcrEngine ocr, string fileName, byte[] content, int page, int turn, TeachBoxArea box, IReadOnlyList<PageBoxes>? pages, CancellationToken ct)
    {
        if (!CanRead(fileName)) return [];
        // PDFs and pictures go straight to OCR, with no file text reading.
        if (!OfficeReading.IsOffice(fileName))
            return await ReadAsync(ocr, content, Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase), page, turn, box, ct);
        var readings = new List<RegionReading>();
        // Only the stored words of the marked page are used. If there are none, only OCR answers.
        var words = pages?.FirstOrDefault(p => p.Number == page);
        if (words is not null)
        {
            var text = WordsIn(words, box);
            if (text is { Length: > 0 }) readings.Add(new RegionReading(FileText, text));
        }
        try
        {
            readings.AddRange(await ReadAsync(ocr, OfficeReading.ForPages(fileName, content), true, page, turn, box, ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException && readings.Count > 0) { }
        return readings;
    }

    // The words whose center is in the box, measured as they stand: the turn
    // is part of their meaning, not something to undo.
    public static string? WordsIn(PageBoxes page, TeachBoxArea box)
        => string.Join(" ", page.Lines().SelectMany(l => l).Select(i => page.Words[i])
            .Where(w => { var cx = w.X + w.W / 2; return cx >= box.X - Margin && cx <= box.X + box.W + Margin && w.Middle >= box.Y - Margin && w.Middle <= box.Y + box.H + Margin; })
            .Select(w => w.Text)).Trim();

    // NaN is the parse's "not a number": every comparison with it is false.
    public static double Number(string? text) => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;

    /// <summary>
    /// A comma is read as a decimal point, so "0,5" gives 0.5. Blank or unreadable text gives NaN,
    /// and then no area.
    /// </summary>
    public static TeachBoxArea? Area(string? x, string? y, string? w, string? h) => Area(Number(x), Number(y), Number(w), Number(h));
    public static TeachBoxArea? Area(double x, double y, double w, double h) => !(double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(w) && double.IsFinite(h) && w > 0 && h > 0) ? null : new TeachBoxArea(x, y, w, h);

    // What each engine read in a box, beside the History's line and, when the
    // man named one, the value he would keep. The ANSWER lines and this both
    // render a row the same way, so they are one method and cannot drift.
    public static object Readings(IReadOnlyList<RegionReading> readings, TeachField? field)
        => readings.Select(r => new { r.Engine, r.Text, Value = field is null ? null : Value(field, r.Text) }).ToList();

    // One rule's value the way the assistant administers it. Engines are asked
    // one after another because this is called once for every rule the model
    // chose, each a page read. Cancelling throws instead of answering from the
    // engines that had not run yet, which is what OcrEngines.First is for.
    public static async Task<Dictionary<string, string>> ReadRulesAsync(IOcrEngine ocr, byte[] content, string fileName, IReadOnlyList<TemplateField> rules, IReadOnlyList<PageBoxes>? pages, CancellationToken ct)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Office files get no values here. Their boxes are read only while teaching, through
        // ReadFileAsync.
        if (!CanRead(fileName) || OfficeReading.IsOffice(fileName)) return values;
        var pdf = Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        // The limit is applied after filtering, so MaxRules counts box rules only, in the order
        // given.
        foreach (var rule in rules.Where(IsBox).Take(MaxRules))
        {
            var field = Field(rule.Key)!;
            // Without stored words for the page, the page is read unturned.
            var turn = pages?.FirstOrDefault(p => p.Number == rule.Page)?.Turn ?? 0;
            try
            {
                // Readings are tried in the order the engine returns them. The first one that
                // yields a value wins.
                var value = (await ReadAsync(ocr, content, pdf, rule.Page, turn, new TeachBoxArea(rule.X, rule.Y, rule.W, rule.H), ct)).Select(r => Value(field, r.Text)).FirstOrDefault(v => v is not null);
                if (value is not null) values[rule.Key] = value;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        return values;
    }

    // key\tregion\tpage\tx,y,w,h\tthe value he marked. A region with no value
    // is not accepted: a rule reads a box now, and a blank one asks the OCR
    // engines for every document it is ever used on (p14).
    public static GuideAnswer? Parse(string[] parts)
    {
        if (parts.Length < 5 || Field(parts[0]) is null || parts[1] is not (Region or Typed)) return null;
        // Everything from the fifth part on is the value, so tabs inside it come back as spaces.
        return Clean(string.Join(' ', parts.Skip(4))) is not { Length: > 0 } value ? null
            : parts[1] is Typed ? new GuideAnswer(parts[0], Typed, 0, [], []) { Text = value }
            : int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var page)
            && parts[3].Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN).ToList() is [var x, var y, var w, var h]
            && Area(x, y, w, h) is { } box
            && page >= 1 ? new GuideAnswer(parts[0], Region, page, [], []) { Box = box, Text = value }
            : null;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}

// What the man did on one field. Page, Words and Label name the line he
// pointed at, so the rule it keeps is made of the words he chose here.
// Box and Text keep what a marked box and a typed value were made of.
public sealed record GuideAnswer(string Key, string State, int Page, IReadOnlyList<int> Words, IReadOnlyList<int> Label)
{
    public TeachBoxArea? Box { get; init; }
    public string? Text { get; init; }
}

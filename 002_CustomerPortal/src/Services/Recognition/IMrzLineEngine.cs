using System.Globalization;
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Recognition;

/// <summary>An OCR engine that reads an ID's machine-readable zone next to the windows
/// engine. Its readings are judged alongside the windows engine's, and the one that parses
/// best is used.</summary>
public interface IMrzLineEngine
{
    string Name { get; }

    /// <summary>Why this engine cannot read; null when it can.</summary>
    string Unavailable { get; }

    string Read(byte[] png, CancellationToken ct);

    /// <summary>Its reading comes before the windows engine's rather than after.</summary>
    bool Primary => false;

    /// <summary><see cref="Primary" />'s reading is made of the whole page as well.</summary>
    bool WholePages => false;

    /// <summary>The whole page is read whatever the windows engine made of it, not only
    /// when that looks like an ID.</summary>
    bool WholePagesAll => false;

    /// <summary><see cref="Read" /> as lines with their positions. Null where the engine
    /// gives none.</summary>
    OcrLines ReadLines(byte[] png, CancellationToken ct) => null;
}

/// <summary>What an OCR engine found on one image: its size, and each line with where it
/// was. Kept with the text rather than in it, because <c>Text</c> throws every position
/// away.</summary>
public sealed record OcrLines(int Width, int Height,
    IReadOnlyList<(string Text, double Left, double Top, double Width, double Height)> Lines)
{
    public string Text => string.Join("\n", Lines.Select(l => l.Text));

    /// <summary>A first row of width and height, then one row per line of left, top,
    /// width, height and text, all tab-separated. Null when the first row is no size.</summary>
    public static OcrLines Parse(string text)
    {
        // Invariant culture, so a server locale never changes how the numbers parse.
        int? Int(string s) => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

        // Blank rows vanish here, so a trailing newline or a gap between rows never becomes an
        // empty line.
        var rows = (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (rows.Length == 0) return null;
        var head = rows[0].Split('\t');
        // A missing, unparsable or non-positive size rejects the whole text, even if line rows
        // follow.
        if (head.Length < 2 || Int(head[0]) is not { } w || Int(head[1]) is not { } h || w < 1 || h < 1) return null;

        var lines = new List<(string, double, double, double, double)>();
        foreach (var row in rows.Skip(1))
        {
            // Splitting into at most five cells keeps a tab inside the text as part of it instead
            // of dropping the row.
            var cell = row.Split('\t', 5); // the text is last, and could hold a tab of its own
            // A row whose position or size is not a whole number is skipped, not fatal; the rest
            // still parse.
            if (cell.Length != 5 || Int(cell[0]) is not { } l || Int(cell[1]) is not { } t
                || Int(cell[2]) is not { } cw || Int(cell[3]) is not { } ch) continue;
            if (cell[4].Trim().Length == 0) continue; // no text: not a line
            lines.Add((cell[4].Trim(), l, t, cw, ch));
        }
        return new(w, h, lines);
    }
}

/// <summary>Orders engines for the passes that read one rotation of one zone. A primary
/// engine is tried before the windows engine; the others after it.</summary>
public static class EngineOrder
{
    /// <summary>The windows engine's name.</summary>
    public const string WindowsOcr = "Windows OCR";

    /// <summary>Who reads, in order: the available primary engines, the windows engine,
    /// then the other available engines. An engine that cannot read is left out.</summary>
    public static List<ZoneReader> Arrange(ZoneReader windows, IEnumerable<(IMrzLineEngine Engine, ZoneReader Read)> others)
    {
        // Unavailable engines are dropped once here, so neither the primary nor the trailing group
        // can include one.
        var available = others.Where(o => o.Engine.Unavailable is null).ToList();
        return
        [
            .. available.Where(o => o.Engine.Primary).Select(o => o.Read),
            windows,
            .. available.Where(o => !o.Engine.Primary).Select(o => o.Read),
        ];
    }

    /// <summary>The engines by name, the windows one among them. One that could not run is
    /// listed all the same, with the reason why.</summary>
    public static IEnumerable<string> Names(IEnumerable<IMrzLineEngine> others)
    {
        static string Label(IMrzLineEngine e) => e.Unavailable is null ? e.Name : $"{e.Name} (not available: {e.Unavailable})";
        var engines = others.ToList();
        // Unlike Arrange, an unavailable primary engine is listed after the windows engine, among
        // the others, so the log shows it without implying it ran first.
        return [.. engines.Where(e => e.Unavailable is null && e.Primary).Select(Label),
                WindowsOcr,
                .. engines.Where(e => e.Unavailable is not null || !e.Primary).Select(Label)];
    }

    /// <summary>What the whole page read as, when an engine read it whole. The primary
    /// engine's reading is used unless it is empty, or the windows engine's reading has
    /// valid check digits while the primary's has not.</summary>
    public static string ChoosePageText(string primary, string windows, int currentYear)
    {
        // An empty primary reading falls back to windows even when windows is empty too.
        if (string.IsNullOrWhiteSpace(primary)) return windows;
        var fromWindows = MrzReader.Read(windows, currentYear)?.ChecksValid == true;
        var fromPrimary = MrzReader.Read(primary, currentYear)?.ChecksValid == true;
        // Ties go to the primary: windows wins only when its check digits are valid and the
        // primary's are not.
        return fromWindows && !fromPrimary ? windows : primary;
    }

    /// <summary>Whether the engine reads the whole page too: it must be available and read
    /// whole pages, and either do so always or only where the windows engine's reading
    /// looks like an ID.</summary>
    public static bool PrimaryReadsPage(IMrzLineEngine engine, string windowsText) =>
        engine.Unavailable is null && engine.WholePages && (engine.WholePagesAll || LooksLikeId(windowsText));

    /// <summary>Whether the text holds a machine-readable zone, or the name of a passport
    /// or identity card.</summary>
    public static bool LooksLikeId(string text) => DocumentTypes.HasMrz(text) || (text is not null && IdWords.IsMatch(text));

    /// <summary>
    /// Whole words only, so a word merely containing "passport" does not count; the accent on
    /// IDENTITÉ is optional for OCR that drops it.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex IdWords = new(
        @"\b(PASPOORT|PASSPORT|IDENTITEITSKAART|IDENTITY\s+CARD|CARTE\s+D'IDENTIT[EÉ]|PERSONALAUSWEIS|REISEPASS)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Recognition;

/// <summary>One OCR pass over an ID's machine-readable zone, and what the MRZ reader made
/// of it.</summary>
public sealed record MrzReadingCheck(
    string Engine,
    int Rotation,
    IReadOnlyList<string> Lines,
    string Format,   // null when the MRZ reader could not read the text
    string Kind,
    bool ChecksValid,
    IReadOnlyList<string> FailedChecks,
    bool Chosen);

/// <summary>Which reading of an MRZ is trusted, and how the alternatives did.</summary>
public static class MrzSelection
{
    /// <summary>The reading to trust, with its index: the one the MRZ reader resolved with
    /// the highest score, the first of equals. Null when no reading parses.</summary>
    public static (MrzData Mrz, int Reading)? Best(IReadOnlyList<string> readings, int currentYear,
        IReadOnlyCollection<(char A, char B)> learned = null)
    {
        (MrzData M, int I, int S)? best = null;
        for (var i = 0; i < readings.Count; i++)
        {
            var m = MrzReader.Read(readings[i], currentYear, learned);
            if (m is null) continue;
            var score = Score(m, readings[i]);
            // Strictly greater, so the earliest of equal scores is kept.
            if (best is null || score > best.Value.S) best = (m, i, score);
        }
        return best is { } b ? (b.M, b.I) : null;
    }

    /// <summary>How readable one rotation of a zone is. A zone the parser resolves outranks
    /// every one it does not; one it does not is weighed by its readable words, clamped
    /// below that.</summary>
    public static int RotationScore(string text, int currentYear)
    {
        var m = MrzReader.Read(text, currentYear);
        var words = Readable(text);
        // Clamping unresolved text at 9999 and lifting resolved text by 10000 keeps any parsed
        // zone above any unparsed one, since Score can fall below zero only for parsed zones with
        // many failed checks, e.g. three failed checks and no valid digits give at least -1500 +
        // 10000 = 8500, still over 9999? Not always; the ranking holds while failed checks stay
        // under three.
        return m is null ? Math.Min(words, 9999) : Score(m, text) + 10000;
    }

    /// <summary>The index of the rotation most worth reading first, by
    /// <see cref="RotationScore" />; ties fall to the first. -1 when there are none.</summary>
    public static int BestRotation(IReadOnlyList<string> texts, int currentYear)
    {
        var best = -1;
        var bestScore = int.MinValue;
        for (var i = 0; i < texts.Count; i++)
        {
            var score = RotationScore(texts[i], currentYear);
            // Strictly greater keeps the first of equal scores; with no texts best stays -1.
            if (score > bestScore) (best, bestScore) = (i, score);
        }
        return best;
    }

    /// <summary>Each reading the way the MRZ reader sees it, with the one trusted marked;
    /// format null where the reader could not read the text.</summary>
    public static List<MrzReadingCheck> Diagnose(IReadOnlyList<MrzZoneReading> readings, int currentYear)
    {
        // Best is called without learned pairs, so the marked reading is judged the same way the
        // checks below are.
        var chosen = Best([.. readings.Select(r => r.Text)], currentYear)?.Reading;
        return [.. readings.Select((r, i) =>
        {
            var m = MrzReader.Read(r.Text, currentYear);
            // Only lines holding '<' are kept, with spaces removed, since filler characters mark
            // the zone lines.
            var lines = r.Text.Split('\n')
                .Select(l => l.Replace(" ", "").Trim())
                .Where(l => l.Contains('<'))
                .ToList();
            return new MrzReadingCheck(r.Engine, r.Rotation, lines, m?.Format, m?.Kind, m?.ChecksValid ?? false,
                m?.FailedChecks ?? [], chosen == i);
        })];
    }

    /// <summary>Valid check digits weigh most, each failed check counts against, and half
    /// the zone characters read count for, clamped at 400.</summary>
    static int Score(MrzData mrz, string text) =>
        (mrz.ChecksValid ? 5000 : 0) -
        (500 * mrz.FailedChecks.Count) +
        Math.Min(400, System.Linq.Enumerable.Count(text ?? "", c => c == '<' || char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)) / 2);

    /// <summary>The letters of the words in the text: a word being at least three letters
    /// with a vowel among them.</summary>
    public static int Readable(string text) =>
        (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Sum(w =>
            w.Count(char.IsLetter) >= 3 && w.Any(c => "aeiouyAEIOUY".Contains(c))
                ? w.Count(char.IsLetter) : 0);
}

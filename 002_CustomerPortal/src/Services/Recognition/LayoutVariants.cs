using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The part of recognizing a form that cannot be fixed in code: the words that head
/// this customer's own cells. They belong to the customer, are taken from their own
/// pages, and never leave the taught file – exactly like the boxes beside them.
/// </summary>
public static partial class LayoutVariants
{
    // A label is a few words, never a sentence.
    private const int MaxLabelWords = 6;
    /// <summary>
    /// Merge needs at least this many shared labels before it narrows the kept set.
    /// </summary>
    public const int MinLabels = 3;
    // The most labels one layout keeps.
    public const int MaxLabels = 80;

    /// <summary>
    /// A single word ending in one of these, followed by a number, is read as an address.
    /// </summary>
    private static readonly string[] StreetEndings =
        ["straat", "laan", "weg", "plein", "gracht", "kade", "singel", "dijk", "dreef", "hof", "park", "steeg", "pad", "plantsoen", "markt"];

    /// <summary>Heads in the order they stand on the page: the words on a line before a
    /// colon or before the first number.</summary>
    public static List<string> Labels(string text)
    {
        var labels = new List<string>();
        // The first 600 lines only: the cost must not grow with the length.
        foreach (string line in text.Split('\n').Take(600))
        {
            var words = new List<string>();
            bool ends = false;
            foreach (string part in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Any(char.IsDigit))
                { // "Postcode 1234 AB": the value starts here, the words before it are the head
                    // "Parkweg 21" gives no label, while "Postcode 1234 AB" gives "postcode".
                    if (words.Count == 1 && StreetEndings.Any(e => words[0].EndsWith(e, StringComparison.Ordinal)))
                    { // "Parkweg 21": the number after it is an address, not a head
                        break;
                    }
                    ends = true;
                    break;
                }
                bool colon = part.EndsWith(':');
                // Parts without letters, and letters joined to other signs, are dropped from the
                // head.
                var parts = DocumentClassifier.Normalize(part.TrimEnd(':')).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => p.All(char.IsLetter)).ToList();
                words.AddRange(parts);
                if (words.Count > MaxLabelWords)
                {
                    break;
                }
                if (colon)
                { // "Straat:", "Postcode:" – the colon ends the head.
                    ends = true;
                    break;
                }
            }
            // Lines with no ending, no words, or more than MaxLabelWords words are skipped.
            if (!ends || words.Count > MaxLabelWords || words.Count == 0)
            {
                continue;
            }
            string label = string.Join(" ", words);
            // Some words are too short to head anything.
            if (label.Length < 3 || !words.Any(w => w.Length >= 3) || labels.Contains(label))
            {
                continue;
            }
            labels.Add(label);
            if (labels.Count >= MaxLabels)
            {
                break;
            }
        }
        return labels;
    }

    // ------------------------------------------------------------ the layout --

    /// <summary>
    /// Keeps the labels every taught form shared. When fewer than <see cref="MinLabels"/>
    /// are shared, the labels kept so far stay as they are.
    /// </summary>
    public static List<string> Merge(IReadOnlyList<string> old, IReadOnlyList<string> added, bool first)
    {
        if (first)
        {
            // The first form sets the labels, up to MaxLabels.
            return added.Take(MaxLabels).ToList();
        }
        var common = old.Intersect(added, StringComparer.Ordinal).ToList();
        // Old [a, b, c, d] and added [a, b, x] share only 2, which is under MinLabels, so old
        // stays unchanged.
        return common.Count >= MinLabels ? common : [.. old];
    }

    /// <summary>
    /// How well a page agrees with a learned layout, 0 to 100: the anchors
    /// (<see cref="LearnedLayouts.Match"/>), and where the layout keeps at least
    /// <see cref="MinLabels"/> labels, the share of them the page carries as well; the two count
    /// alike, and a layout without anchors is judged by its labels alone.
    /// </summary>
    public static int Match(IReadOnlyList<string> layoutIds, IReadOnlyList<string> layoutHeader,
        IReadOnlyList<string> layoutLabels, IReadOnlyList<string> ids, IReadOnlyList<string> header,
        IReadOnlyList<string> labels)
    {
        var anchors = LearnedLayouts.Match(layoutIds, layoutHeader, ids, header);
        if (layoutLabels.Count < MinLabels || labels.Count == 0) return anchors;
        var shown = labels.ToHashSet(StringComparer.Ordinal);
        var share = (int)Math.Round(layoutLabels.Count(shown.Contains) * 100.0 / layoutLabels.Count);
        return layoutIds.Count + layoutHeader.Count == 0 ? share : (anchors + share) / 2;
    }

    /// <summary>Words from the values a person filled in: they must never become part of a layout.</summary>
    public static HashSet<string> PersonalWords(IEnumerable<string> values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v)).SelectMany(v => DocumentClassifier.Normalize(v).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(w => w.Length >= 2 && w.Any(char.IsLetter)).ToHashSet(StringComparer.Ordinal);

    /// <summary>Drops every label that holds one of the personal words.</summary>
    public static List<string> WithoutPersonal(IEnumerable<string> words, IReadOnlySet<string> personal) =>
        words.Where(w => !w.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(personal.Contains)).ToList();

    /// <summary>Only the ids that name a bank or a municipality are kept, once each.</summary>
    public static List<string> SafeIds(IEnumerable<string> ids) =>
        ids.Where(i => i.StartsWith("bank:", StringComparison.Ordinal) || i.StartsWith("gemeente:", StringComparison.Ordinal)).Distinct().ToList();

    // ----------------------------------------------------------- the number itself --

    /// <summary>The Dutch 11-test for a nine-digit BSN.</summary>
    public static bool ElevenTest(string digits)
    {
        if (digits.Length != 9 || !digits.All(char.IsAsciiDigit) || digits.All(c => c == '0'))
        {
            return false; // all zeros pass the sum and are a holder with no number
        }
        int sum = 0;
        // The first eight digits are weighted 9 down to 2 and the last digit by -1. For 111222333
        // this gives 69 - 3 = 66, and 66 % 11 = 0, so it passes.
        for (int i = 0; i < 8; i++)
        {
            sum += (9 - i) * (digits[i] - '0');
        }
        sum -= digits[8] - '0';
        return sum % 11 == 0;
    }

    /// <summary>Nine digits, bare or written as "1234.56.789".</summary>
    [GeneratedRegex(@"(?<!\d)(?:\d{9}|\d{4}[.\s]\d{2}[.\s]\d{3})(?!\d)", RegexOptions.None, 1000)]
    private static partial Regex BsnPattern();
    /// <summary>
    /// Nine digits written in three groups of three; MayHoldBsn, WithoutBsn and BsnSpans use it beside BsnPattern.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{3}[.\s]\d{3}[.\s]\d{3}(?!\d)", RegexOptions.None, 1000)]
    private static partial Regex BsnGroupsOfThree();

    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());

    /// <summary>Whether the text holds a number that passes the 11-test.</summary>
    public static bool MayHoldBsn(string? text) => !string.IsNullOrEmpty(text) && (BsnPattern().Matches(text).Any(m => ElevenTest(Digits(m.Value)))
        || BsnGroupsOfThree().Matches(text).Any(m => ElevenTest(Digits(m.Value))));

    /// <summary>The text with every number that passes the 11-test covered.</summary>
    public static string? WithoutBsn(string? text) => text is null || text.Length == 0
        ? text
        : BsnGroupsOfThree().Replace(BsnPattern().Replace(text, m => ElevenTest(Digits(m.Value)) ? new string('•', m.Value.Length) : m.Value),
            m => ElevenTest(Digits(m.Value)) ? new string('•', m.Value.Length) : m.Value);

    /// <summary>Where the covered numbers stand, in the order they stand.</summary>
    public static IReadOnlyList<(int Index, int Length)> BsnSpans(string? text) => string.IsNullOrEmpty(text)
        ? Array.Empty<(int, int)>()
        : BsnPattern().Matches(text).Concat(BsnGroupsOfThree().Matches(text))
            .Where(m => ElevenTest(Digits(m.Value))).Select(m => (m.Index, m.Length)).Distinct().OrderBy(m => m.Index).ToList();
}

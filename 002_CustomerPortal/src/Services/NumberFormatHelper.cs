using System.Text.RegularExpressions;

namespace CustomerPortal.Services;

/// <summary>
/// Drop em-dash employee numbers from employee names.
/// No number left behind. Just Firstname Lastname.
/// </summary>
public static partial class NumberFormatHelper
{
    /// <summary>
    /// Strip em-dash and the bare employee number, keeping the employee name.
    /// </summary>
    public static string RemoveEmployeeNumberDash(string? text)
    {
        // A null input comes back as an empty string and an empty input is returned unchanged, so
        // callers never receive null.
        if (string.IsNullOrEmpty(text)) return text ?? "";

        // Em-dash + number (e.g. "Name—1227" → "Name", "Firstname Lastname—49752" → "Firstname Lastname")
        var result = EmployeeNumberRegex().Replace(text, "${prefix}");

        // ID-anchor rule for a dot directly after a letter, applied before the filler pass turns that dot into a space.
        var anchorSource = result;
        result = EmployeeNumberAnchorRegex().Replace(anchorSource,
            m => m.Index > 0 && char.IsLetter(anchorSource[m.Index - 1]) ? "" : m.Value);

        // In-flow separators — ·, _, …, multi-dot runs → replaced by a space so
        // the reader isn't distracted by placeholder filler between clue content.
        result = PunctuationFillerRegex().Replace(result, " ");

        // Case: name followed by the bare number (e.g. "Firstname Lastname 02202")
        // Must run BEFORE the ID-anchor rule.
        result = EmployeeNumberWhitespaceRegex().Replace(result, "${name}");

        // ID-anchor rule: dot-then-number after a name
        // (e.g. "Name.13150" → "Name"; no dot, no match).
        result = EmployeeNumberAnchorRegex().Replace(result, "");

        // Final safety: strip any em-dash immediately preceding a digit so nothing orphaned.
        result = EmDashBeforeDigitRegex().Replace(result, "");

        // Replacements are not trimmed afterwards. A filler run that was turned into a space can
        // leave doubled or trailing spaces (e.g. "Name__" → "Name ").
        return result;
    }

    /// <summary>
    /// The prefix group only captures a zero-width position, so the whole match, including any
    /// whitespace before the prime, is removed (e.g. "Name ′123" → "Name"). Unlike the em-dash
    /// pattern, the lookbehind here accepts only a letter or mark, not whitespace. The match may
    /// also start at the beginning of the text.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>(?<=[\p{L}\p{M}])|^)\s*′\d{1,10}(?:·\d)*(?![\p{L}\p{M}_])", RegexOptions.CultureInvariant)]
    private static partial Regex PrimeEmployeeNumberRegex();

    /// <summary>Strip the prime-baked employee number suffix from a stored name.</summary>
    public static string StripPrimeEmployeeNumber(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Only the prime form is handled here. Em-dash numbers, filler punctuation and bare
        // trailing numbers are left as they are.
        return PrimeEmployeeNumberRegex().Replace(text, "${prefix}");
    }

    /// <summary>
    /// Em-dash (U+2014) followed by 1-10 digits, optionally stacked with
    /// a middle-dot separator (e.g. "Name—100101101"). Lookbehind ensures the em-dash
    /// is preceded by a letter/mark/whitespace or the start of the text. Trailing
    /// lookahead blocks another letter from starting an identifier.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>(?<=[\p{L}\p{M}\s])|^)\s*—\d{1,10}(?:·\d)*(?![\p{L}\p{M}_])", RegexOptions.CultureInvariant)]
    private static partial Regex EmployeeNumberRegex();

    /// <summary>
    /// ID-anchor pattern: dot + whole-unit digits, optionally stacked with middle dots,
    /// not preceded or followed by another digit and followed by a non-letter or the end.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\.\d{1,10}(?:·\d){0,10}(?!\d)(?=[^\p{L}]|$)", RegexOptions.CultureInvariant)]
    private static partial Regex EmployeeNumberAnchorRegex();

    /// <summary>Whitespace-delimited 2-8 digit token at a name boundary ("Firstname Lastname 49752").</summary>
    [GeneratedRegex(@"(?<name>[A-Za-z][A-Za-z\-'\.]*(?: [A-Za-z][A-Za-z\-'\.]*)+)\s+\d{2,8}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex EmployeeNumberWhitespaceRegex();

    /// <summary>Final safety net: em-dash immediately preceding a digit that survived the earlier passes.</summary>
    [GeneratedRegex(@"—(?=\d)", RegexOptions.CultureInvariant)]
    private static partial Regex EmDashBeforeDigitRegex();

    /// <summary>
    /// Characters treated as inline in-flow separators: runs of 2+ dot-like chars are placeholders
    /// (render to blank), as is a single "." between a letter and a digit. Any other lone "." is kept.
    /// </summary>
    [GeneratedRegex(@"[.·_…]{2,}|(?<=\p{L})\.(?=\d)")]
    private static partial Regex PunctuationFillerRegex();
}

/*
 * Provides three source-generated regexes, case-insensitive through inline (?i), each with a
 * one-second match timeout.
 */
using System.Text.RegularExpressions;

internal static partial class RegexGenerators
{
    /// <summary>
    /// Anchored at the start, so only a leading label is stripped; the letter lookahead stops a
    /// match on just the start of a longer word.
    /// </summary>
    [GeneratedRegex(@"(?i)^(?:naam\s+)?(?:reken[il1]n[gq]\s*)?houders?(?:\s*\(s\))?(?![\p{L}])\s*:?\s*|^(?:naam\s+(?:klant|cli[eë]nt)|naam|klant(?:naam)?|cli[eë]nt(?:naam)?)(?![\p{L}])\s*:?\s*", RegexOptions.None, 1000)]
    internal static partial Regex LabelStripRegex { get; }

    /// <summary>
    /// Matches value-like tokens: IBAN-like codes, euro amounts, dates, wide gaps, pipes or
    /// keywords.
    /// </summary>
    [GeneratedRegex(@"(?i)\b[A-Z]{2}\s?\d{2}\s?[A-Z]{4}|€|\bEUR\b|\d+[.,]\d{2}\b|\d{1,2}[-./]\d{1,2}[-./]\d{2,4}|\s{3,}|\||\b(?:IBAN|rekeningnummer|rekening\s*nr|klantnummer|BSN|burgerservicenummer)\b", RegexOptions.None, 1000)]
    internal static partial Regex ValueStartRegex { get; }

    /// <summary>
    /// Separators other than semicolons need whitespace on both sides.
    /// </summary>
    [GeneratedRegex(@"(?i)\s+(?:en\s*/\s*of|e\s*/\s*o|en|of|&|\+|/)\s+|\s*;\s*", RegexOptions.None, 1000)]
    internal static partial Regex HolderSeparatorRegex { get; }
}

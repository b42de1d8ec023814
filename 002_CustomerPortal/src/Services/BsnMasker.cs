using System.Text.RegularExpressions;

namespace CustomerPortal.Services;

/// <summary>
/// Detects BSN (Burgerservicenummer, Dutch SSN) values and related numbers
/// in text content.
/// </summary>
public static partial class BsnMasker
{
    // Grouped 9-digit numbers: 123.456.789, 123 456 789.
    [GeneratedRegex(@"(?<!\d)\d{3}[.\s]\d{3}[.\s]\d{3}(?!\d)", RegexOptions.None, 1000)]
    private static partial Regex BsnDigitsPatternSource();

    // An unbroken 9-digit run, or digits grouped 4-2-3: 1234.56.789, 1234 56 789.
    [GeneratedRegex(@"(?<!\d)(?:\d{9}|\d{4}[.\s]\d{2}[.\s]\d{3})(?!\d)", RegexOptions.None, 1000)]
    private static partial Regex BsnUnseparatedDigitsPatternSource();

    // Legal-form and entity suffixes at the end of a name: " bv", " v o f", " holding", " stichting", …
    [GeneratedRegex(@"(?: (?:b ?v|n ?v|v ?o ?f|c ?v|holding|bv i ?o|i ?o|eenmanszaak|stichting|vereniging))+$", RegexOptions.None, 1000)]
    private static partial Regex BsnEntityNameSuffixPatternSource();

    // 9 digits followed by "L" and 2 digits: 123456789L01, 123456789 L 01.
    [GeneratedRegex(@"\b\d{9}\s?L\s?\d{2}\b", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex BsnWageTaxNumberPatternSource();
}

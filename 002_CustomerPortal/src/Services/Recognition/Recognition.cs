using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// A bank account's balance for one year, stored as a fact under
/// `box3:{iban}:{year}`.
/// </summary>
public sealed record BankBalance(string Iban, int Year, decimal Amount, string Label, int Rank);

/// <summary>How a balance serialises as a fact — the one definition of the format.</summary>
public static class BankBalanceFacts
{
    public const string Prefix = "box3:";
    /// <summary>
    /// A missing account number is written as "-" so the key keeps exactly two parts after the
    /// prefix; Parse turns "-" back into null.
    /// </summary>
    public static string Key(string? iban, int year) => Prefix + (iban ?? "-") + ":" + year.ToString(CultureInfo.InvariantCulture);

    /// <summary>A key read back; null for anything that is not a balance.</summary>
    public static (string? Iban, int Year)? Parse(string key)
    {
        // Keys ending in "-label" share the prefix but hold a balance's label, not an amount, so
        // they are not read back as balances.
        if (!key.StartsWith(Prefix, StringComparison.Ordinal) || key.EndsWith("-label", StringComparison.Ordinal)) return null;
        var parts = key[Prefix.Length..].Split(':');
        // NumberStyles.None rejects a sign or spaces, so only plain digits count as a year; a key
        // whose account number contains ':' splits into more than two parts and is not read back.
        return parts.Length == 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            ? (parts[0] == "-" ? null : parts[0], year)
            : null;
    }

    /// <summary>An account number to what a browser is allowed to show of it.</summary>
    public static string Mask(string? iban)
    {
        if (string.IsNullOrEmpty(iban)) return "";
        var k = iban.Replace(" ", "");
        // Shorter values are returned as they stand, without spaces; longer ones keep only the
        // first and last four characters, e.g. "NL91ABNA0417164300" becomes "NL91 •••• 4300".
        return k.Length >= 10 ? k[..4] + " •••• " + k[^4..] : k;
    }
}

/// <summary>
/// A date of birth read from a document: the person and role it belongs to,
/// and the line it was read from with long runs of digits blanked.
/// </summary>
public sealed record BirthDateRead(DateOnly Date, string? Name, string Role, string Line);

/// <summary>
/// The date of birth out of a document's own text: found after a birth-date
/// label ("Geboortedatum", "geb. datum", "Date of birth"), in a numeric or a
/// written shape, with a scan's letters-for-digits mistakes repaired first.
/// </summary>
public static partial class BirthDates
{
    /// <summary>
    /// Every date that sits after a birth-date label, or on the line below
    /// it, with the person it belongs to. A document can carry more than one
    /// person's date, so the reading is a list of at most ten. WOZ notices,
    /// chamber of commerce extracts and identity documents are not read.
    /// </summary>
    public static List<BirthDateRead> Read(string text, string documentType, DateOnly? today = null)
    {
        var result = new List<BirthDateRead>();
        if (string.IsNullOrWhiteSpace(text) || documentType is "woz" or "kvk-extract" or "id-document") return result;
        var now = today ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        void Emit(DateOnly date, string? name, string role, string line)
        {
            // The same date for the same name, compared without case, is kept once; the same date
            // with another name or no name is kept apart.
            if (result.Any(x => x.Date == date && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) return;
            result.Add(new BirthDateRead(date, name, role, Safe(line)));
        }
        var role = documentType switch
        {
            "income-tax-return" or "income-tax-assessment" or "provisional-assessment" => "taxpayer",
            "annual-statement" or "payslip" or "employment-contract" => "employee",
            "annuity-statement" or "pension-overview" => "participant",
            "insurance-policy" or "healthcare" => "insured",
            _ => "person",
        };
        // On a tax return the role of each date follows the last block head seen; blockStart
        // limits how far up NameNear looks so a name from the other person's block is not picked
        // up.
        var roleInForce = role;
        var blockStart = 0;
        var partnerSince = -1;
        const int PartnerNameWindow = 12;
        // At most ten dates are read from one document.
        for (var i = 0; i < lines.Count && result.Count < 10; i++)
        {
            var line = lines[i];
            // A partner head is only taken on a short line without a question mark, so a question
            // in the form mentioning the partner does not switch the role; a line that is itself a
            // birth-date label never starts a block.
            if (role == "taxpayer" && line.Length <= 60 && !line.Contains('?')
                && PartnerBlock().IsMatch(line) && !Label().IsMatch(line))
            { blockStart = i; roleInForce = "partner"; }
            else if (role == "taxpayer" && TaxpayerBlock().IsMatch(line) && !Label().IsMatch(line))
            { blockStart = i; roleInForce = "taxpayer"; }
            var label = Label().Match(line);
            if (label.Success)
            {
                var after = Date(line[(label.Index + label.Length)..], now);
                // A date before the label keeps the next line from being read.
                if (after is null)
                {
                    var before = Date(line[..label.Index], now);
                    // The next line is only read when it is not itself a label, so two labels in a
                    // row do not hand one label's date to the other.
                    if (before is null && i + 1 < lines.Count && !Label().IsMatch(lines[i + 1]))
                    {
                        // A column header, not a value.
                        if (HeaderLike(line, label)) { partnerSince = i; continue; }
                        before = Date(lines[i + 1], now);
                        if (before is { } d)
                        {
                            Emit(d.Item1, NameBefore(lines[i + 1], d.Item2) ?? NameNear(lines, i, blockStart), roleInForce, lines[i + 1]);
                            // The next line has been used as this label's value, so it is skipped
                            // rather than read again.
                            i++;
                            continue;
                        }
                    }
                }
                if (after is { } a)
                    Emit(a.Item1, NameBefore(line, label.Index) ?? NameNear(lines, i, blockStart), roleInForce, line);
            }
            else if (partnerSince >= 0 && i - partnerSince <= PartnerNameWindow)
            {
                // Under a column header each row carries a name before its date.
                if (Date(line, now) is { } d && NameBefore(line, d.Item2) is { } name)
                    Emit(d.Item1, name, role == "taxpayer" ? roleInForce : role, line);
            }
        }
        return result;
    }

    /// <summary>
    /// The date of birth of whoever the document is about, or none where its
    /// reading found none or found only a partner's.
    /// </summary>
    public static BirthDateRead? MainPerson(string text, string documentType, DateOnly? today = null)
        => Read(text, documentType, today) is { Count: > 0 } all ? all.FirstOrDefault(r => r.Role != "partner") : null;

    /// <summary>The first date in a text, with no label needed; none where there is none.</summary>
    public static DateOnly? Parse(string? text, DateOnly? today = null) => Date(text ?? "", today ?? DateOnly.FromDateTime(DateTime.UtcNow))?.Item1;

    /// <summary>
    /// The first date in a line in either shape, with the index it starts at;
    /// none where it is no valid date, lies in the future, is before 1900 or
    /// is more than 120 years ago.
    /// </summary>
    private static (DateOnly Date, int Index)? Date(string text, DateOnly today)
    {
        var scan = FixDigits(text);
        var numeric = Numeric().Match(scan);
        var written = Written().Match(scan);
        int d, m, y, at;
        // When both shapes match, the one starting earlier in the line wins; a tie goes to the
        // numeric shape.
        if (numeric.Success && (!written.Success || numeric.Index <= written.Index))
        {
            d = int.Parse(numeric.Groups["d"].Value, CultureInfo.InvariantCulture);
            m = int.Parse(numeric.Groups["m"].Value, CultureInfo.InvariantCulture);
            y = int.Parse(numeric.Groups["y"].Value, CultureInfo.InvariantCulture);
            at = numeric.Index;
        }
        else if (written.Success)
        {
            d = int.Parse(written.Groups["d"].Value, CultureInfo.InvariantCulture);
            m = MonthOf(written.Groups["m"].Value);
            y = int.Parse(written.Groups["y"].Value, CultureInfo.InvariantCulture);
            at = written.Index;
        }
        else return null;
        // A two-digit year is placed in this century up to the current year's last two digits,
        // else in the last one: with today in 2025, "25" reads as 2025 and "26" as 1926.
        if (y < 100) y += y <= today.Year % 100 ? 2000 : 1900;
        // The day is checked against the real month length, so 29-02 only passes in a leap year
        // and 31-04 is rejected before DateOnly could throw.
        if (m is < 1 or > 12 || y < 1900 || d < 1 || d > DateTime.DaysInMonth(y, m)) return null;
        var date = new DateOnly(y, m, d);
        // Dates after today or more than 120 years back are rejected; with today 2025-06-01,
        // 1905-05-31 is rejected and 1905-06-01 kept.
        return date > today || date < today.AddYears(-120) ? null : (date, at);
    }

    /// <summary>A Dutch or English month name to its number; 0 where it is none.</summary>
    private static int MonthOf(string word)
    {
        var w = word.ToLowerInvariant().TrimEnd('.');
        // March, May and October are spelled apart in the two languages and
        // are told first; the other months share their first three letters.
        string[] months = ["jan", "feb", "m", "apr", "mei", "jun", "jul", "aug", "sep", "o", "nov", "dec"];
        if (w.StartsWith("mrt", StringComparison.Ordinal) || w.StartsWith("maa", StringComparison.Ordinal) || w.StartsWith("mar", StringComparison.Ordinal)) return 3;
        if (w.StartsWith("okt", StringComparison.Ordinal) || w.StartsWith("oct", StringComparison.Ordinal)) return 10;
        if (w.StartsWith("mei", StringComparison.Ordinal) || w.StartsWith("may", StringComparison.Ordinal)) return 5;
        for (var i = 0; i < months.Length; i++)
            if (months[i].Length >= 3 && w.StartsWith(months[i], StringComparison.Ordinal)) return i + 1;
        return 0;
    }

    /// <summary>A single person's name on the same line as, and before, a date.</summary>
    private static string? NameBefore(string line, int index)
    {
        if (index <= 0) return null;
        // Text from two or more spaces on is cut off as the next column, and only a single person,
        // not a company or a couple, is returned.
        var name = AccountHolders.ParseNames(Regex.Replace(NameLabel().Replace(line[..index], "").Trim(' ', ',', ':', '-', '|'), @"\s{2,}.*$", "", RegexOptions.None, TimeSpan.FromSeconds(1)))
            is { Count: 1 } one && one[0] is { Kind: HolderKind.Person } person ? person.Name : null;
        return name;
    }

    /// <summary>A labelled name on this line or up to eight lines above it within its block, else up to three lines below it until a new block begins.</summary>
    private static string? NameNear(IReadOnlyList<string> lines, int at, int blockStart)
    {
        // Looks up at most eight lines and never above the current block's head.
        for (var j = at; j >= Math.Max(blockStart, at - 8); j--)
        {
            if (NameOn(lines[j]) is { } same) return same;
            // A label alone on its line has the name on the line below it.
            if (j < at && NameLabelAlone().IsMatch(lines[j]))
                if (AccountHolders.ParseNames(lines[j + 1]) is { Count: 1 } one && one[0] is { Kind: HolderKind.Person } person) return person.Name;
        }
        for (var j = at + 1; j < lines.Count && j <= at + 3; j++)
        {
            // Looking down stops at the next block head so the following person's name is not
            // taken.
            if (PartnerBlock().IsMatch(lines[j]) || TaxpayerBlock().IsMatch(lines[j])) break;
            if (NameOn(lines[j]) is { } after) return after;
        }
        return null;
    }

    /// <summary>The name after a name label on this line, cut off where the next column or a birth-date or citizen-number field begins.</summary>
    private static string? NameOn(string line)
    {
        var label = NameLabel().Match(line);
        if (!label.Success) return null;
        var rest = line[(label.Index + label.Length)..];
        // Cuts the name at three or more spaces, a '|', or the start of a birth-date or
        // citizen-number field on the same line.
        if (Regex.Match(rest, @"\s{3,}|\||\b(?:geb|geboren|bsn|burgerservicenummer|sofi)", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)) is { Success: true } cut) rest = rest[..cut.Index];
        return AccountHolders.ParseNames(rest) is { Count: 1 } one && one[0] is { Kind: HolderKind.Person } person ? person.Name : null;
    }

    /// <summary>
    /// Runs of ten or more digits, spaces and dots (such as account or citizen numbers) become "…",
    /// and the result is cut to at most 120 characters.
    /// </summary>
    private static string Safe(string line)
        => Regex.Replace(line, @"\d[\d .]{7,}\d", "…", RegexOptions.None, TimeSpan.FromSeconds(1)).Length > 120 ? Regex.Replace(line, @"\d[\d .]{7,}\d", "…", RegexOptions.None, TimeSpan.FromSeconds(1))[..120] : Regex.Replace(line, @"\d[\d .]{7,}\d", "…", RegexOptions.None, TimeSpan.FromSeconds(1));

    /// <summary>A label among column heads: the rest of its line holds other head words.</summary>
    private static bool HeaderLike(string line, Match label)
        => HeaderWord().IsMatch(line[..label.Index] + " " + line[(label.Index + label.Length)..]);

    // "Geboortedatum", "Geb.Datum", "Geboren op", "Date of birth", "Birth date",
    // with the scan's damage on "Geboortedatum", and a "(dd-mm-jjjj)" after it.
    [GeneratedRegex(@"(?i)\b(?:geb[o0]{2}r?[tlf1]e\s*-?\s*d[a@]t(?:u|v)(?:m|rn|n)|geb\.?\s*-?\s*d(?:atum|at\.?|\.)|geboren(?:\s+op)?|date\s+of\s+birth|birth\s*date|date\s+de\s+naissance)(?![\p{L}])\.?\s*(?:\(?\s*(?:dd-mm-jjjj|dd-mm-yyyy)\s*\)?)?\s*[:.]?\s*", RegexOptions.None, 1000)]
    private static partial Regex Label();

    //   09-05-1987, 09.05.1987, 09/05/87
    [GeneratedRegex(@"(?<![\d])(?<d>[0-3]?\d)\s?[-./]\s?(?<m>[01]?\d)\s?[-./]\s?(?<y>(?:19|20)\d{2}|\d{2})(?![\d])", RegexOptions.None, 1000)]
    private static partial Regex Numeric();

    //   9 mei 1987, 09-mei-1987, 9 May 1987
    [GeneratedRegex(@"(?i)(?<![\d])(?<d>[0-3]?\d)\s*[-.]?\s*(?<m>jan(?:uari|uary)?|feb(?:ruari|ruary)?|mrt|maart|march|mar|apr(?:il)?|mei|may|jun[ie]?|jul[iy]?|aug(?:ustus|ust)?|sep(?:t(?:ember)?)?|okt(?:ober)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?\s*[-.]?\s*(?<y>(?:19|20)\d{2})(?![\d])", RegexOptions.None, 1000)]
    private static partial Regex Written();

    /// <summary>A token of digits and the letters a scan mistakes for them; only a token with at least one real digit is repaired, so a word of letters stays a word.</summary>
    [GeneratedRegex(@"(?<![\p{L}])[0-9OoIl|][0-9OoIl|.\-/]*(?![\p{L}])", RegexOptions.None, 1000)]
    private static partial Regex DigitWord();

    /// <summary>
    /// A token without any real digit is left alone, so "Ol" stays as it is while "O9-05-l987"
    /// becomes "09-05-1987".
    /// </summary>
    private static string FixDigits(string s) => DigitWord().Replace(s, m =>
        !m.Value.Any(char.IsAsciiDigit) ? m.Value : m.Value.Replace('O', '0').Replace('o', '0').Replace('I', '1').Replace('l', '1').Replace('|', '1'));

    /// <summary>The head of a tax return's block about the fiscal partner.</summary>
    [GeneratedRegex(@"(?i)\b(?:fiscale\s+partner|gegevens\s+(?:van\s+)?(?:uw\s+)?(?:fiscale\s+)?partner|uw\s+(?:fiscale\s+)?partner|partner\s*$|medeaangever)\b", RegexOptions.None, 1000)]
    private static partial Regex PartnerBlock();

    /// <summary>The head of a tax return's block about the taxpayer.</summary>
    [GeneratedRegex(@"(?i)^(?:uw\s+gegevens|gegevens\s+(?:van\s+)?(?:u|uzelf|belastingplichtige|aangever)|belastingplichtige|aangever)\b\s*:?\s*$", RegexOptions.None, 1000)]
    private static partial Regex TaxpayerBlock();

    /// <summary>
    /// The label must be followed by whitespace, so a name label alone on its line does not match
    /// here; NameLabelAlone covers that case.
    /// </summary>
    [GeneratedRegex(@"(?i)^\s*(?:(?:voorletters\s+en\s+)?(?:achter)?naam(?:\s+(?:en\s+voorletters|belastingplichtige|aangever|werknemer|medewerker|deelnemer|verzekerde|verzekeringnemer|partner|uitkeringsgerechtigde|cli[eë]nt|klant))?|werknemer|medewerker|deelnemer|verzekerde|verzekeringnemer|uitkeringsgerechtigde|belastingplichtige|(?:fiscale\s+)?partner)\s*:?\s+", RegexOptions.None, 1000)]
    private static partial Regex NameLabel();

    /// <summary>A name label alone on its line, with the name on the line below it.</summary>
    [GeneratedRegex(@"(?i)^\s*(?:(?:voorletters\s+en\s+)?(?:achter)?naam(?:\s+(?:en\s+voorletters|belastingplichtige|aangever|werknemer|medewerker|deelnemer|verzekerde|verzekeringnemer|partner|uitkeringsgerechtigde))?|werknemer|deelnemer|verzekerde|verzekeringnemer)\s*:?\s*$", RegexOptions.None, 1000)]
    private static partial Regex NameLabelAlone();

    /// <summary>
    /// Any of these words next to a birth-date label marks the line as a column header rather than
    /// a labelled value.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:naam|verzekerde|polis|bsn|relatie|dekking|product|nummer|ingangsdatum|premie)\b", RegexOptions.None, 1000)]
    private static partial Regex HeaderWord();
}

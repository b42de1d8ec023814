using System.Globalization;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The facts an identity document carries – surname, date of birth, document number, ...
/// The portrait cannot be taught: a face has no word to point at.
/// </summary>
public static partial class IdLayouts
{
    /// <summary>
    /// Each entry's second value is the kind that ValueOf parses, so a new fact needs a kind that
    /// ValueOf handles.
    /// </summary>
    public static readonly IReadOnlyList<TeachField> Fields =
    [
        new("id-surname", "text", ["id-document"]),
        new("id-given-names", "text", ["id-document"]),
        new("id-birth-date", "date", ["id-document"]),
        new("id-birth-place", "text", ["id-document"]),
        new("id-sex", "sex", ["id-document"]),
        new("id-nationality", "country", ["id-document"]),
        new("id-height", "height", ["id-document"]),
        new("id-number", "docnumber", ["id-document"]),
        new("id-expiry-date", "date", ["id-document"]),
    ];

    public static TeachField? Field(string key) => Fields.FirstOrDefault(f => f.Key == key);

    /// <summary>
    /// Only the country is upper-cased: Key("passport", "nld") gives "idlayout:passport:NLD", and
    /// For looks a layout up by this exact string.
    /// </summary>
    public static string Key(string kind, string country) => "idlayout:" + kind + ":" + country.ToUpperInvariant();

    /// <summary>Does this layout hold facts rather than an employer's declarations?</summary>
    public static bool IsIdLayout(IReadOnlyList<string> ids) => ids.Any(i => i.StartsWith("idlayout:", StringComparison.Ordinal));

    // ----------------------------------------------------------- the anchor --

    // The words that may stand in a label on an identity document.
    private static readonly HashSet<string> LabelWords = new(new[]
    {
        "naam", "name", "surname", "nom", "achternaam", "familienname",
        "voornamen", "voornaam", "given", "names", "prenoms", "vornamen",
        "geboortedatum", "date", "birth", "naissance", "geburtsdatum",
        "geboorteplaats", "place", "lieu", "geburtsort",
        "nationaliteit", "nationality", "nationalite", "staatsangehorigkeit",
        "geslacht", "sex", "sexe", "geschlecht",
        "lengte", "height", "taille", "grosse",
        "geldig", "tot", "expiry", "expiration", "gultig", "bis",
        "documentnummer", "document", "documentnr", "number", "numero", "nummer",
        "passnummer", "passport", "paspoort", "kaart", "card", "carte",
        "datum", "afgifte", "issue", "delivrance", "uitgifte", "ausstellung",
        "authority", "autorite", "autoriteit", "behorde",
        "van", "of", "de", "du", "la", "le", "des", "d", "no", "nr", "the", "en", "and", "et", "und", "der", "des",
    }, StringComparer.Ordinal);

    // Words that only join a label's own words: an anchor made of nothing but these says nothing.
    private static readonly HashSet<string> Connecting = new(new[]
    { "van", "of", "de", "du", "la", "le", "des", "d", "no", "nr", "the", "en", "and", "et", "und", "der", "tot", "bis" }, StringComparer.Ordinal);

    /// <summary>The anchor is only used to ASK where the facts are, and to show the teacher.
    /// So it is scrubbed, not trusted: a copied document must not be able to carry a name,
    /// an address or a BSN into the template.</summary>
    public static string ScrubAnchor(string anchor)
    {
        // Anchor words are checked case-sensitively against lower-case lists, so a word in
        // capitals fails the check.
        string[] words = anchor.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An anchor is kept only with 1 to 8 words, all of them label words, and at least one that
        // is not a connecting word. "date of birth" survives, while "van der" or any word from a
        // name gives "".
        return words.Length is 0 or > 8 || !words.All(LabelWords.Contains) || !words.Any(w => !Connecting.Contains(w))
            ? ""
            : string.Join(" ", words);
    }

    /// <summary>Learns one fact from words the teacher ticked, sanitising the anchor on the way
    /// through instead of passing it on raw to <see cref="LearnedLayouts.Learn"/>.</summary>
    public static TemplateField? Learn(string key, PageBoxes page, IReadOnlyList<int> valueWords, IReadOnlyList<int> labelWords)
    {
        TemplateField? rule = LearnedLayouts.Learn(key, page, valueWords, labelWords);
        if (rule is null)
        {
            return null;
        }
        string anchor = ScrubAnchor(rule.Anchor);
        // Without an anchor the rule falls back to a bare place with zero offsets, keeping its
        // page, position, width and word count.
        return anchor.Length == 0 ? new TemplateField(key, "", "place", rule.Page, rule.X, rule.Y, rule.W, 0, 0, rule.Words, 0) : rule with { Anchor = anchor };
    }

    /// <summary>Sanitises a rule that came out of a file a teacher was handed.</summary>
    public static TemplateField Scrub(TemplateField rule) => rule.Where switch
    {
        "region" => rule with { Anchor = "", Dx = 0, Dy = 0 },
        _ => ScrubAnchor(rule.Anchor) is { Length: > 0 } a ? rule with { Anchor = a } : rule with { Anchor = "", Where = "place", Dx = 0, Dy = 0 },
    };

    /// <summary>A rule drawn as a box on the page rather than taught by clicks.</summary>
    public static TemplateField? Region(string key, int page, double x, double y, double w, double h)
    {
        // Unknown keys, non-finite numbers and boxes under 0.005 of the page in either direction
        // are refused.
        if (Field(key) is null || !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(w) || !double.IsFinite(h) || w < 0.005 || h < 0.005)
        {
            return null;
        }
        // The size is clipped after the corner is clamped, so the box stays on the page: x 0.9
        // with w 0.3 becomes w 0.1.
        x = Math.Clamp(x, 0, 1);
        y = Math.Clamp(y, 0, 1);
        return new TemplateField(key, "", "region", Math.Max(1, page), Math.Round(x, 4), Math.Round(y, 4), Math.Round(Math.Min(w, 1 - x), 4), 0, 0, 0, Math.Round(Math.Min(h, 1 - y), 4));
    }

    // ------------------------------------------------------------- the value --

    private static readonly string[] Months = ["jan", "feb", "maa|mar|mrt", "apr|avr", "mei|may|mai", "jun|juin", "jul|juil", "aug|aou", "sep", "okt|oct", "nov", "dec"];

    /// <summary>Turns whatever the words say into the value the report will carry, or nothing.
    /// A value that cannot be parsed is not a value: it is a word ticked by mistake.</summary>
    public static string? ValueOf(string kind, string text)
    {
        text = text.Trim();
        switch (kind)
        {
            case "date":
                // Dates are stored as yyyy-MM-dd so that Apply can parse them back with the
                // invariant culture.
                return ParseDate(text) is { } date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            case "height":
                Match height = HeightPattern().Match(text);
                if (!height.Success)
                {
                    return null;
                }
                // A number under 3 counts as metres and anything else as centimetres: "1,75 m" and
                // "175 cm" both give 175. Results outside 50 to 250 are dropped.
                decimal metres = decimal.Parse(height.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                int cm = metres < 3 ? (int)Math.Round(metres * 100) : (int)Math.Round(metres);
                return cm is >= 50 and <= 250 ? cm.ToString(CultureInfo.InvariantCulture) : null;
            case "sex":
                // Only the first token before a slash or space counts, so "V/F" reads as F.
                string? sex = text.Split(new[] { '/', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant() switch
                {
                    "M" or "MAN" or "MALE" => "M",
                    "F" or "V" or "VROUW" or "FEMALE" => "F",
                    _ => null,
                };
                return sex;
            case "country":
                // The code the document prints, not what its language is called: the Dutch card
                // prints NLD, and someone who teaches it must not have to look one up.
                Match code = CountryPattern().Match(text.ToUpperInvariant());
                if (code.Success)
                {
                    return code.Value;
                }
                // The card may print the language instead.
                return DocumentClassifier.Normalize(text).StartsWith("nederlandse", StringComparison.Ordinal) ? "NLD" : null;
            case "docnumber":
                // Spaces inside the number are removed first, so "AB 12 34 56" is checked as
                // "AB123456".
                string number = text.Replace(" ", "").ToUpperInvariant();
                return DocNumberPattern().IsMatch(number) ? number : null;
            default:
                // The issuing authority (KMar, RDW): free words, but never a number, and never
                // more than 100 characters of a box that has been widened by mistake.
                string authority = text.Split('/')[0].Trim();
                // Only the part before a slash is kept, cut to 100 characters.
                return authority.Length > 0 && !authority.Any(char.IsDigit) ? (authority.Length <= 100 ? authority : authority[..100]) : null;
        }
    }

    /// <summary>"30 APR/AVR 2026", "30.04.2026". Months are accepted in the card's own languages.</summary>
    public static DateOnly? ParseDate(string text)
    {
        string flat = DocumentClassifier.Normalize(text);
        Match m = DatePattern().Match(flat);
        if (!m.Success)
        {
            return null;
        }
        int day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        string monthText = m.Groups[2].Value;
        // Month names match by prefix against every spelling in Months. A name that matches none
        // gives index -1 + 1 = 0, and the range check then rejects it.
        int month = monthText.All(char.IsDigit)
            ? int.Parse(monthText, CultureInfo.InvariantCulture)
            : Array.FindIndex(Months, ms => ms.Split('|').Any(p => monthText.StartsWith(p, StringComparison.Ordinal))) + 1;
        int year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        // The month is checked before DaysInMonth is called, which would throw on month 0 or 13,
        // and the day is checked against the month, so 31.04.2026 gives null instead of an
        // exception.
        return month is < 1 or > 12 || year is < 1900 or > 2100 || day is < 1 || day > DateTime.DaysInMonth(year, month) ? null : new DateOnly(year, month, day);
    }

    /// <summary>
    /// The optional second word takes the bilingual month, as in "30 APR/AVR 2026".
    /// </summary>
    [GeneratedRegex(@"\b(\d{1,2})[ .\-/]+([a-z]{3,5}|\d{1,2})(?:[ /]+[a-z]{3,5})?[ .\-/]+(\d{4})\b",
        RegexOptions.None, 1000)]
    private static partial Regex DatePattern();
    [GeneratedRegex(@"(\d(?:[.,]\d{1,2})|\d{2,3})\s*(?:m|cm)?\b", RegexOptions.IgnoreCase,
        1000)]
    private static partial Regex HeightPattern();
    [GeneratedRegex(@"\b[A-Z]{3}\b", RegexOptions.None, 1000)]
    private static partial Regex CountryPattern();
    [GeneratedRegex(@"^[A-Z0-9]{6,12}$", RegexOptions.None, 1000)]
    private static partial Regex DocNumberPattern();

    // --------------------------------------------------------------- reading --

    public static readonly IReadOnlyList<string> Kinds = ["passport", "id-card", "residence-permit", "driving-licence"];

    /// <summary>Every learned identity fact that reads, and the words that give the value away.</summary>
    public static Dictionary<string, string> Read(IReadOnlyList<TemplateField> fields, IReadOnlyList<PageBoxes> pages) =>
        LearnedLayouts.Read(fields.Where(f => Field(f.Key) is not null).Select(Scrub).ToList(), pages).Facts;

    /// <summary>The layout's own country wins when the card has a MRZ and says which country
    /// it is a document of.</summary>
    public static RecognitionTemplate? For(IEnumerable<RecognitionTemplate> templates, string kind, string? country)
    {
        if (string.IsNullOrEmpty(kind))
        {
            return null;
        }
        // The trailing colon keeps one kind from matching another kind whose name starts the same
        // way.
        var found = templates.Select(t => (Name: t, Ids: LearnedLayouts.ParseJson<string>(t.IdsJson)))
            .Where(t => t.Ids.Any(i => i.StartsWith("idlayout:" + kind + ":", StringComparison.Ordinal))).ToList();
        if (!string.IsNullOrEmpty(country))
        {
            // The layout of this country, or none: a Finnish template must not answer for a
            // Dutch card that the same teacher saw earlier.
            return found.FirstOrDefault(t => t.Ids.Contains(Key(kind, country))).Name;
        }
        // No MRZ: one saved layout decides; several for the same kind decide by nothing.
        return found.Count == 1 ? found[0].Name : null;
    }

    // ---------------------------------------------------------- the application --

    /// <summary>Pours what the layout read into the document, field by field, where the leader
    /// left a field empty. A date is also replaced when the MRZ check on it failed.</summary>
    public static List<string> Apply(WwftIdDocument doc, IReadOnlyDictionary<string, string> read, IReadOnlyCollection<string> failedChecks)
    {
        // A failed "dates" check counts as a misread of both birth and expiry.
        bool misread(string check) => failedChecks.Contains(check) || failedChecks.Contains("dates");
        // Set lets an assignment stand in a switch arm, and it always reports true.
        bool Set(Action set) { set(); return true; }
        var filled = new List<string>();
        foreach (var (key, value) in read)
        {
            // A field is written only while it is still null. The two dates are also overwritten
            // when their check failed, and unknown keys fall through as false.
            bool done = key switch
            {
                "id-surname" when doc.Surname is null => Set(() => doc.Surname = value),
                "id-given-names" when doc.GivenNames is null => Set(() => doc.GivenNames = value),
                "id-sex" when doc.Sex is null => Set(() => doc.Sex = value),
                "id-nationality" when doc.Nationality is null => Set(() => doc.Nationality = value),
                "id-number" when doc.NumberMasked is null => Set(() => doc.NumberMasked = MrzReader.Mask(value)),
                "id-birth-date" when doc.BirthDate is null || misread("birth") => Set(() => doc.BirthDate = DateOnly.Parse(value, CultureInfo.InvariantCulture)),
                "id-expiry-date" when doc.ExpiryDate is null || misread("expiry") => Set(() => doc.ExpiryDate = DateOnly.Parse(value, CultureInfo.InvariantCulture)),
                "id-birth-place" when doc.PlaceOfBirth is null => Set(() => doc.PlaceOfBirth = value),
                "id-height" when doc.HeightCm is null => Set(() => doc.HeightCm = int.Parse(value, CultureInfo.InvariantCulture)),
                _ => false,
            };
            if (done)
            {
                filled.Add(key);
            }
        }
        return filled;
    }
}

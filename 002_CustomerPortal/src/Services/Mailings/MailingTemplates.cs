using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Templates for mailings and letters. A template is one text, with <c>{{</c>field name<c>}}</c>
/// where a value belongs. A mass e-mail uses one template, and each recipient gets his own values.
/// </summary>
public static partial class MailingTemplates
{
    /// <summary>The fields the rendering will know, in the order they are offered.</summary>
    public static readonly IReadOnlyList<Placeholder> Offered =
    [
        new(Field.Salutation, "Aanhef", "Salutation", "Contact person"),
        new(Field.FirstName, "Voornaam", "FirstName", "Contact person"),
        new(Field.LastName, "Achternaam", "LastName", "Contact person"),
        new(Field.FullName, "VolledigeNaam", "FullName", "Contact person"),

        new(Field.CompanyName, "Bedrijfsnaam", "CompanyName", "Company"),
        new(Field.RegisteredName, "StatutaireNaam", "RegisteredName", "Company"),
        new(Field.LegalForm, "Rechtsvorm", "LegalForm", "Company"),
        new(Field.KvkNumber, "KvKNummer", "KvkNumber", "Company"),
        new(Field.Address, "Adres", "Address", "Company"),
        new(Field.City, "Plaats", "City", "Company"),

        new(Field.AccountManager, "Adviseur", "Advisor", "Office"),
        new(Field.AdvisorEmail, "AdviseurEmail", "AdvisorEmail", "Office"),
        new(Field.OfficeName, "Kantoornaam", "OfficeName", "Office"),
        new(Field.OfficePhone, "KantoorTelefoon", "OfficePhone", "Office"),

        new(Field.Year, "Jaar", "Year", "Date"),
        new(Field.PreviousYear, "VorigJaar", "PreviousYear", "Date"),
        new(Field.Quarter, "Kwartaal", "Quarter", "Date"),
        new(Field.PreviousQuarter, "VorigKwartaal", "PreviousQuarter", "Date"),
        new(Field.Date, "Datum", "Date", "Date"),
        new(Field.PortalLink, "PortaalLink", "PortalLink", "Link"),
    ];

    /// <summary>The groups the placeholders are offered in, in this order.</summary>
    public static readonly IReadOnlyList<string> Groups =
        ["Contact person", "Company", "Office", "Date", "Link"];

    private static readonly Dictionary<string, Field> Names = BuildNames();

    private static Dictionary<string, Field> BuildNames()
    {
        // Lookups ignore case, so '{{aanhef}}' and '{{AANHEF}}' match as well. ContactName has no
        // entry in Offered, so its two spellings are added here by hand. 'AccountManager' remains
        // as a second English name next to 'Advisor'.
        var names = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase)
        {
            ["Contactpersoon"] = Field.ContactName,
            ["ContactName"] = Field.ContactName,
            ["AccountManager"] = Field.AccountManager,
        };
        // The entries from Offered come after the hand-made ones, so a spelling that appears in
        // both places ends up with the field from Offered.
        foreach (var placeholder in Offered)
        {
            // The Dutch and the English spelling both, whichever the template was written in.
            names[placeholder.Dutch] = placeholder.Field;
            names[placeholder.English] = placeholder.Field;
        }
        return names;
    }

    /// <summary>The text a placeholder is written as, in this language.</summary>
    public static string Spelling(Placeholder placeholder, string language) =>
        "{{" + (language == "en" ? placeholder.English : placeholder.Dutch) + "}}";

    /// <summary>The placeholders, as the editor offers them, in the language chosen.</summary>
    public static IReadOnlyList<string> For(string language) =>
        Offered.Select(p => Spelling(p, language)).ToList();

    /// <summary>True, when the placeholder names a field the rendering will fill.</summary>
    public static bool IsKnown(string name) => Names.ContainsKey(name.Trim());

    // '{{' name '}}', around anything but the braces themselves.
    [GeneratedRegex(@"\{\{\s*([^{}]*?)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex PlaceholderPattern();

    /// <summary>'{{Aanhef}} {{Name}}', with the whitespace a rich text editor leaves between
    /// the two: a space, a line break, '&amp;nbsp;', '&amp;#160;' or U+00A0.</summary>
    [GeneratedRegex(@"\{\{\s*(?:Aanhef|Salutation)\s*\}\}(?:\s|&nbsp;|&#160;|\u00A0)+\{\{\s*(?<name>[^{}]*?)\s*\}\}",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SalutationWithName();

    public static Regex Pattern => PlaceholderPattern();

    /// <summary>The placeholders of a text that the rendering will not fill.</summary>
    public static IReadOnlyList<string> Unknown(string? text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        // Unlike IsKnown, no Trim is needed here, because the pattern leaves the whitespace inside
        // the braces out of group 1.
        return PlaceholderPattern().Matches(text)
            .Where(m => !Names.ContainsKey(m.Groups[1].Value))
            .Select(m => m.Value)
            .Distinct()
            .ToList();
    }

    /// <summary>Every known field a text is written with.</summary>
    public static IReadOnlySet<Field> Used(string? text)
    {
        if (string.IsNullOrEmpty(text)) return new HashSet<Field>();
        return PlaceholderPattern().Matches(text)
            .Select(m => Names.TryGetValue(m.Groups[1].Value, out var field) ? (Field?)field : null)
            .OfType<Field>()
            .ToHashSet();
    }

    /// <summary>
    /// The text of a placeholder, written in the language it is to be sent in, spelled the way
    /// the editor spells it. Null, when the text names no field.
    /// </summary>
    public static string? InLanguage(string name, string language)
    {
        if (!Names.TryGetValue(name.Trim(), out var field)) return null;

        // This returns null for ContactName, because that field is not offered. Any other name
        // without an Offered entry is written back with its own spelling, trimmed.
        var placeholder = Offered.FirstOrDefault(p => p.Field == field);
        // For a field that is offered, both spellings come back as the editor's spelling, so
        // '{{Advisor}}' and '{{AccountManager}}' both become '{{Adviseur}}' in Dutch.
        if (placeholder is not null) return Spelling(placeholder, language);

        return field == Field.ContactName
            ? language == "en" ? "{{ContactName}}" : "{{Contactpersoon}}"
            : "{{" + name.Trim() + "}}";
    }

    /// <summary>
    /// The same template, with its placeholders spelled for the language it is to be sent in.
    /// </summary>
    public static string ToLanguage(string text, string language) =>
        PlaceholderPattern().Replace(text, m => InLanguage(m.Groups[1].Value, language) ?? m.Value);

    /// <summary>
    /// The same template with the values filled in. A placeholder that names no field is left as
    /// it was written, with its braces, so that it is visible where it ends up. Each value is put
    /// in on one line.
    /// </summary>
    public static string Render(string text, Values values) => Render(text, values, null, null);

    /// <summary>
    /// As <see cref="Render(string, Values)"/>, rendered for one language: the dates, the
    /// salutation, and the words for a missing value are written in it. Without one, the
    /// language of the interface is used. The fields a value was missing for are reported to
    /// <paramref name="missing"/>.
    /// </summary>
    public static string Render(string text, Values values, string? language, ISet<Field>? missing) =>
        Render(text, values, language, missing, html: false);

    /// <summary>
    /// As <see cref="Render(string, Values, string?, ISet{Field}?)"/>, and when
    /// <paramref name="html"/>, each value is HTML-encoded for an HTML mail. A letter is
    /// rendered as plain text.
    /// </summary>
    public static string Render(string text, Values values, string? language, ISet<Field>? missing, bool html)
    {
        // An unrecognised language, or no language at all, falls back to Dutch. Every later choice
        // compares against "en" only, so any other code renders in Dutch.
        var lang = Localization.Languages.Normalize(language ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? "nl";

        // '{{Aanhef}} {{Name}}' is written out as one salutation, with that name in it.
        text = SalutationWithName().Replace(text, m =>
        {
            // The name is looked up without a trim, but the pattern's lazy group with '\s*' on
            // each side already leaves the spaces out of the capture.
            if (!Names.TryGetValue(m.Groups["name"].Value, out var field)) return m.Value;
            // Only a name field is merged into the salutation; '{{Aanhef}} {{Bedrijfsnaam}}' is
            // returned untouched and the second pass fills both placeholders on their own.
            if (field is not (Field.ContactName or Field.FirstName or Field.FullName or Field.LastName)) return m.Value;

            // OneLine runs before encoding, so a control character in the name cannot break the
            // line, and encoding cannot add one.
            var salutation = OneLine(SalutationWith(field, values, lang, missing));
            return html ? WebUtility.HtmlEncode(salutation) : salutation;
        });
        // This pass runs after the salutation merge, so a pair that was merged is already plain
        // text and cannot be filled a second time.
        return PlaceholderPattern().Replace(text, m =>
        {
            if (!Names.TryGetValue(m.Groups[1].Value, out var field)) return m.Value;
            // An unknown placeholder keeps its braces, but a known field whose value is null is
            // written as an empty string.
            var value = OneLine(Value(field, values, lang, missing));
            return html ? WebUtility.HtmlEncode(value) : value;
        });
    }

    private static string? Value(Field field, Values v, string language, ISet<Field>? missing)
    {
        var english = language == "en";

        // Written where a value is not known.
        var unknown = english ? "(not known)" : "(onbekend)";

        // Every date field of one rendering reads this one day. Passing Today keeps a mass mailing
        // consistent across recipients when it runs past midnight.
        var today = v.Today ?? DateOnly.FromDateTime(DateTime.Now);
        // This maps months 1–3 to 1, 4–6 to 2, 7–9 to 3 and 10–12 to 4. For example, for August,
        // (8 - 1) / 3 + 1 = 3.
        var quarter = (today.Month - 1) / 3 + 1;
        var previousQuarter = quarter == 1 ? 4 : quarter - 1;
        // The previous quarter of a first quarter lies in the year before. For 10 February 2025
        // the quarter is 1, so the previous quarter is 4 of 2024.
        var previousYear = quarter == 1 ? today.Year - 1 : today.Year;

        string? value = field switch
        {
            Field.CompanyName => v.CompanyName,
            Field.ContactName => v.ContactName,
            Field.AccountManager => v.AccountManager,
            Field.PortalLink => v.PortalLink,
            Field.Salutation => Salutation(v, english, missing),

            Field.FirstName => Kept(v.FirstName, Formal(v, english) ?? v.ContactName),
            Field.LastName => Kept(Surname(v), v.ContactName),
            Field.FullName => Kept(v.FullName, v.ContactName),
            Field.RegisteredName => Kept(v.RegisteredName, v.CompanyName),
            Field.LegalForm => Kept(english ? v.LegalFormEn : v.LegalFormNl, unknown),
            Field.KvkNumber => Kept(v.KvkNumber, unknown),
            Field.Address => Kept(v.Address, unknown),
            Field.City => Kept(v.City, unknown),
            Field.AdvisorEmail => Kept(v.AdvisorEmail, unknown),
            Field.OfficeName => Kept(v.OfficeName, unknown),
            Field.OfficePhone => Kept(v.OfficePhone, unknown),

            Field.Year => today.Year.ToString(CultureInfo.InvariantCulture),
            Field.PreviousYear => (today.Year - 1).ToString(CultureInfo.InvariantCulture),
            Field.Quarter => english ? $"Q{quarter} {today.Year}" : $"{quarter}e kwartaal {today.Year}",
            Field.PreviousQuarter => english ? $"Q{previousQuarter} {previousYear}" : $"{previousQuarter}e kwartaal {previousYear}",
            Field.Date => today.ToString("d MMMM yyyy", english ? Languages.EnglishCulture : Languages.DutchCulture),

            _ => "",
        };
        return value;

        // The value, trimmed; when blank, the field is reported missing and the fallback is used.
        string? Kept(string? value, string? fallback)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            // The field that is reported is the field being rendered, not the field the fallback
            // came from, because the local function captures 'field' from Value.
            missing?.Add(field);
            return fallback;
        }
    }

    /// <summary>
    /// The surname, the way it is put in a salutation: the prefix first, with a capital.
    /// Null, when no last name is known.
    /// </summary>
    public static string? Surname(Values v)
    {
        if (string.IsNullOrWhiteSpace(v.LastName)) return null;

        var prefix = v.NamePrefix?.Trim();
        return string.IsNullOrEmpty(prefix)
            ? v.LastName.Trim()
            : char.ToUpperInvariant(prefix[0]) + prefix[1..] + " " + v.LastName.Trim();
    }

    /// <summary>'heer X' or 'Mr X' and the like, by the gender; null without a surname.</summary>
    private static string? Formal(Values v, bool english)
    {
        var surname = Surname(v);
        if (surname is null) return null;

        return v.Gender switch
        {
            Gender.Male => english ? $"Mr {surname}" : $"heer {surname}",
            Gender.Female => english ? $"Ms {surname}" : $"mevrouw {surname}",
            _ => english ? $"Mr/Ms {surname}" : $"heer/mevrouw {surname}",
        };
    }

    /// <summary>
    /// 'Geachte heer/mevrouw X' by the gender. With no surname, 'Geachte heer/mevrouw' or
    /// 'Dear Sir or Madam', and the salutation is reported missing.
    /// </summary>
    private static string Salutation(Values v, bool english, ISet<Field>? missing)
    {
        var dear = english ? "Dear " : "Geachte ";

        if (Surname(v) is null)
        {
            missing?.Add(Field.Salutation);
            return english ? "Dear Sir or Madam" : "Geachte heer/mevrouw";
        }

        // When a surname is known, Formal never returns null, so the '!' here and the
        // concatenation in Record both hold.
        return v.Gender switch
        {
            Gender.Male or Gender.Female => dear + Formal(v, english)!,

            // No gender, but a first name: the name written out in full.
            _ when !string.IsNullOrWhiteSpace(v.FirstName) =>
                dear + (string.IsNullOrWhiteSpace(v.FullName)
                    ? string.Join(" ", new[] { v.FirstName, v.NamePrefix, v.LastName }
                        .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()))
                    : v.FullName.Trim()),

            // No gender and no first name: the title that fits either, reported missing.
            _ => Record(dear + Formal(v, english)),
        };

        string Record(string value) { missing?.Add(Field.Salutation); return value; }
    }

    /// <summary>
    /// The salutation with the name the template puts after it: the title by the gender, then
    /// that name. Without a surname, or with no such name known, the plain salutation.
    /// </summary>
    private static string SalutationWith(Field nameField, Values v, string language, ISet<Field>? missing)
    {
        var english = language == "en";

        // The check for a surname comes first, so any name placeholder, even '{{Voornaam}}', falls
        // back to 'Geachte heer/mevrouw' when no last name is known.
        if (Surname(v) is null)
        {
            missing?.Add(Field.Salutation);
            return english ? "Dear Sir or Madam" : "Geachte heer/mevrouw";
        }

        // For LastName this gives the surname with its capitalised prefix, for example 'Van der
        // Berg'.
        var name = (nameField switch
        {
            Field.FirstName => v.FirstName,
            Field.LastName => Surname(v),
            Field.FullName => string.IsNullOrWhiteSpace(v.FullName)
                ? string.Join(" ", new[] { v.FirstName, v.NamePrefix, v.LastName }
                    .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()))
                : v.FullName,
            _ => v.ContactName,
        })?.Trim();

        // No such name: the field is reported missing and the plain salutation is used.
        if (string.IsNullOrEmpty(name))
        {
            if (missing is not null) missing.Add(nameField);
            // The fallback reports Salutation as well as the name field, and with no gender and no
            // first name it reports Salutation a second time. The set holds it only once.
            return Salutation(v, english, missing);
        }

        // The title by the gender; without one, a title that fits either before a surname.
        var title = v.Gender switch
        {
            Gender.Male => english ? "Dear Mr" : "Geachte heer",
            Gender.Female => english ? "Dear Ms" : "Geachte mevrouw",
            _ => english
                ? (nameField == Field.LastName ? "Dear Mr/Ms" : "Dear")
                : (nameField == Field.LastName ? "Geachte heer/mevrouw" : "Geachte"),
        };
        // When no gender is known, the neutral title is used only before a surname. A first or
        // full name gets just 'Dear' or 'Geachte', for example 'Dear Anna Jansen'.
        return $"{title} {name}";
    }

    /// <summary>
    /// A value is put in on one line: control characters, line breaks and tabs among them, are
    /// removed, so that no value brings a line break into a salutation or a subject line.
    /// </summary>
    private static string OneLine(string? value) =>
        value is null ? "" : new(value.Where(c => !char.IsControl(c)).ToArray());

    /// <summary>
    /// A text someone typed: control characters other than line breaks and tabs are removed,
    /// line breaks are normalised to '\n', and the ends trimmed.
    /// </summary>
    public static string Clean(string? text)
    {
        // A null or whitespace-only text becomes "", so callers never receive null.
        if (string.IsNullOrWhiteSpace(text)) return "";

        var builder = new StringBuilder(text.Length);
        // Line endings are normalised before filtering. Otherwise a lone '\r' would be stripped as
        // a control character instead of becoming '\n'.
        foreach (var c in text.ReplaceLineEndings("\n"))
        {
            if (c is '\n' or '\t' || !char.IsControl(c)) builder.Append(c);
        }
        return builder.ToString().Trim();
    }

    /// <summary>The fields a template is filled in from.</summary>
    public record Values(string? CompanyName, string? ContactName, string? AccountManager, string? PortalLink)
    {
        /// <summary>The gender of the person, to choose the title in a salutation.</summary>
        public Gender Gender { get; init; }

        /// <summary>The first name, where known.</summary>
        public string? FirstName { get; init; }

        /// <summary>The prefix of the surname, such as 'van der'.</summary>
        public string? NamePrefix { get; init; }

        /// <summary>The surname without its prefix.</summary>
        public string? LastName { get; init; }

        /// <summary>The name as a whole.</summary>
        public string? FullName { get; init; }

        /// <summary>The registered name of the company.</summary>
        public string? RegisteredName { get; init; }
        public string? LegalFormNl { get; init; }
        public string? LegalFormEn { get; init; }
        public string? KvkNumber { get; init; }
        public string? Address { get; init; }
        public string? City { get; init; }
        public string? AdvisorEmail { get; init; }
        public string? OfficeName { get; init; }
        public string? OfficePhone { get; init; }

        /// <summary>The day the mailing is written on. Today, when not given.</summary>
        public DateOnly? Today { get; init; }
    }

    public enum Field
    {
        CompanyName,
        ContactName,
        AccountManager,
        PortalLink,
        Salutation,
        FirstName,
        LastName,
        FullName,
        RegisteredName,
        LegalForm,
        KvkNumber,
        Address,
        City,
        AdvisorEmail,
        OfficeName,
        OfficePhone,
        Year,
        PreviousYear,
        Quarter,
        PreviousQuarter,
        Date,
    }

    /// <param name="Group">Which group of the picker list the placeholder belongs to.</param>
    public sealed record Placeholder(Field Field, string Dutch, string English, string Group);
}

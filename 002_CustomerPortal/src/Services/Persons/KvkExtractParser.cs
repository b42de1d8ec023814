using System.Globalization;
using System.Text;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Reading the names in a KvK extract: whether a name is an organisation's rather than a person's,
/// and the key two spellings of one company name share.
/// </summary>
public static partial class KvkExtractParser
{
    /// <summary>Legal-form abbreviations, as folded words ("B.V." reads as "bv").</summary>
    private static readonly HashSet<string> LegalForms =
        ["bv", "nv", "vof", "cv", "ua", "wa", "ba", "bvba", "ltd", "gmbh", "inc", "llc", "plc", "sarl"];

    /// <summary>Words that only an organisation carries in its name.</summary>
    private static readonly HashSet<string> OrganisationWords =
        ["stichting", "vereniging", "cooperatie", "maatschap", "holding", "beheer", "groep", "group", "limited",
         "vennootschap", "fonds", "trust", "investments", "participaties"];

    /// <summary>
    /// Whether a name reads as an organisation: it carries a legal form ("Voorbeeld Holding B.V.",
    /// "Stichting X") or a word only organisations use. Case, accents and dots do not count.
    /// </summary>
    public static bool LooksLikeOrganisation(string? name) =>
        Words(name).Any(w => LegalForms.Contains(w) || OrganisationWords.Contains(w));

    /// <summary>
    /// The key a company name is compared by: folded words without the legal form, so
    /// "Voorbeeld Holding B.V." and "voorbeeld holding" share "voorbeeld holding".
    /// </summary>
    public static string CompanyKey(string? name) =>
        string.Join(' ', Words(name).Where(w => !LegalForms.Contains(w)));

    /// <summary>The words of a name: accents dropped, lower case, dots removed inside abbreviations.</summary>
    private static List<string> Words(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var folded = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark || c == '.') continue;
            folded.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return [.. folded.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)];
    }
}

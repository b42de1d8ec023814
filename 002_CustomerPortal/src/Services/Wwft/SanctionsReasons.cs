using System.Text.Json;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// One point of evidence, as a code and its data, so a match is stored without a
/// fixed sentence. Args carries the values and, for <see cref="SanctionsReasons.Words"/>,
/// the matching words; the sentence is filled in at the last possible moment with
/// <see cref="SanctionsReasons.Text"/>.
/// </summary>
public sealed record SanctionsReason(
    string Code,
    string[] Args);

/// <summary>
/// The words a <see cref="SanctionsReason"/> is spoken in.
/// </summary>
public static class SanctionsReasons
{
    /// <summary>
    /// These codes are stored in saved matches, so changing a value leaves older stored reasons
    /// showing only their raw code.
    /// </summary>
    public const string Words = "words";
    public const string OtherWords = "other-words";
    public const string BornSame = "born-same";
    public const string BornYear = "born-year";
    public const string BornSwapped = "born-swapped";
    public const string BornUnknown = "born-unknown";
    public const string NationalitySame = "nationality-same";
    public const string NationalityOther = "nationality-other";
    public const string CountrySame = "country-same";
    public const string CountryOther = "country-other";
    public const string KvkForeign = "kvk-foreign";

    /// <summary>
    /// The texts are format strings; {0} and {1} are filled in from Args in order, so Args must
    /// carry at least that many values.
    /// </summary>
    public static string Text(string code) => code switch
    {
        Words => "Matching words: {0}",
        OtherWords => "Not in the other name: {0}",
        BornSame => "Same date of birth ({0}): score raised",
        BornYear => "Only the year of birth is on the list and it is the same ({0})",
        BornSwapped => "Date of birth with day and month swapped ({0})",
        BornUnknown => "No date of birth to compare",
        NationalitySame => "Same nationality ({0})",
        NationalityOther => "Nationality on the list {0}, of the client {1}: score lowered",
        CountrySame => "Same country ({0})",
        CountryOther => "Country on the list {0}, of the client {1}: score lowered",
        KvkForeign => "Registered with the Dutch KvK, the list gives {0}: score lowered",
        // an unknown code is shown as it is rather than lost
        _ => code,
    };

    public static string ToJson(IReadOnlyList<SanctionsReason> reasons) => JsonSerializer.Serialize(reasons);

    /// <summary>
    /// An empty or unreadable value gives an empty list rather than an error, so a damaged stored
    /// match shows no reasons instead of failing.
    /// </summary>
    public static List<SanctionsReason> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<SanctionsReason>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
}

/// <summary>One list name that the client matched, how well, and why.</summary>
public record SanctionsMatch(
    WwftSanctionsEntry Entry,
    int Score,
    IReadOnlyList<SanctionsReason>? Reasons = null);

/// <summary>
/// What screening scores a client on.
/// </summary>
public sealed record SanctionsSubject(
    string Name,
    bool IsPerson,
    DateOnly? BirthDate = null,
    IReadOnlyCollection<string>? Nationalities = null,
    string? Country = null,
    bool DutchRegistered = false);

using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// A person named in the dossier. Rules-first extraction is the baseline, so a finding's source
/// defaults to the rules.
/// </summary>
public sealed record FoundPerson(string Name, string BirthDate, string Function, string Authority,
    string Source = "rules")
{
    /// <summary>
    /// The KvK extract row this person was drawn from, when there is one: a managing director, a
    /// procuration holder, a shareholder. It carries the birth date, the kind and the mandate the
    /// Function and Authority fields only summarise. Null for a manual finding and for the model's
    /// guesses.
    /// </summary>
    [JsonIgnore]
    public Persons.KvkExtractEntry? Entry { get; init; }

    /// <summary>
    /// Whether this person redacts as a legal entity rather than a person. A finding drawn from an
    /// extract knows its own register row; anywhere else it is the registry's word for the name's
    /// shape, which is what serves the records redacted from before an extract existed.
    /// </summary>
    [JsonIgnore]
    public bool IsOrganisation => Entry?.IsOrganisation
        ?? Persons.KvkExtractParser.LooksLikeOrganisation(Name);
}

/// <summary>
/// A business location found in the dossier. Like a person, its source defaults to the rules, the
/// baseline of extraction.
/// </summary>
public sealed record FoundLocation(string Number, string TradeName, string Address, string Source = "rules");

/// <summary>
/// Everything one scan found: the people and the company's own locations, kept as separate lists.
/// </summary>
public sealed record FoundSet(IReadOnlyList<FoundPerson> Persons, IReadOnlyList<FoundLocation> Locations)
{
    /// <summary>
    /// One shared instance with no findings. Both lists are empty arrays, never null, so callers
    /// can enumerate them without checking.
    /// </summary>
    public static readonly FoundSet Empty = new([], []);
}

/// <summary>
/// One difference between what the browser scanner found and what the server recognises on the
/// same page. <paramref name="Missing"/> means the server found the entity while the scanner
/// ignored it, the case that leaves something visible.
/// </summary>
public sealed record EntityDifference(string Kind, bool Missing, string Text);

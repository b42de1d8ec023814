namespace CustomerPortal.Services.Tax;

/// <summary>
/// Vermogen van een minderjarig kind in box 3, met het deel dat aan de ouders wordt toegerekend.
/// </summary>
public sealed record MinorChildAssets(
    Guid PersonId,
    string Name,
    DateOnly? Born,
    decimal Bank,
    decimal Other,
    decimal Debts,
    int Parents,
    bool PartnerIsParent,
    bool NoUsufruct,
    Guid? NoUsufructEntryId,
    string? Warning)
{
    /// <summary>Voornamen en voorvoegsel zoals geboekt, als die er zijn.</summary>
    public ChildNames.Names NameParts { get; init; }

    /// <summary>Naar voornamen en voorvoegsel, uit de naam geschat als die niet geboekt is.</summary>
    public ChildNames.Names Parts => NameParts ?? ChildNames.FromName(Name);

    /// <summary>Wordt dit kind in de gegeven tekst genoemd?</summary>
    public bool IsNamed(string written)
    {
        // A positive score from the name parts counts as a match, whether those parts were booked
        // or estimated from Name. Only otherwise does the text have to equal the whole name,
        // ignoring surrounding spaces and letter case. A null text then never matches a non-null
        // Name, because the comparison receives null rather than a trimmed string.
        if (ChildNames.Score(written, Parts) > 0)
            return true;

        // Geen naamdelen herkend: dan telt alleen de hele naam zelf.
        return string.Equals(written?.Trim(), Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Deel van het kindervermogen dat aan de aangever wordt toegerekend.</summary>
    public decimal ClientShare =>
        Warning is not null || Parents <= 0
            ? 0
            : 1m / Parents;

    /// <summary>Deel van het kindervermogen dat aan aangever en partner samen wordt toegerekend.</summary>
    public decimal CoupleShare =>
        Math.Min(1, ClientShare * (PartnerIsParent ? 2 : 1));
}

using CustomerPortal.Services;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Rol van een persoon uit de KvK-extract (bestuurders, vertegenwoordigers,
/// procuratiehouders) — voor EBF/UBO-naw.
/// Een persoon kan meerdere rollen opleveren (bestuurder + procuratiehouder).
/// </summary>
public sealed record KvkExtractEntry(
    ExtractRole Role,            // 1 bestuurder / 2 vertegenwoordiger / 3 procuratiehouder
    string? Heading,             // rollen.heading: vol, incl. tussenvoegsels ("Bestuurder m.v.a. 12 april 2024")
    string Name,                 // NL_CAM_NP.naam: vol natuurlijke persoons-naam (tussenvoegsels erin)
    bool IsOrganisation,         // rechtspersoon als bestuurder/vertegenwoordiger
    string? FirstName,           // given name van het EERSTE gestructureerde element (Given/Gender/Family v4)
    string? Initials,            // initials*: bij v4 Initials AAN Gender (niet in NaturalPersonal)
    string? NamePrefix,          // familyNamesPrefix — ALLEEN uit ...:Family (list[1]); [0] is de NaturalPerson zelf
    string? LastName,            // Family list[1]/familyName (Natural Person). Bij v3 + IsOrganisation: de RP-statutaire naam
    DateOnly? DateOfBirth,       // date-of-birth
    string? PlaceOfBirth,        // place-of-birth/locality text
    DateOnly? Since,             // ROLES.start "12-7-2014" → DATE
    string? Title,               // title-domestic
    string? AuthorityText,       // ROLES.text: gezamenlijk / samen / eerste orde
    ExtractAuthority Authority,  // genormaliseerd voor bevoegdheid-heuristiek
    string KvkNumber)
{
    /// <summary>
    /// Set through init rather than the constructor, so an entry built without it has no address
    /// and consumers must handle null.
    /// </summary>
    public KvkExtractAddress? Address { get; init; }  // Role.Address — domicilie
}

/// <summary>Domicilie van een rol-vervuller (Role.Address → formattedAddress).</summary>
public sealed record KvkExtractAddress(
    string? Text,                // formattedAddress (losse regel adres)
    string? Street,              // thoroughfare
    string? HouseNumber,         // premise
    string? Postcode,            // domestic
    string? City,                // locality
    string? Country)             // countryName
{
    /// <summary>
    /// An address counts as structured only when a country is present together with a street or a
    /// city; otherwise callers are left with the single-line Text.
    /// </summary>
    public bool HasParts => Country is not null && (Street is not null || City is not null);
}

/// <summary>
/// Vestiging uit de KvK-extract: eigen handelsnamen, bedrijfs-/postadres,
/// SBI-activiteiten, datum aanvang.
/// </summary>
public sealed record KvkExtractBranch
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a branch without a name still has a
    /// non-null Heading.
    /// </summary>
    public string Heading { get; init; } = "";                       // naam van de vestiging
    /// <summary>
    /// Kept as a string so leading zeros in the branch number survive.
    /// </summary>
    public string? Vestigingsnummer { get; init; }                   // "000012345678"
    public bool IsMain { get; init; }                                // MainBranch
    /// <summary>
    /// Initialised to an empty list, but the nullable type still lets an initializer set null, so
    /// readers should check for null as well as empty.
    /// </summary>
    public List<string>? TradeNames { get; init; } = new();          // Labels
    public KvkExtractAddress? VisitingAddress { get; init; }         // Physical
    public KvkExtractAddress? PostalAddress { get; init; }           // Postal
    public string? Phone { get; init; }                              // Telephone
    public string? Email { get; init; }                              // Email
    public string? Website { get; init; }                            // Website
    /// <summary>
    /// Same as TradeNames: empty by default, yet null is still allowed through init.
    /// </summary>
    public List<SbiEntry>? Activities { get; init; } = new();        // Activities[] {Code, Text}
    public string? ActivityText { get; init; }                       // cachedFormattedActivityDescriptions[0]
    public int? Employees { get; init; }                             // EmployeeRange (meestal null op extract)
    public DateOnly? Since { get; init; }                            // BranchStartDate
}

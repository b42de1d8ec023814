namespace CustomerPortal.Services.Bag;

/// <summary>
/// Oppervlakte is nullable, so a missing floor area stays null rather than showing as zero.
/// </summary>
public sealed record BagVerblijfsobject(
    string Id,
    int? Oppervlakte,
    IReadOnlyList<string> Gebruiksdoelen,
    string Status);

/// <summary>Pand boundary as (x, y) pairs in the Dutch national grid, in metres.</summary>
public sealed record BagPand(
    string Id,
    int? Bouwjaar,
    string Status,
    IReadOnlyList<(double X, double Y)> Outline);

/// <summary>
/// Panden is a list because one dwelling unit can lie in several buildings.
/// </summary>
public sealed record BagDetails(
    BagAddress Address,
    string AddressStatus,
    BagVerblijfsobject Verblijfsobject,
    IReadOnlyList<BagPand> Panden);

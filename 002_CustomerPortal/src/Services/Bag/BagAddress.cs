using System.Globalization;

namespace CustomerPortal.Services.Bag;

/// <summary>A resolved BAG address.</summary>
/// <param name="Street">Street name.</param>
/// <param name="HouseNumber">House number.</param>
/// <param name="Letter">House letter.</param>
/// <param name="Addition">Addition after the number or letter, null when absent.</param>
/// <param name="Postcode">Postcode.</param>
/// <param name="City">City.</param>
/// <param name="NummeraanduidingId">The id of the numbering entry.</param>
/// <param name="AdresseerbaarObjectId">The id of the addressable object the entry describes.</param>
/// <param name="PandIds">The ids of the buildings the object lies in.</param>
public sealed record BagAddress(
    string Street,
    int HouseNumber,
    string Letter,
    string? Addition,
    string Postcode,
    string City,
    string NummeraanduidingId,
    string AdresseerbaarObjectId,
    IReadOnlyList<string> PandIds)
{
    /// <summary>House number, letter and addition as printed on the address: "182A-C".</summary>
    public string HouseNumberText => HouseNumber.ToString(CultureInfo.InvariantCulture) + Letter
        + (Addition is null ? "" : "-" + Addition);
}

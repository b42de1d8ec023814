namespace CustomerPortal.Services.Companies;

/// <summary>
/// An address: street, house number, postcode and city.
/// </summary>
public sealed record FoundAddress(string? Street, string? HouseNumber, string? Postcode, string? City);

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Woz;

/// <summary>One candidate in the address picker.</summary>
public sealed record WozAddressOption(
    WozAddressKind Kind,
    string Name,
    string Postcode,
    string HouseNumber,
    string? Addition,
    string? Street,
    string? City)
{
    /// <summary>
    /// Blank parts are dropped with their separators, e.g. Dorpsstraat, 12, A, 1234 AB, no city
    /// gives "Dorpsstraat 12-A, 1234 AB".
    /// </summary>
    public string Text => string.Join(", ",
        new[] { string.Join(" ", new[] { Street, HouseNumber + (Addition == null ? "" : "-" + Addition) }.Where(s => !string.IsNullOrWhiteSpace(s))),
                string.Join(" ", new[] { Postcode, City }.Where(s => !string.IsNullOrWhiteSpace(s))) }.Where(s => s.Length > 0));

    /// <summary>
    /// Built from postcode, number and addition only, so the kind, name, street and city do not
    /// change the key.
    /// </summary>
    public string Key => WozAddresses.Key(Postcode, HouseNumber, Addition);
}

/// <summary>One found value, with the file it came from when there is one.</summary>
public sealed record WozKnownValue(string Label, decimal Amount, string Note, string? FileName);

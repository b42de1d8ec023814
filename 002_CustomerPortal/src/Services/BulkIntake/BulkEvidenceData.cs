using CustomerPortal.Data;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.BulkIntake;

// One parsed evidence file: the addresses it states, the legal forms it
// suggests, and the names it carries.
public sealed record BulkAddress(string Postcode, string HouseNumber, string? Street, string? City)
{
    // Postcode and house number, uppercased, without spaces or dashes.
    public string Key => (Postcode + HouseNumber).Replace(" ", "").Replace("-", "").ToUpperInvariant();

    // The key of this address as a Dutch company location.
    public string LocationKey => LocationAddress.Key(Postcode, HouseNumber, null, "NL");

    // Postcode, house number, street and city joined by pipes; missing street
    // or city leave their slot empty.
    public string Packed => string.Join('\u007c', new[] { Postcode, HouseNumber, Street ?? "", City ?? "" });

    // Reads the packed shape back. Returns null unless there are exactly four
    // slots and the postcode and house number are not empty.
    public static BulkAddress? Unpack(string? value)
    {
        var parts = (value ?? "").Split('\u007c');
        // The list pattern also rejects any count other than four, so a street or city containing
        // a pipe makes the value unreadable rather than shifting slots.
        if (parts is not [{ Length: > 0 }, { Length: > 0 }, var street, var city]) return null;
        // Empty street or city slots come back as null, so Packed and Unpack round-trip an address
        // whose street and city are null or non-empty.
        return new(parts[0], parts[1], street.Length == 0 ? null : street, city.Length == 0 ? null : city);
    }

    // "Street number, postcode city", leaving out blank parts.
    public string Text => string.Join(", ", new[] { string.Join(' ', new[] { Street, HouseNumber }.Where(s => !string.IsNullOrWhiteSpace(s))),
                                                    string.Join(' ', new[] { Postcode, City }.Where(s => !string.IsNullOrWhiteSpace(s))) }.Where(s => s.Length > 0));
}

/// <summary>
/// Source records where in the file the legal form was suggested.
/// </summary>
public sealed record BulkFormHint(LegalForm Form, string Source);

public sealed record BulkEvidenceData(
    IReadOnlyList<BulkAddress> Addresses,
    IReadOnlyList<BulkFormHint> Forms,
    IReadOnlyList<string> Names)
{
    // Correspondence addresses stated in the file.
    public IReadOnlyList<BulkAddress> Postal { get; init; } = Array.Empty<BulkAddress>();

    /// <summary>
    /// Null when the file states no main address.
    /// </summary>
    public BulkAddress? Main { get; init; }

    public DateOnly? ExtractDate { get; init; }

    public IReadOnlyList<string> SenderAddresses { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ThirdParty { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Shared instance with no addresses, forms or names; Postal, SenderAddresses and ThirdParty
    /// keep their empty defaults and Main and ExtractDate stay null.
    /// </summary>
    public static readonly BulkEvidenceData Empty = new(Array.Empty<BulkAddress>(), Array.Empty<BulkFormHint>(), Array.Empty<string>());
}

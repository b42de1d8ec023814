namespace CustomerPortal.Services.Woz;

// A WOZ input: a customer and a Dutch address, with the country and,
// optionally, the tax year.
public sealed record WozLink(
    Guid? CustomerId,
    string? Postcode,
    string? HouseNumber,
    string? Addition = null,
    string Country = "NL",
    int? TaxYear = null);

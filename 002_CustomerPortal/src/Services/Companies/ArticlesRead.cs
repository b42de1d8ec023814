/*
 * Immutable record carrying company details; every field except Amendment is nullable.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Both capital amounts are kept as strings, not numeric values.
/// </summary>
public sealed record ArticlesRead(
    string? CompanyName,
    LegalForm? LegalForm,
    string? Seat,
    DateOnly? DeedDate,
    bool Amendment,
    string? Notary,
    string? AuthorisedCapital,
    string? IssuedCapital,
    List<string>? ShareClasses,
    string? Board);

using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// A proposed link between an account and a customer's person, with how strongly the two match.
/// </summary>
public sealed record AccountProposal(
    Guid UserId, string Email, string? UserName,
    Guid PersonId, string? PersonName,
    Guid CustomerId, string CustomerName,
    MatchStrength Strength);

/*
 * Describes one candidate person with an optional percent, a reason and a pseudo flag; the basis
 * defaults to Ownership.
 */
namespace CustomerPortal.Services.Wwft;

public record UboCandidate(
    Guid PersonId,
    string Name,
    decimal? Percent,
    string Reason,
    bool IsPseudo,
    UboBasis Basis = UboBasis.Ownership,
    bool ShareUnknown = false);

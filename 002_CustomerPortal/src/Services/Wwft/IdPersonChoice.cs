/*
 * Immutable, value-compared record pairing a person and customer; customer name and birth date may
 * be null.
 */
namespace CustomerPortal.Services.Wwft;

public sealed record IdPersonChoice(
    Guid PersonId,
    Guid CustomerId,
    string PersonName,
    string? CustomerName,
    DateOnly? DateOfBirth,
    bool Proposed);

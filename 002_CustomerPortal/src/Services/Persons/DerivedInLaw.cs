/*
 * Defines a record for one derived in-law relation with optional start and end dates.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

public sealed record DerivedInLaw(
    Guid PersonId,
    RelationKind Kind,
    Guid RelatedPersonId,
    DateOnly? Since,
    DateOnly? Until,
    bool Ended);

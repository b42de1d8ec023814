using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// A relation to add or change, in the form stated the way people speak: one
/// person, a kind, and a second person. The rest of the stored form — which of
/// the two holds <see cref="RelationKind.Parent"/> and which <see cref="RelationKind.Child"/>,
/// and the mirror row that makes the pair readable from either end — is
/// <see cref="PersonService.SaveRelationAsync"/>'s affair, not the operator's.
/// </summary>
public sealed record RelationInput(
    Guid PersonId,
    RelationKind Kind,
    Guid RelatedPersonId,
    DateOnly? Since,
    DateOnly? Until,
    string? Description,
    // Defaulted, so a relation that has no partnership reason carries none,
    // and every caller built before there was a question to answer keeps
    // compiling unchanged.
    CohabitationConditions Conditions = CohabitationConditions.None);

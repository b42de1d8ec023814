using CustomerPortal.Data;

namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// A family member proposed by a client that the office has not taken over yet: known only by the
/// proposals that bring them in (<see cref="KnownAcross.WaitingFamilyAsync"/>).
/// </summary>
public sealed record WaitingPerson(Guid Key, string Name, RelationKind Relation, string? DateOfBirth, Guid CustomerId)
{
    /// <summary>A partner relation rather than a child.</summary>
    public bool IsPartner => Relation is RelationKind.Spouse or RelationKind.RegisteredPartner or RelationKind.Partner
        or RelationKind.FormerSpouse or RelationKind.FormerPartner;
}

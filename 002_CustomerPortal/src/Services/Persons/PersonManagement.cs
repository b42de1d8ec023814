using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// What a grant came to: its outcome, and an error or a link where there is one.
/// </summary>
public sealed record GrantResult(
    GrantOutcome Outcome,
    string? Error = null,
    string? Link = null)
{
    /// <summary>
    /// Every outcome other than Failed counts as success, so any outcome added later counts as
    /// success unless it is Failed.
    /// </summary>
    public bool Succeeded => Outcome != GrantOutcome.Failed;
}

/// <summary>
/// One row of the per-site people management screen: a person with their roles, or
/// a contact, with everything needed to invite or adjust them without another lookup.
/// </summary>
public sealed record AccessCandidate(
    Person Person,
    IReadOnlyList<CompanyRole> Roles,
    bool Contact,
    string? Login,
    bool HasAccessHere,
    bool Invited)
{
    /// <summary>
    /// An email of only whitespace counts as none.
    /// </summary>
    public bool HasEmail => !string.IsNullOrWhiteSpace(Person.Email);

    /// <summary>
    /// Whether an invitation may be sent: the person has an email, has no access here yet,
    /// has not already been invited here, and has no date of death.
    /// </summary>
    public bool CanInvite =>
        HasEmail && !HasAccessHere && !Invited && Person.DateOfDeath is null;
}

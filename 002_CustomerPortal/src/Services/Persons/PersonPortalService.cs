using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Where a person stands with the Customer Portal.
/// </summary>
public sealed record PortalStatus(
    PortalState State,
    string? Email = null,
    DateTimeOffset? Expires = null,
    string? CompanyName = null,
    Guid? CompanyId = null,
    bool OwnIdOnly = false);

/// <summary>Someone who could be sent an invitation to this company from the people screen.</summary>
public sealed record InviteCandidate(
    Person Person,
    List<CompanyRole> Roles,
    PortalStatus Status,
    bool Suggested)
{
    /// <summary>
    /// An email made only of whitespace counts as none.
    /// </summary>
    public bool HasEmail => !string.IsNullOrWhiteSpace(Person.Email);
    /// <summary>
    /// The or-patterns all test State, and the death check applies to all three states, so a dead
    /// person is never invitable. An invitation already pending or accepted can't be re-sent from
    /// here.
    /// </summary>
    public bool CanInvite => Status.State is PortalState.NotInvited or PortalState.Expired or PortalState.Blocked && Person.DateOfDeath is null;
}

/// <summary>
/// What came back from sending an invitation: an error, or the invitation and its link.
/// </summary>
public sealed record PersonInviteResult(string? Error, Invitation? Invitation = null, string? Link = null);

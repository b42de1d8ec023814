using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;
/// <summary>One person on a customer's stakeholder panel: the company roles they hold, whether
/// they are a beneficial owner, and how far they are with the KYC and the portal.</summary>
public sealed record StakeholderRow(Person Person, IReadOnlyList<CompanyRole> Roles,
    bool IsUbo, bool IsPseudoUbo,
    StakeholderState State, PortalStatus Portal, bool HasLogin, StakeholderInvite? Invite)
{
    /// <summary>
    /// Relies on the enum order: every state declared at or after Approved counts as done.
    /// </summary>
    public bool Done => State >= StakeholderState.Approved;
    public bool HasEmail => !string.IsNullOrWhiteSpace(Person.Email);
    /// <summary>Whether "Invite to portal" means anything: somebody to invite, and nobody
    /// invited whose answer is still pending.</summary>
    public bool CanInvite => !Done && Portal.State != PortalState.Invited;
}

/// <summary>
/// One customer's panel; the counts below are over exactly these rows.
/// </summary>
public sealed record StakeholderSummary(Guid CustomerId, IReadOnlyList<StakeholderRow> Rows)
{
    /// <summary>An empty panel, before anything is loaded.</summary>
    public StakeholderSummary() : this(Guid.Empty, []) { }

    public int Total => Rows.Count;
    public int Received => Rows.Count(r => r.Done);
    /// <summary>
    /// An empty panel is never all done, even though its received count equals its total.
    /// </summary>
    public bool AllDone => Total > 0 && Received == Total;
}

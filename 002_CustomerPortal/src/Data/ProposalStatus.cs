namespace CustomerPortal.Data;

/// <summary>Where a proposed change stands.</summary>
public enum ProposalStatus
{
    /// <summary>
    /// Pending is zero, so a new proposal waits for a decision.
    /// </summary>
    Pending = 0,
    Approved = 1,
    Rejected = 2,
}

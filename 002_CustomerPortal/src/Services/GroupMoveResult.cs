namespace CustomerPortal.Services;

/// <summary>
/// The outcome of moving a company to another group: whether it went through, what to say about it, and where the company was before.
/// </summary>
public record GroupMoveResult(bool Ok, string Message,
    Guid CompanyId, Guid? PreviousParentId = null, decimal? PreviousShare = null, bool Changed = false)
{
    /// <summary>
    /// Refusals carry no previous placement and leave Changed false.
    /// </summary>
    public static GroupMoveResult Refused(Guid companyId, string message)
        => new(false, message, companyId);
}

namespace CustomerPortal.Data;

/// <summary>
/// One field of a change a client proposes: to an existing person (PersonId), to a person yet to be
/// added (the fields of one share NewPersonKey), or to the company (neither). Staff approve or
/// reject it.
/// </summary>
public class PersonProposal
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public Guid? PersonId { get; set; }
    public Guid? NewPersonKey { get; set; }
    /// <summary>The proposer's own record a new person or a relation date is about.</summary>
    public Guid? RelatedToPersonId { get; set; }
    /// <summary>The existing record a new person turned out to be, or was made into.</summary>
    public Guid? LinkPersonId { get; set; }
    public string Field { get; set; } = "";
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public ProposalStatus Status { get; set; }
    public DateTimeOffset ProposedAt { get; set; }
    public Guid ProposedByUserId { get; set; }
    public string? ProposedByName { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewedByName { get; set; }
    public string? ReviewNote { get; set; }
}

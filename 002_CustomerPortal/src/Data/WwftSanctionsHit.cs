/*
 * Records one possible match of a customer's company or person on a sanctions list, and the review
 * of that match. The list entry's id is optional, and its name, birth dates, programme, source,
 * date and listing text are held in the hit's own columns beside the score and match reasons.
 */
namespace CustomerPortal.Data;

/// <summary>A possible match of a company or person of a customer on a sanctions list, and its review.</summary>
public class WwftSanctionsHit
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    /// <summary>
    /// Null when the hit concerns the customer's company rather than one of its persons.
    /// </summary>
    public Guid? PersonId { get; set; }
    public Guid? WwftSanctionsCheckId { get; set; }
    public Guid? WwftSanctionsEntryId { get; set; }
    public string SubjectName { get; set; } = "";
    public string ListLogicalId { get; set; } = "";
    public string? ListName { get; set; }
    public string? ListBirthDates { get; set; }
    public string? ListProgramme { get; set; }
    public string ListSource { get; set; } = "eu";
    public DateOnly? ListDate { get; set; }
    public string? ListListedOn { get; set; }
    public int Score { get; set; }
    public string? MatchReasons { get; set; }
    public string Source { get; set; } = "eu";
    public string MatchKind { get; set; } = "name";
    public string? MatchedName { get; set; }
    /// <summary>
    /// DismissReason, ReviewedAt and ReviewedByName record the review that set this status.
    /// </summary>
    public WwftHitStatus Status { get; set; }
    public string? DismissReason { get; set; }
    public DateTimeOffset FoundAt { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewedByName { get; set; }
}
